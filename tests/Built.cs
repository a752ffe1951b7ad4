/*
 * Finds the repository root from the folder of the test assembly and locates each program's build
 * output under the same configuration and framework folders as the tests. It also gives each
 * caller a fresh temporary folder and polls a condition under a time limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MediaSOS.Tests
{
    // Where the build put the programs and the stand-ins, and what the tests need around them.
    static class Built
    {
        // This assembly sits in tests/bin/<Configuration>/net48.
        static readonly DirectoryInfo TestFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
        /// <summary>
        /// Four Parent steps climb from net48 through the configuration folder, bin and tests to
        /// the repository root.
        /// </summary>
        static readonly string Root = TestFolder.Parent.Parent.Parent.Parent.FullName;

        public static readonly string Stubs = Path.Combine(Root, "stubs", "bin");

        public static string ProgramFolder(string part)
        {
            // For example, tests built as Debug for net48 look for a program in
            // <root>/<part>/src/bin/Debug/net48.
            return Path.Combine(Root, part, "src", "bin", TestFolder.Parent.Name, TestFolder.Name);
        }

        public static string NewFolder()
        {
            // GetRandomFileName gives a new name on each call, so every caller gets an empty
            // folder of its own.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Checks before each 100 ms sleep and gives up after 30 seconds, returning false
            // rather than throwing so that callers assert on the result.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
            {
                if (condition())
                    return true;
            }
            return false;
        }
    }
}

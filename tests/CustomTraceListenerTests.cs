/*
 * Checks the line format of the trace listener and how it picks a log file. Each test points the
 * local application data folder at a new empty folder, adds a listener to the process-wide
 * Trace.Listeners, traces, then removes and closes the listener before reading the files. Each log
 * line is split into four fields: time, process and thread ids, caller, and message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Sollaza.Tracing;
using Xunit;

namespace MediaSOS.Tests
{
    public class CustomTraceListenerTests
    {
        // Points LocalApplicationData at a new folder; the log folder that the listener uses there.
        static string UseNewLogFolder(string fileLocation)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Built.NewFolder());
            // On Mono, LocalApplicationData is read from XDG_DATA_HOME, so setting that variable
            // first gives each test an empty log folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Sollaza\Tracing\Logs", fileLocation);
        }

        // Traces straight from the caller, so that the listener finds the caller's method.
        static CustomTraceListener AddListener(string fileLocation)
        {
            // With the prefix "test", the listener writes files named test.<n>.log, as read below.
            var listener = new CustomTraceListener { FileLocation = fileLocation, FileNamePrefix = "test" };
            Trace.Listeners.Add(listener);
            return listener;
        }

        static void RemoveListener(CustomTraceListener listener)
        {
            Trace.Listeners.Remove(listener);
            listener.Close();
        }

        [Fact]
        public void WriteLineAndWriteLineIfEachGiveTimeIdsCallerAndMessage()
        {
            string folder = UseNewLogFolder("lines");
            // The start is taken one second early because the "s" format drops fractions, so a
            // time truncated to whole seconds could otherwise fall before it.
            DateTime start = DateTime.Now.AddSeconds(-1);

            CustomTraceListener listener = AddListener("lines");
            try
            {
                Trace.WriteLine("plain message");
                Trace.WriteLineIf(true, "conditional message");
                // A false condition must write nothing; the message check below expects exactly
                // two lines.
                Trace.WriteLineIf(false, "skipped message");
            }
            finally
            {
                // Removing in finally keeps a failed write from leaving the listener in the shared
                // collection, where later tests would write to it.
                RemoveListener(listener);
            }

            // A count of 4 keeps any ", " inside the message in the last field rather than
            // splitting it further.
            string[][] lines = File.ReadAllLines(Path.Combine(folder, "test.0.log"))
                .Select(line => line.Split(new[] { ", " }, 4, StringSplitOptions.None)).ToArray();
            Assert.Equal(new[] { "plain message", "conditional message" }, lines.Select(fields => fields[3]));
            // The second field is the process id and the managed thread id joined by a slash, for
            // example "1234/1".
            string ids = string.Format("{0}/{1}", Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId);
            string caller = typeof(CustomTraceListenerTests).FullName + "." + nameof(WriteLineAndWriteLineIfEachGiveTimeIdsCallerAndMessage);
            foreach (string[] fields in lines)
            {
                DateTime time = DateTime.ParseExact(fields[0], "s", CultureInfo.InvariantCulture);
                Assert.InRange(time, start, DateTime.Now);
                Assert.Equal(ids, fields[1]);
                Assert.Equal(caller, fields[2]);
            }
        }

        [Fact]
        public void ANewFileIsTakenUnderTenFilesThenTheLeastRecentlyWrittenIsEmptiedAndReused()
        {
            // With test.0.log and test.1.log already present, there are fewer than ten files, so
            // the first write should create test.2.log.
            string folder = UseNewLogFolder("rotation");
            // UseNewLogFolder only returns the path; the folder must exist before the old files
            // are written into it.
            Directory.CreateDirectory(folder);
            for (int index = 0; index < 2; index++)
                File.WriteAllText(Path.Combine(folder, "test." + index + ".log"), "old line\n");

            CustomTraceListener listener = AddListener("rotation");
            Trace.WriteLine("third file");
            RemoveListener(listener);
            Assert.EndsWith(", third file", File.ReadAllText(Path.Combine(folder, "test.2.log")).TrimEnd());

            // This brings the folder to ten files, test.0 to test.9. All are dated one hour back
            // except test.6, which is dated two hours back and so is the least recently written.
            for (int index = 0; index < 10; index++)
            {
                string file = Path.Combine(folder, "test." + index + ".log");
                if (index > 2)
                    File.WriteAllText(file, "old line\n");
                File.SetLastWriteTime(file, DateTime.Now.AddHours(index == 6 ? -2 : -1));
            }

            listener = AddListener("rotation");
            Trace.WriteLine("reused file");
            RemoveListener(listener);
            // A single line shows that the reused file was emptied before writing, not appended
            // to.
            string[] reused = File.ReadAllLines(Path.Combine(folder, "test.6.log"));
            Assert.Single(reused);
            Assert.EndsWith(", reused file", reused[0]);
            // Ten files still exist, so no eleventh file was created.
            Assert.Equal(10, Directory.GetFiles(folder).Length);
        }
    }
}

/*
 * Runs the built DeactivateApplication program as a child process under a virtual X display, with
 * LD_LIBRARY_PATH pointing at stubs/bin. It checks what the licensing library loaded from there
 * printed: the page number, the licence name and GUID, and the refused deactivation.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MediaSOS.Tests
{
    public class DeactivateApplicationTests
    {
        [Fact]
        public void TheLicensingComponentIsShownTheDeactivationPageOfTheMediaSosLicence()
        {
            // As the README starts it: under xvfb-run, with the licensing stand-in on LD_LIBRARY_PATH.
            var start = new ProcessStartInfo("xvfb-run", string.Format("-a mono \"{0}\"",
                Path.Combine(Built.ProgramFolder("001_ObnoNex"), "DeactivateApplication.exe"))) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Built.Stubs;
            using (Process program = Process.Start(start))
            {
                // Reading all output before waiting keeps the child from blocking on a full
                // redirected pipe.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();

                Assert.Contains("page 116 for licence \"mediasos.1\" {C59F36E5-6924-4561-9A41-7BB8C8DA0CCE}", output);
                Assert.Contains("deactivation refused", output);
                // The program is expected to exit with 0 even though the deactivation was refused.
                Assert.Equal(0, program.ExitCode);
            }
        }
    }
}

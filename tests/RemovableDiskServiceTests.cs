/*
 * Tests the removable disk service in three ways: as a real mono-service process, in-process
 * through a subclass that exposes its protected lifecycle methods, and through its installer. The
 * RemovableDisks key is checked as folders in Mono's file-based registry, where each subkey is a
 * directory and values are kept in values.xml. Scans are detected by counting the trace lines the
 * service writes.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Sollaza.MediaSOS.RemovableDiskService;
using Xunit;

namespace MediaSOS.Tests
{
    public class RemovableDiskServiceTests
    {
        // HKLM\SOFTWARE\Sollaza\Media SOS\CurrentVersion\RemovableDisks in Mono's registry folder,
        // read as files since Mono caches keys per process.
        static string CreateDisksKey(string registry)
        {
            string disks = Path.Combine(registry, "LocalMachine", "software", "sollaza", "media sos", "currentversion", "removabledisks");
            Directory.CreateDirectory(disks);
            return disks;
        }

        [Fact]
        public void UnderMonoServiceItRemovesStaleEntriesLogsAndLeavesNoEntryWhenStopped()
        {
            string folder = Built.NewFolder();
            string registry = Path.Combine(folder, "registry");
            string disks = CreateDisksKey(registry);
            string values = Path.Combine(disks, "values.xml");
            // A z: entry with no matching volume is expected to be removed by the service as
            // stale.
            Directory.CreateDirectory(Path.Combine(disks, "z:"));

            // --no-daemon keeps the service in the foreground so the Process object tracks it. The
            // lock file goes in the temporary folder, and -d makes the program folder the working
            // directory, where the assembly is found.
            var start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0}/lock -d:{1} RemovableDiskService.exe",
                folder, Built.ProgramFolder("003_SollazaMediaSOSRemovableDiskServ"))) { UseShellExecute = false };
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Built.Stubs;
            // MONO_IOMAP maps Windows-style paths, such as backslash separators, onto the Linux
            // file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            // This places the service's log under folder/data, which is read at the end.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            using (Process service = Process.Start(start))
            {
                try
                {
                    // A missing z: entry and a LastUpdated value in values.xml show that a scan
                    // has run.
                    Assert.True(Built.WaitFor(() => !Directory.Exists(Path.Combine(disks, "z:"))
                        && File.Exists(values) && File.ReadAllText(values).Contains("LastUpdated")));
                    // The start's second scan ends within this; only OnStop may remove the new entry.
                    Thread.Sleep(1000);
                    Directory.CreateDirectory(Path.Combine(disks, "y:"));
                }
                finally
                {
                    // SIGTERM makes mono-service stop the service through OnStop. Sending it in
                    // finally ends the process even when the wait failed.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                }
                // Waits up to 30000 ms, that is 30 seconds, for the process to exit.
                Assert.True(service.WaitForExit(30000));
            }

            // No subkeys left means the stop removed y:, which no scan had seen.
            Assert.Empty(Directory.GetDirectories(disks));
            // The log file is named after the host process, mono-service.exe, with index 0.
            string log = File.ReadAllText(Path.Combine(folder, "data", "Sollaza", "Tracing", "Logs", "mono-service.exe.0.log"));
            Assert.Contains(".RemovableDiskService.OnStart, RemovableDiskService: Starting service.", log);
            Assert.Contains(".RemovableDiskService.OnStop, RemovableDiskService: Stopping service.", log);
        }

        /// <summary>
        /// Exposes the protected OnStart, OnCustomCommand and OnStop so that the service runs in
        /// the test process without a service manager.
        /// </summary>
        class ServiceUnderTest : RemovableDiskService
        {
            public void Start() { OnStart(new string[0]); }
            public void Command(int command) { OnCustomCommand(command); }
            public void Stop() { OnStop(); }
        }

        class ScanCounter : TraceListener
        {
            /// <summary>
            /// Incremented with Interlocked because the service's worker thread writes the trace
            /// lines while the test thread reads the count.
            /// </summary>
            public int Scans;
            public override void Write(string message) { }
            public override void WriteLine(string message)
            {
                if (message.Contains("Updating volume information."))
                    Interlocked.Increment(ref Scans);
            }
        }

        [Fact]
        public void ADeviceEventWakesTheWorkerForAnotherScanAndOtherCommandsDoNot()
        {
            string registry = Built.NewFolder();
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            string entry = Path.Combine(CreateDisksKey(registry), "y:");
            var counter = new ScanCounter();
            var service = new ServiceUnderTest();
            Trace.Listeners.Add(counter);
            service.Start();
            try
            {
                // Starting is expected to give two scans. The pause lets the second scan end
                // before y: is planted, so only a new scan can remove it.
                Assert.True(Built.WaitFor(() => counter.Scans == 2));
                Thread.Sleep(1000);
                Directory.CreateDirectory(entry);

                // Command 129 is expected not to wake the worker, so y: must still be there a
                // second later.
                service.Command(129);
                Thread.Sleep(1000);
                Assert.True(Directory.Exists(entry));

                // Command 11 is expected to cause a scan that removes the stale y: entry.
                service.Command(11);
                Assert.True(Built.WaitFor(() => !Directory.Exists(entry)));
                // Exactly three scans confirm that command 129 caused none.
                Assert.Equal(3, counter.Scans);
            }
            finally
            {
                // Stopping in finally ends the worker even when an assertion failed, before the
                // counter leaves the shared listener collection.
                service.Stop();
                Trace.Listeners.Remove(counter);
            }
        }

        [Fact]
        public void TheInstallerInstallsTheServiceUnderItsOwnNameAsLocalSystemStartedLateAutomatically()
        {
            // As installutil does: every RunInstaller(true) type of the assembly, made by its constructor.
            Installer installer = typeof(RemovableDiskService).Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(attribute => attribute.RunInstaller))
                .Select(type => (Installer)Activator.CreateInstance(type)).Single();

            ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            // The name is compared with a new service's ServiceName, so the installer must use the
            // name the service gives itself.
            Assert.Equal(new RemovableDiskService().ServiceName, service.ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.True(service.DelayedAutoStart);
        }
    }
}

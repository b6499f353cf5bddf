using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.HostTools;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.ProgrammerInterface.Data;

using AlbeRo.Viper.WpfPresenter.UIActions;
using Utils;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// Programmer communication: the programmer list, maintenance, logs and device reads against the
    /// programmer stand-in (stubs/ProgrammerStandIn, started here on 127.0.0.6..127.0.0.8) and simulators.
    /// </summary>
    [Collection("Programmers")]
    public class ProgrammerTests : IDisposable
    {
        /// <summary>
        /// The built stand-in, built once on first use.
        /// </summary>
        private static readonly Lazy<string> StandInExe = new Lazy<string>(() =>
        {
            // Walks up from the test binaries to the folder holding stubs/ProgrammerStandIn.
            // Lazy's default thread-safe mode runs this once per test run, and a failed build is
            // cached and rethrown on every later use.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (root != null && !Directory.Exists(Path.Combine(root.FullName, "stubs", "ProgrammerStandIn")))
                root = root.Parent;
            var output = Path.Combine(Path.GetTempPath(), "programmer-standin-" + Guid.NewGuid().ToString("N"));
            // The output goes to a unique temp folder and the wait is capped at five minutes; a
            // timeout or a non-zero exit code fails the assertion.
            var build = Process.Start(new ProcessStartInfo("dotnet", string.Format("build --disable-build-servers \"{0}\" -o \"{1}\"", Path.Combine(root.FullName, "stubs", "ProgrammerStandIn"), output)) { UseShellExecute = false });
            Assert.True(build.WaitForExit(300000) && build.ExitCode == 0, "stand-in build failed");
            return Path.Combine(output, "ProgrammerStandIn.exe");
        });

        private readonly List<Process> standIns = new List<Process>();

        private readonly List<JobRunnerPresenter> runners = new List<JobRunnerPresenter>();

        public void Dispose()
        {
            foreach (var runner in this.runners)
            {
                // Job loading is cancelled and the workers are stopped on a pool thread, so a hung
                // status poll fails the test after 30 s instead of blocking it.
                runner.DbgCancelJobLoading();
                Assert.True(System.Threading.Tasks.Task.Run(() => runner.CancelBackgroundWorkers()).Wait(30000), "The status poll did not stop.");
                // Loopback and sim17 rows are removed because the programmer list is kept in the
                // shared index; a test that adds another simulator removes it itself.
                foreach (var row in runner.ProgrammerListPresenter.ProgrammerList.Where(p => p.IpAddress.StartsWith("127.0.0.") || p.IpAddress == "sim17").ToList())
                    runner.ProgrammerListPresenter.RemoveProgrammer(row);
            }

            foreach (var process in this.standIns)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        [Fact]
        public void ProgrammerListAddsReachableUnavailableDuplicateAndRefusesInvalid()
        {
            StartStandIn("127.0.0.6", "--firmware", "1.0.0.30", "--serial", "VP0006");
            var runner = NewRunner();
            var list = runner.ProgrammerListPresenter;

            Assert.Equal("Programmer 127.0.0.6 added, contact successful", Add(runner, "127.0.0.6", "Bench 6", true));
            var row = list.ProgrammerList.Single(p => p.IpAddress == "127.0.0.6");
            Assert.Equal("Idle", row.State);
            Assert.Equal("1.0.0.30", row.FirmwareVersion);
            Assert.Equal("VP0006", row.SerialNumber);
            // The serial must also reach the SQLite programmer index, which is read here through a
            // new provider.
            using (var index = new UI.Service.Provider.SQLite.SqLiteProvider(string.Empty, string.Empty, "C:\\LumenX"))
            {
                Assert.Equal("VP0006", index.GetAllProgrammers().Single(p => p.IpAddress == "127.0.0.6").SerialNumber);
            }

            Assert.Equal("Programmer 127.0.0.6 is already in the list", Add(runner, "127.0.0.6", "again", true));
            Assert.Equal("Programmer 127.0.0.9 added; service unavailable.", Add(runner, "127.0.0.9", "nobody", true));
            Assert.Equal("Unavailable", list.ProgrammerList.Single(p => p.IpAddress == "127.0.0.9").State);
            Assert.Equal("Programmer sim17 added.", Add(runner, "sim17", "Sim 17", true));

            list.NewProgrammerIP = "127.0.0.300";
            // 300 is outside 0-255, so the indexer reports the address as invalid.
            Assert.Equal("Error: '127.0.0.300' is not a valid IP address.", list["NewProgrammerIP"]);

            // The selection string is split on ';', and the chosen entries come back split between
            // real programmers and simulators.
            list.SetSelectedProgrammers("127.0.0.6;sim17");
            Assert.Equal(new[] { "127.0.0.6" }, list.GetSelectedProgrammerList().Select(p => p.IpAddress));
            Assert.Equal(new[] { "sim17" }, list.GetSelectedSimulatorList().Select(p => p.IpAddress));
            list.ClearSelectedProgrammers();
            Assert.Empty(list.GetSelectedProgrammerList());

            list.RemoveProgrammer(list.ProgrammerList.Single(p => p.IpAddress == "127.0.0.9"));
            Assert.DoesNotContain(list.ProgrammerList, p => p.IpAddress == "127.0.0.9");
        }

        [Fact]
        public void RowActionsMoveSocketsBlinkAndShowTheSyslogTail()
        {
            StartStandIn("127.0.0.6");
            string shown = null;
            var runner = NewRunner(s => shown = s);
            Add(runner, "127.0.0.6", "Bench 6", true);
            var row = runner.ProgrammerListPresenter.ProgrammerList.Single(p => p.IpAddress == "127.0.0.6");

            row.OnProgrammerAction(ProgrammerAction.ActuateDown);
            row.OnProgrammerAction(ProgrammerAction.ActuateUp);
            row.OnProgrammerAction(ProgrammerAction.BlinkLEDs);
            row.OnProgrammerAction(ProgrammerAction.ShowLog);

            Assert.Contains("Sockets opened", shown);
            Assert.True(shown.IndexOf("Sockets opened") < shown.IndexOf("Sockets closed") && shown.IndexOf("Sockets closed") < shown.IndexOf("LEDs blinked"));

            var sim = runner.ProgrammerListPresenter.ProgrammerList.Single(p => p.IpAddress == "sim1");
            // sim1, added by NewRunner, answers ShowLog with a simulated log instead of a remote
            // syslog.
            sim.OnProgrammerAction(ProgrammerAction.ShowLog);
            Assert.StartsWith("Simulated Log:", shown);
        }

        [Fact]
        public void ResetWaitsForTheDialogAndTheExecutorResetsAndMovesTheProgrammer()
        {
            StartStandIn("127.0.0.7");
            string shown = null;
            var runner = NewRunner(s => shown = s);
            Add(runner, "127.0.0.7", "Bench 7", true);
            var row = runner.ProgrammerListPresenter.ProgrammerList.Single(p => p.IpAddress == "127.0.0.7");
            // The handler would confirm, but no dispatcher is set and Execute then returns null,
            // so the row's Reset is expected to send no RESET.
            UiActions.Set(UiAction.ShowOkCancelDialog, o => true);

            row.OnProgrammerAction(ProgrammerAction.Reset);
            row.OnProgrammerAction(ProgrammerAction.ShowLog);
            Assert.DoesNotContain("Command RESET", shown);

            // ViperExecutor resets the programmer and moves its IP with no dialog; WaitFor then
            // polls until the new address accepts connections on 8080.
            ViperExecutor.ResetProgrammer("127.0.0.7");
            ViperExecutor.ChangeProgrammerIp("127.0.0.7", "127.0.0.8");
            WaitFor(() => Answers("127.0.0.8"));

            var syslog = ReadRemote("127.0.0.8", "/media/card/dev/logs/syslog");
            Assert.Contains("Programmer restarted", syslog);
            Assert.Contains("IP address changes from 127.0.0.7 to 127.0.0.8", syslog);
            Assert.False(Answers("127.0.0.7"));
        }

        [Fact]
        public void JobRunnerMaintainsTheSelectedProgrammersAndThePollFillsState()
        {
            StartStandIn("127.0.0.6", "--boot", "2.1.0.7");
            var runner = NewRunner();
            // Added without a contact check; the background poll fills the row later.
            Add(runner, "127.0.0.6", "Bench 6", false);
            var row = runner.ProgrammerListPresenter.ProgrammerList.Single(p => p.IpAddress == "127.0.0.6");
            runner.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.6");

            runner.DbgActuateDown();
            runner.DbgActuateUp();
            runner.DbgBlinkSelectedProgrammerLeds();
            runner.DbgSystemHalt();
            runner.DbgClearCache();
            runner.SynchronizeClocks(new DateTime(2030, 5, 6, 7, 8, 9));
            // The licence update surfaces as a FaultException from the runner; the refusal is
            // logged at INFO level with the programmer's IP.
            var refusal = Assert.ThrowsAny<FaultException>(() => runner.UpdateLicense("<ControllerInfo><Features>VIPERPROGRAMMER</Features></ControllerInfo>"));
            Assert.Contains("does not accept a licence", refusal.Message);

            Assert.Contains("Features: None", runner.DbgGetLicenses());
            Assert.Contains("APS date: 1 Jan 0001", runner.DbgGetLicenses());
            Assert.Contains("Board license", runner.DbgGetDutLicense(3));
            Assert.Contains("Bench 6: True", runner.DbgGetDutReady(3));
            Assert.Equal("2.1.0.7", JobRunnerPresenter.GetBootVersion("127.0.0.6"));

            var syslog = ReadRemote("127.0.0.6", "/media/card/dev/logs/syslog");
            foreach (var line in new[] { "Sockets opened", "Sockets closed", "LEDs blinked", "System halt", "Command CLEARCACHE", "Licence update refused" })
                Assert.Contains(line, syslog);
            Assert.Contains("|INFO|127.0.0.6|Licence update refused", syslog.Split('\n').Last(l => l.Contains("Licence")));
            Assert.StartsWith("2030-05-06", syslog.Split('\n').Last(l => l.Contains("Licence")));

            // The poll runs in the background, so the firmware and the Idle state are awaited
            // rather than read at once.
            WaitFor(() => row.FirmwareVersion == "1.0.0.22" && row.State == "Idle");
        }

        [Fact]
        public void PollClosesTheChannelOfABusyProgrammer()
        {
            StartStandIn("127.0.0.7");
            var service = new WcfProgrammerClient().Connect(new EndpointAddress("http://127.0.0.7:8080/Programmer"));
            service.LoadJob(new ProgrammerInterface.Service.JobRequestV1 { JobId = "busy", RunType = ProgrammerInterface.Data.Metrics.RunType.Cache });
            WcfHelper.Close(service);
            var channels = WcfProgrammerClient.channelCount;
            var runner = NewRunner();
            Add(runner, "127.0.0.7", "Busy 7", false);

            // Two polls (every 5 s) find it busy; their channels are closed.
            Thread.Sleep(11000);
            // Within 5 s the count must be back at or below the baseline; channels left open by
            // the busy polls would keep it higher.
            WaitFor(() => WcfProgrammerClient.channelCount <= channels, 5);
        }

        [Fact]
        public void LogsOfEachProgrammerAndTheHostGoIntoOneArchive()
        {
            StartStandIn("127.0.0.6");
            StartStandIn("127.0.0.7");
            var runner = NewRunner();
            var archive = Path.Combine(NewFolder(), "logs.7z");

            runner.LoadFullLogFromClient(archive, new List<string> { "127.0.0.6", "127.0.0.7" });

            Assert.Equal(string.Format("Log files saved at: {0}", archive), runner.StatusText);
            // The 7z listing shows one folder for each programmer IP and a Host folder.
            var listing = Run("7z", string.Format("l \"{0}\"", archive));
            Assert.Contains("127.0.0.6/syslog", listing);
            Assert.Contains("127.0.0.7/syslog", listing);
            Assert.Contains("Host/", listing);
        }

        [Fact]
        public void DeviceImageIsReadFromOneProgrammerIntoFiles()
        {
            var image = Path.Combine(NewFolder(), "master.bin");
            // 3,000,000 bytes, where byte i is (i * 7) mod 256, so different offsets give
            // distinguishable data.
            File.WriteAllBytes(image, Enumerable.Range(0, 3000000).Select(i => (byte)(i * 7)).ToArray());
            StartStandIn("127.0.0.6", "--adapter", "5", "--device-image", image);
            var driver = new DeviceDriver { Name = "Flash", AdapterId = 5 };
            driver.MemoryRegions.Add(new MemoryRegion { Name = "Main", ByteLength = 2500000 });
            driver.MemoryRegions.Add(new MemoryRegion { Name = "Boot", ByteLength = 1000 });
            var job = new ProgrammingJob(driver) { Name = "Copy" };
            var folder = NewFolder();

            // The last argument is the first file number, so the two regions become Copy_1.bin and
            // Copy_2.bin in region order.
            var files = ReadDevice.ReadImageDataFromDeviceHelper(job, "127.0.0.6", folder, "Copy", 1);

            Assert.Equal(new[] { "Copy_1.bin", "Copy_2.bin" }, files.Select(Path.GetFileName));
            // Main is the first 2,500,000 image bytes; Boot reads as 1000 bytes of 0xFF, and
            // CurrentFile is left on the last file written.
            Assert.Equal(File.ReadAllBytes(image).Take(2500000), File.ReadAllBytes(files[0]));
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 1000), File.ReadAllBytes(files[1]));
            Assert.Equal(files[1], ReadDevice.CurrentFile);
        }

        [Fact]
        public void LfmReadsTheMasterDevicesSelectedRegionIntoAFile()
        {
            var image = Path.Combine(NewFolder(), "master.bin");
            File.WriteAllBytes(image, Enumerable.Range(0, 65536).Select(i => (byte)(i * 3)).ToArray());
            StartStandIn("127.0.0.6", "--adapter", "1001", "--device-image", image);
            var algos = NewFolder();
            File.Copy(PackageTestData.SamplePackage, Path.Combine(algos, "SampleFlash.algpkg"));
            JobCreatorPresenter creator = null;
            // Built on its own thread as NewRunner does, and added to runners so that Dispose
            // stops it like any JobRunnerPresenter.
            var thread = new Thread(() => creator = new JobCreatorPresenter(NewFolder(), algos, null, s => { }));
            thread.Start();
            thread.Join();
            this.runners.Add(creator);
            // Waits for the creator's start-up work, then for the algorithm list read from the
            // folder holding the sample package.
            WaitFor(() => !creator.IsBusy);
            creator.LoadAlgoList(string.Empty);
            WaitFor(() => !creator.IsBusy);
            Add(creator, "127.0.0.6", "Master", false);
            creator.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.6");

            var lfm = creator.LfmPresenter;
            creator.SetLFMInfo(0);
            lfm.SelectedAdapterId = "1001";
            lfm.OutputLocation = NewFolder();
            lfm.LfmRegions[0].IsSelected = true;
            creator.LFM_ReadFromMasterDevice();

            // The read ends at the dialog asking to remove the master device (WPF's dispatcher).
            WaitFor(() => lfm.Progress == 100 && !lfm.IsRunning);
            // 65536 bytes give "64 KB / 64 KB", and the output file must equal the whole device
            // image.
            Assert.Equal("64 KB / 64 KB", lfm.ProgressStatus);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(lfm.OutputLocation, "SampleFlash_Region0_00000000.bin")));
        }

        [Fact]
        public void ReadingASocketWithoutDeviceFailsAndTheStatusReportsIt()
        {
            // --empty 1 leaves socket 1 without a device.
            StartStandIn("127.0.0.7", "--adapter", "5", "--empty", "1");
            var folder = NewFolder();

            // The read must fail with an IOException naming socket 1; a direct status call then
            // shows that socket as Empty with a SocketNotPopulated error.
            var error = Assert.Throws<IOException>(() => ReadDevice.ReadDeviceUsingAlgoFile("algo.pkg", "127.0.0.7", folder, 0, 0, 100, 5));

            Assert.Contains("Socket 1 holds no device", error.Message);
            var service = new WcfProgrammerClient().Connect(new EndpointAddress("http://127.0.0.7:8080/Programmer"));
            var status = service.GetProgrammerStatus(false, true);
            WcfHelper.Close(service);
            Assert.Equal(DutState.Empty, status.DutStatus[1].DutState);
            Assert.Contains(status.Errors, e => e.ErrorName == "SocketNotPopulated");
        }

        [Fact]
        public void SimulatorKeepsItsStateBetweenCalls()
        {
            var runner = NewRunner();
            Add(runner, "sim18", "Sim 18", false);
            runner.ProgrammerListPresenter.SetSelectedProgrammers("sim18");

            runner.DbgSystemHalt();
            // A separate client for the same sim18 name sees HaltCount 1, so the simulator's state
            // outlives the runner's own client.
            var service = new SimProgrammerClient(null, false).Connect(new EndpointAddress("http://sim18:8080/Programmer"));

            Assert.Equal(1, ((SimulatedProgrammer)service).HaltCount);
            Assert.Contains("Features: None", runner.DbgGetLicenses());
            // The update is refused, and the licence text still lacks the serial S18.
            Assert.Throws<FaultException>(() => service.UpdateLicense("<ControllerInfo><SerialNumber>S18</SerialNumber><Features>VIPERPROGRAMMER</Features></ControllerInfo>"));
            Assert.DoesNotContain("S18", runner.DbgGetLicenses());
            // Removed here because Dispose removes only the sim17 and loopback rows.
            runner.ProgrammerListPresenter.RemoveProgrammer(runner.ProgrammerListPresenter.ProgrammerList.Single(p => p.IpAddress == "sim18"));
        }

        #region Helpers

        private void StartStandIn(string ip, params string[] options)
        {
            var arguments = string.Format("\"{0}\" {1} --root \"{2}\" {3}", StandInExe.Value, ip, NewFolder(), string.Join(" ", options));
            var process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false });
            this.standIns.Add(process);
            // The update port opens last.
            WaitFor(() => Answers(ip, 50021));
        }

        private JobRunnerPresenter NewRunner(Action<string> showLog = null)
        {
            // Built on its own thread, off xUnit's synchronization context, which would wait for the runner's polling
            // worker to end before the test ends.
            JobRunnerPresenter runner = null;
            var thread = new Thread(() => runner = new JobRunnerPresenter(NewFolder(), null, showLog ?? (s => { })));
            thread.Start();
            thread.Join();
            this.runners.Add(runner);
            // Leftover loopback rows are removed and sim1 is added if it is absent, so every
            // runner starts from the same list.
            foreach (var row in runner.ProgrammerListPresenter.ProgrammerList.Where(p => p.IpAddress.StartsWith("127.0.0.")).ToList())
                runner.ProgrammerListPresenter.RemoveProgrammer(row);
            if (!runner.ProgrammerListPresenter.ProgrammerList.Any(p => p.IpAddress == "sim1"))
                Add(runner, "sim1", "sim1", false);
            return runner;
        }

        /// <summary>
        /// Returns StatusText right after AddProgrammer; with check set to true, the tests expect
        /// the text to report the contact result.
        /// </summary>
        private static string Add(JobRunnerPresenter runner, string ip, string name, bool check)
        {
            runner.ProgrammerListPresenter.NewProgrammerIP = ip;
            runner.ProgrammerListPresenter.NewProgrammerName = name;
            runner.ProgrammerListPresenter.AddProgrammer(check);
            return runner.StatusText;
        }

        private static bool Answers(string ip, int port = 8080)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    // Each connect attempt is capped at one second; a refused connection surfaces
                    // as an AggregateException from Wait and counts as not answering.
                    return client.ConnectAsync(ip, port).Wait(1000) && client.Connected;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }

        private static string ReadRemote(string ip, string path)
        {
            using (var stream = new MemoryStream())
            {
                ViperExecutor.ReadFile(ip, path, stream);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static string Run(string program, string arguments)
        {
            // Reads standard output before waiting, but unlike Run7z it leaves a process still
            // running after 30 s alive.
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(30000);
            return output;
        }

        private static string NewFolder()
        {
            // Every call makes a new GUID folder under programmer-tests in the temp path; nothing
            // here deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "programmer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline every 200 ms, so a condition that turns
            // true just before the deadline still passes; a timeout fails with "Timed out.".
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out.");
                Thread.Sleep(200);
            }
        }

        #endregion Helpers
    }
}

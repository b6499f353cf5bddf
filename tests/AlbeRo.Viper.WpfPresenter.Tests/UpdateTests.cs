/*
 * Drives the programmer update and version-control presenters end to end. Each test builds a Job
 * Runner or Job Creator presenter whose updates folder is a fresh copy of data/Updates, and starts
 * external programmer processes listening on loopback addresses. The outcome is then checked by
 * querying those processes over WCF, by inspecting files, or by reading the shared log. Every call
 * that might block goes through Bounded, so a hang fails its test instead of stalling the run.
 * Started processes and presenters are collected in lists that Dispose tears down after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.Versioning;
using Utils.FirmwareUpdate;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// Versioning and programmer updates: ProgrammerUpdatePresenter and VersionControlPresenter
    /// driven as the Job Runner and Job Creator views drive them, against programmer stand-ins on
    /// 127.0.0.10 .. 127.0.0.15. ApplyUpdate and UpdateFpga wait 5 s per programmer after the reboot,
    /// so each of those tests takes about 15 s.
    /// </summary>
    [Collection("Programmers")]
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// TCP port of the update protocol; Answers probes it to decide a programmer process is up,
        /// and the refusal test listens on it itself.
        /// </summary>
        private const int UpdatePort = 50021;

        /// <summary>
        /// The stand-in, built once on first use (as ProgrammerTests builds it).
        /// </summary>
        private static readonly Lazy<string> StandInExe = new Lazy<string>(() =>
        {
            // Output goes to a GUID-named temp folder, and the static Lazy builds it at most once
            // per test process.
            var output = Path.Combine(Path.GetTempPath(), "programmer-standin-" + Guid.NewGuid().ToString("N"));
            var build = Process.Start(new ProcessStartInfo("dotnet", string.Format("build --disable-build-servers \"{0}\" -o \"{1}\"", FindUp("stubs/ProgrammerStandIn"), output)) { UseShellExecute = false });
            // Waits up to five minutes; a failed build throws from the factory, and Lazy in its
            // default mode caches that exception, so every later test reading Value fails the same
            // way.
            Assert.True(build.WaitForExit(300000) && build.ExitCode == 0, "stand-in build failed");
            return Path.Combine(output, "ProgrammerStandIn.exe");
        });

        /// <summary>
        /// Processes started by StartStandIn, killed either mid-test by StopStandIns or by Dispose.
        /// </summary>
        private readonly List<Process> standIns = new List<Process>();

        /// <summary>
        /// Presenters whose background work Dispose cancels; the Job Creator presenter is stored
        /// here as well.
        /// </summary>
        private readonly List<JobRunnerPresenter> runners = new List<JobRunnerPresenter>();

        /// <summary>
        /// Per-instance root for every folder the helpers create; the GUID keeps instances apart,
        /// and Dispose does not delete it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "UpdateTests", Guid.NewGuid().ToString("N"));

        #region Jobs

        [Fact]
        public void UpdateDialogListsTheLocalPackages()
        {
            var runner = this.NewRunner();

            // Returns true once the package lists are filled; each list starts with an empty entry
            // standing for no selection.
            Assert.True(runner.ProgrammerUpdatePresenter.UpdateAvailablePackages());

            Assert.Equal(new[] { string.Empty, "FirmwareUpdate.1.0.0.23.updpkg" }, runner.ProgrammerUpdatePresenter.AvailableFirmwares.ToArray());
            Assert.Equal(new[] { string.Empty, "SystemUpdate.1.0.2.0.updpkg" }, runner.ProgrammerUpdatePresenter.AvailableSystemwares.ToArray());
            Assert.Contains(runner.DirectoryPresenter.UpdatesDirectory, runner.ProgrammerUpdatePresenter.ExistingPackagesNote);
        }

        [Fact]
        public void FirmwareUpdateInstallsOnCompatibleProgrammersAndRefusesTheOthers()
        {
            var runner = this.NewRunner();
            var update = runner.ProgrammerUpdatePresenter;
            update.UpdateAvailablePackages();
            // Index 1 is the first real package, because index 0 is the empty entry.
            update.SelectedFirmware = 1;
            var package = Path.Combine(runner.DirectoryPresenter.UpdatesDirectory, update.AvailableFirmwares[update.SelectedFirmware]);

            this.StartStandIn("127.0.0.10", "--system", "1.0.0.0");
            runner.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.10");
            Bounded(() => update.ApplyUpdate(package), 30);
            Assert.Equal("1.0.0.22", Versions("127.0.0.10").FirmwareVersion);
            Assert.Contains("Firmware update package requires a system version of V1.0.2.0 or greater", ReadLog());
            this.StopStandIns();

            // Without options the process reports versions that satisfy the package, so this
            // install goes through.
            this.StartStandIn("127.0.0.11");
            runner.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.11");
            Bounded(() => update.ApplyUpdate(package), 60);
            Assert.Equal("1.0.0.23", Versions("127.0.0.11").FirmwareVersion);
            // After a successful apply the programmer selection is emptied.
            Assert.Empty(runner.ProgrammerListPresenter.GetSelectedProgrammerList());
        }

        [Theory]
        [InlineData("CONT")]
        [InlineData("NEXT")]
        [InlineData("ENDS")]
        public void UpdateFailsWhenTheProgrammerRefusesAStep(string refused)
        {
            // A programmer that answers one step of the update port's protocol with FAIL and the others as asked.
            var files = FirmwareFile.ExtractFiles(Path.Combine(this.CopyUpdates(), "SystemUpdate.1.0.2.0.updpkg"), Path.Combine(this.folder, "files"));
            // Impersonates a programmer: it serves one version connection, then one update
            // connection, and needs no external process.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.15"), UpdatePort);
            listener.Start();
            // Every reply is exactly four ASCII bytes; the step named by the theory data gets FAIL
            // in place of its normal answer.
            Action<Stream, string> reply = (stream, step) => stream.Write(Encoding.ASCII.GetBytes(step == refused ? "FAIL" : step), 0, 4);
            Task.Run(() =>
            {
                // First connection: a four-byte request is read and answered with the version
                // 1.02.
                using (var version = listener.AcceptTcpClient())
                {
                    new BinaryReader(version.GetStream()).ReadBytes(4);
                    reply(version.GetStream(), "1.02");
                }

                using (var update = listener.AcceptTcpClient())
                {
                    var reader = new BinaryReader(update.GetStream());
                    // A four-byte command, then an Int32 count of files to follow.
                    reader.ReadBytes(4);
                    for (var count = reader.ReadInt32(); count > 0; count--)
                    {
                        var header = string.Empty;
                        // The header is read byte by byte up to a byte no greater than a newline,
                        // which also stops on end of stream because ReadByte then returns -1.
                        for (int b; (b = update.GetStream().ReadByte()) > '\n';)
                            header += (char)b;
                        // CONT acknowledges a header, NEXT its payload; the third '|' field gives
                        // the payload length, so a header ending in |1024 makes the loop read 1024
                        // bytes.
                        reply(update.GetStream(), "CONT");
                        reader.ReadBytes(int.Parse(header.Split('|')[2]));
                        reply(update.GetStream(), "NEXT");
                    }

                    // A final four-byte command, answered with ENDS.
                    reader.ReadBytes(4);
                    reply(update.GetStream(), "ENDS");
                }
            });
            try
            {
                // Whichever step is refused, the sender must throw IOException within 20 s; the
                // listener task is never awaited, so its own failures do not reach the test.
                Bounded(() => Assert.Throws<IOException>(() => SendUpdateFiles.SendUpdateFilesToProgrammer(files, "127.0.0.15")), 20);
            }
            finally
            {
                // Stopping in finally frees the address and port even when the assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void UpdateSendsAFileThatIsOpenElsewhereForReading()
        {
            var root = this.StartStandIn("127.0.0.15");
            var files = FirmwareFile.ExtractFiles(Path.Combine(this.CopyUpdates(), "SystemUpdate.1.0.2.0.updpkg"), Path.Combine(this.folder, "files"));
            // The file stays open with FileShare.Read during the send, so the sender succeeds only
            // if it opens the file read-only with a share mode that allows another reader.
            using (new FileStream(files[0].Location, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Bounded(() => SendUpdateFiles.SendUpdateFilesToProgrammer(files, "127.0.0.15"), 20);
            }

            // The receiving process stores each file under its root joined to the file's remote
            // location, so the file's presence there proves the transfer completed.
            Assert.True(File.Exists(Path.Combine(root + files[0].RemoteLocation, files[0].Name)));
        }

        [Fact]
        public void SystemUpdateInstallsTheSystemPackage()
        {
            // Old system and firmware versions; the system package has no prerequisite check here
            // and must install anyway.
            this.StartStandIn("127.0.0.12", "--system", "1.0.0.0", "--firmware", "1.0.0.20");
            var runner = this.NewRunner();
            runner.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.12");
            var update = runner.ProgrammerUpdatePresenter;

            Bounded(() => update.ApplyUpdate(Path.Combine(runner.DirectoryPresenter.UpdatesDirectory, "SystemUpdate.1.0.2.0.updpkg")), 60);

            Assert.Equal("1.0.2.0", Versions("127.0.0.12").SystemVersion);
        }

        [Fact]
        public void ValidateUpdateChecksTheInstalledFilesCrcs()
        {
            var root = this.StartStandIn("127.0.0.13");
            var runner = this.NewRunner();
            var update = runner.ProgrammerUpdatePresenter;
            var package = Path.Combine(runner.DirectoryPresenter.UpdatesDirectory, "FirmwareUpdate.1.0.0.23.updpkg");
            // Extracting the package straight into the process root puts every file where an
            // install would, so the first validation finds matching CRCs.
            Utils.FirmwareUpdate.FirmwareFile.ExtractFiles(package, root);

            Bounded(() => update.ValidateUpdate(package, "127.0.0.13"), 20);
            Assert.Equal("Validate Programmer 127.0.0.13, no errors found.", runner.StatusText);

            // Appending bytes changes the file's CRC, so the second validation has to report
            // failure through StatusText.
            File.AppendAllText(Path.Combine(root, "media/card/viper/Viper.exe"), "changed");
            Bounded(() => update.ValidateUpdate(package, "127.0.0.13"), 20);
            Assert.Equal("Failed validating update package on programmer: 127.0.0.13", runner.StatusText);
        }

        [Fact]
        public void UpdateFpgaSwitchesTheFpgaImage()
        {
            this.StartStandIn("127.0.0.14");
            var runner = this.NewRunner();

            List<string> ready = null;
            // Assigned inside the lambda because Bounded accepts only an Action; the result lists
            // the programmers that came back after the image switch.
            Bounded(() => ready = runner.ProgrammerUpdatePresenter.UpdateFpga("2", "127.0.0.14"), 60);

            Assert.Equal(new[] { "127.0.0.14" }, ready);
            Assert.Equal("2", Versions("127.0.0.14").FpgaId);
        }

        [Fact]
        public void VersionControlDialogPinsPackageVersionsAndBundlesThePackagesIntoTheJob()
        {
            JobCreatorPresenter creator = null;
            var updates = this.CopyUpdates();
            Directory.CreateDirectory(Path.Combine(this.folder, "Jobs"));
            Directory.CreateDirectory(Path.Combine(this.folder, "Algos"));
            // Built inside Bounded for the same reason as in NewRunner.
            Bounded(() => creator = new JobCreatorPresenter(Path.Combine(this.folder, "Jobs"), Path.Combine(this.folder, "Algos"), null, s => { }), 30);
            this.runners.Add(creator);
            creator.DirectoryPresenter.UpdatesDirectory = updates;
            var jobFile = Path.Combine(this.folder, "Archived.jobpkg");
            // A minimal zip job package holding only Job.xml, giving the archive step an existing
            // file to add the packages to.
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddEntry("Job.xml", "<ProgrammingJob />");
                zip.Save(jobFile);
            }

            var job = new ProgrammingJob(new DeviceDriver { Name = "Flash" }) { Name = "Archived", FilePath = jobFile };
            job.Driver.AlgoVersioning.FpgaId = "1";
            creator.SelectedJobPresenter.SetNewProgrammingJob(job);

            var dialog = new VersionControlPresenter(creator);
            Assert.Equal(new[] { "Archive", "Archive/Read-Only" }, dialog.ArchiveOptionStrings);
            // The archive status is updated for mode 2 before that mode is selected, as the dialog
            // does.
            dialog.UpdateArchiveStatus(2);
            dialog.SelectedArchiveMode = 2;
            dialog.SelectedHardwareMode = (int)VersionControlHardwareOption.Warn;
            // Single asserts that exactly one package of each kind is offered.
            dialog.FirmwarePackageName = dialog.FirmwarePackageStrings.Single();
            dialog.SystemPackageName = dialog.SystemwarePackageStrings.Single();
            // The indexer returns null for a property without a validation error.
            Assert.Null(dialog["FirmwarePackageName"]);
            Assert.Null(dialog["SystemPackageName"]);
            Assert.Equal("1.0.0.23", dialog.FirmwareVersion);
            Assert.Equal("1.0.2.0", dialog.SystemVersion);
            Bounded(dialog.SaveArchiveJobDetails, 60);

            // Job Creator's own save needs the job's algorithm and adapter information, which this job lacks.
            Assert.False(dialog.Saved);
            Assert.StartsWith("Save failed!", dialog.StatusText);

            // Although the save fails, the archive mode, hardware option and pinned versions are
            // already on the job, and both packages are bundled under locked/.
            Assert.Equal(2, job.ArchiveMode);
            Assert.Equal((int)VersionControlHardwareOption.Warn, job.HardwareMismatchMode);
            Assert.Contains(job.VersionControls, v => v.Id == VersioningComponents.Firmware && v.VersionStr == "1.0.0.23");
            using (var archive = new SevenZipArchiveFactory().ExtractArchive(jobFile))
            {
                Assert.True(archive.ContainsEntry("locked/FirmwareUpdate.1.0.0.23.updpkg"));
                Assert.True(archive.ContainsEntry("locked/SystemUpdate.1.0.2.0.updpkg"));
            }

            // Reopened where the updates folder lacks the package, the dialog reads it out of the job package.
            File.Delete(Path.Combine(updates, "FirmwareUpdate.1.0.0.23.updpkg"));
            var reopened = new VersionControlPresenter(creator);
            // Clearing the version and then validating the package name refills the version from
            // the package bundled in the job file, since the updates folder copy was deleted.
            reopened.FirmwareVersion = string.Empty;
            Assert.Null(reopened["FirmwarePackageName"]);
            Assert.Equal("1.0.0.23", reopened.FirmwareVersion);
        }

        [Fact]
        public void ArchivedJobRunStopsAtTheWarningWithUnlicensedProgrammersExcluded()
        {
            this.StartStandIn("127.0.0.10");
            var runner = this.NewRunner();
            // An archived job pinning all six versioned components, run against a single
            // programmer.
            var job = new ProgrammingJob { Name = "Archived", ArchiveMode = (int)ArchiveMode.ArchivedWithDevice };
            job.VersionControls.Add(new VersionControl { Id = VersioningComponents.Firmware, VersionStr = "1.0.0.23" });
            job.VersionControls.Add(new VersionControl { Id = VersioningComponents.System, VersionStr = "1.0.2.0" });
            job.VersionControls.Add(new VersionControl { Id = VersioningComponents.Fpga, VersionStr = "1" });
            job.VersionControls.Add(new VersionControl { Id = VersioningComponents.Mainboard, VersionStr = "1.0" });
            job.VersionControls.Add(new VersionControl { Id = VersioningComponents.Interposer, VersionStr = "1.0" });
            job.VersionControls.Add(new VersionControl { Id = VersioningComponents.CacheModule, VersionStr = "1.0" });
            var programmers = new[] { new ProgrammerInfoV1 { IpAddress = "127.0.0.10" } };

            // The warning's answer comes from the WPF view through UiActions; without a dispatcher there is none
            // and the (UiActionResult) cast of null throws: the run stops there.
            Bounded(() => Assert.Throws<NullReferenceException>(() => runner.JobProgressPresenter.StartJob(null, job, programmers, RunType.Run, new int[0], new CancellationTokenSource())), 30);

            // The log records that the programmer is refused for version-controlled jobs.
            Assert.Contains("cannot run Version Controlled jobs", ReadLog());
            // Reads the presenter's private static programmer cache by reflection; Single requires
            // exactly one entry, the programmer of this run.
            var cache = ((System.Collections.IEnumerable)typeof(VersionControlPresenter).GetField("_programmerData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Cast<object>().Single();
            var mismatches = (List<ValidationObject>)cache.GetType().GetProperty("MismatchObjects").GetValue(cache);
            // The license mismatch is listed before the firmware one, and both are marked
            // excluded.
            Assert.Equal(new[] { "License", "Firmware" }, mismatches.Select(m => m.ComponentName));
            Assert.All(mismatches, m => Assert.True(m.IsExcluded));
        }

        #endregion Jobs

        #region Helpers

        /// <summary>
        /// Called by xUnit after each test: presenters stop their loading and background work
        /// before the programmer processes are killed.
        /// </summary>
        public void Dispose()
        {
            foreach (var runner in this.runners)
            {
                runner.DbgCancelJobLoading();
                runner.CancelBackgroundWorkers();
            }

            this.StopStandIns();
        }

        private void StopStandIns()
        {
            foreach (var process in this.standIns)
            {
                try
                {
                    // Kill throws InvalidOperationException for a process that has already exited;
                    // the catch ignores that case.
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Clearing the list means a later call, such as Dispose after a mid-test stop, does
            // not touch the killed processes again.
            this.standIns.Clear();
        }

        /// <summary>
        /// A Job Runner whose updates folder (as set in the Settings window) holds copies of data/Updates.
        /// </summary>
        private JobRunnerPresenter NewRunner()
        {
            // Each call copies again with overwrite, restoring any package a test deleted.
            var updates = this.CopyUpdates();
            var jobs = Path.Combine(this.folder, "Jobs");
            Directory.CreateDirectory(jobs);
            // Off xUnit's synchronization context, which would wait for the runner's polling worker to end.
            JobRunnerPresenter runner = null;
            Bounded(() => runner = new JobRunnerPresenter(jobs, null, s => { }), 30);
            // Set after construction, as the Settings window would.
            runner.DirectoryPresenter.UpdatesDirectory = updates;
            this.runners.Add(runner);
            return runner;
        }

        /// <summary>
        /// An updates folder holding copies of data/Updates.
        /// </summary>
        private string CopyUpdates()
        {
            var updates = Path.Combine(this.folder, "Updates");
            Directory.CreateDirectory(updates);
            // Only .updpkg files are copied, found by walking up to data/Updates.
            foreach (var package in Directory.GetFiles(FindUp("data/Updates"), "*.updpkg"))
            {
                File.Copy(package, Path.Combine(updates, Path.GetFileName(package)), true);
            }

            return updates;
        }

        /// <summary>
        /// Starts a programmer stand-in; returns its root folder.
        /// </summary>
        private string StartStandIn(string ip, params string[] options)
        {
            // Each address gets its own root, so two processes never share files.
            var root = Path.Combine(this.folder, ip);
            var exe = StandInExe.Value;
            // Runs under mono with the address, --root and the root folder, followed by any extra
            // options.
            var process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe, ip, "--root", root }.Concat(options)))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            // Standard output is redirected and drained asynchronously so a full pipe cannot block
            // the process.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            this.standIns.Add(process);
            // Polls the update port every 200 ms and fails the test if it is not answering within
            // 30 s.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!Answers(ip))
            {
                Assert.True(DateTime.UtcNow < end, "stand-in " + ip + " did not start");
                Thread.Sleep(200);
            }

            return root;
        }

        private static ViperVersionProviderWrapper Versions(string ip)
        {
            // Each programmer process serves WCF on port 8080 at /Programmer of its own address.
            var service = new WcfProgrammerClient().Connect(new EndpointAddress(string.Format("http://{0}:8080/Programmer", ip)));
            var versions = service.VersionWrapper;
            service.Close();
            return versions;
        }

        /// <summary>
        /// Runs the action on its own thread (not the thread pool, where a queued task may be run inline by the
        /// wait) and fails when it takes longer than the given seconds.
        /// </summary>
        private static void Bounded(Action action, int seconds)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is captured here and rethrown on the test thread, wrapped so
                    // the original stays as InnerException.
                    error = ex;
                }
            }) { IsBackground = true };
            thread.Start();
            // On timeout the worker thread keeps running; because it is a background thread, it
            // cannot keep the test process alive.
            Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "timed out");
            if (error != null)
            {
                throw new Exception("failed", error);
            }
        }

        private static bool Answers(string ip)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    // Wait gives up after one second and returns false; a refused connection
                    // surfaces as an AggregateException from Wait.
                    return client.ConnectAsync(ip, UpdatePort).Wait(1000) && client.Connected;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }

        private static string ReadLog()
        {
            // Takes the first log file that exists; FileShare.ReadWrite lets it be read while the
            // logger still holds it open for writing.
            var log = DAIOLogManager.GetCurrentClassLogger().GetLogFiles().First(f => f.Exists);
            using (var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static string FindUp(string relative)
        {
            // Walks from the base directory up to the file system root, returning the first match,
            // or throws naming the relative path if none exists.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, relative);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new DirectoryNotFoundException(relative);
        }

        #endregion Helpers
    }
}

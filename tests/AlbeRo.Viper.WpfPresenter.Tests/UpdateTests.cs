using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Logger;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.Versioning;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// Versioning and programmer updates (issue 9): ProgrammerUpdatePresenter and VersionControlPresenter
    /// driven as the Job Runner and Job Creator views drive them, against programmer stand-ins on
    /// 127.0.0.10 .. 127.0.0.14. ApplyUpdate and UpdateFpga wait 5 s per programmer after the reboot
    /// (first-commit waits), so each of those tests takes about 15 s.
    /// </summary>
    [Collection("Programmers")]
    public class UpdateTests : IDisposable
    {
        private readonly List<Process> standIns = new List<Process>();

        private readonly List<JobRunnerPresenter> runners = new List<JobRunnerPresenter>();

        private readonly string folder = Path.Combine(Path.GetTempPath(), "UpdateTests", Guid.NewGuid().ToString("N"));

        #region Jobs

        [Fact]
        public void UpdateDialogListsTheLocalPackages()
        {
            var runner = this.NewRunner();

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
            update.SelectedFirmware = 1;
            var package = Path.Combine(runner.DirectoryPresenter.UpdatesDirectory, update.AvailableFirmwares[update.SelectedFirmware]);

            // Under Mono one process at a time serves port 8080: the programmers are updated one after the other.
            this.StartStandIn("127.0.0.10", "--system", "1.0.0.0");
            runner.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.10");
            Bounded(() => update.ApplyUpdate(package), 30);
            Assert.Equal("1.0.0.22", Versions("127.0.0.10").FirmwareVersion);
            Assert.Contains("Firmware update package requires a system version of V1.0.2.0 or greater", ReadLog());
            this.StopStandIns();

            this.StartStandIn("127.0.0.11");
            runner.ProgrammerListPresenter.SetSelectedProgrammers("127.0.0.11");
            Bounded(() => update.ApplyUpdate(package), 60);
            Assert.Equal("1.0.0.23", Versions("127.0.0.11").FirmwareVersion);
            Assert.Empty(runner.ProgrammerListPresenter.GetSelectedProgrammerList());
        }

        [Fact]
        public void SystemUpdateInstallsTheSystemPackage()
        {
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
            Utils.FirmwareUpdate.FirmwareFile.ExtractFiles(package, root);

            Bounded(() => update.ValidateUpdate(package, "127.0.0.13"), 20);
            Assert.Equal("Validate Programmer 127.0.0.13, no errors found.", runner.StatusText);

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
            Bounded(() => ready = runner.ProgrammerUpdatePresenter.UpdateFpga("2", "127.0.0.14"), 60);

            Assert.Equal(new[] { "127.0.0.14" }, ready);
            Assert.Equal("2", Versions("127.0.0.14").FpgaId);
        }

        #endregion Jobs

        #region Helpers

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
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }

            this.standIns.Clear();
        }

        /// <summary>
        /// A Job Runner whose updates folder (as set in the Settings window) holds copies of data/Updates.
        /// </summary>
        private JobRunnerPresenter NewRunner()
        {
            var updates = Path.Combine(this.folder, "Updates");
            Directory.CreateDirectory(updates);
            foreach (var package in Directory.GetFiles(FindUp("data/Updates"), "*.updpkg"))
            {
                File.Copy(package, Path.Combine(updates, Path.GetFileName(package)));
            }

            var jobs = Path.Combine(this.folder, "Jobs");
            Directory.CreateDirectory(jobs);
            // Off xUnit's synchronization context, which would wait for the runner's polling worker to end.
            var runner = Task.Run(() => new JobRunnerPresenter(jobs, null, s => { })).Result;
            runner.DirectoryPresenter.UpdatesDirectory = updates;
            this.runners.Add(runner);
            return runner;
        }

        /// <summary>
        /// Starts a programmer stand-in; returns its root folder.
        /// </summary>
        private string StartStandIn(string ip, params string[] options)
        {
            var root = Path.Combine(this.folder, ip);
            var exe = Path.Combine(FindUp("stubs/ProgrammerStandIn"), "bin/Debug/net48/ProgrammerStandIn.exe");
            var process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe, ip, "--root", root }.Concat(options)))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            this.standIns.Add(process);
            var ready = Task.Run(() => process.StandardOutput.ReadLine());
            Assert.True(ready.Wait(30000) && ready.Result != null && ready.Result.Contains("ready"), "stand-in " + ip + " did not start");
            Task.Run(() => process.StandardOutput.ReadToEnd());
            return root;
        }

        private static ViperVersionProviderWrapper Versions(string ip)
        {
            var service = new WcfProgrammerClient().Connect(new EndpointAddress(string.Format("http://{0}:8080/Programmer", ip)));
            var versions = service.VersionWrapper;
            service.Close();
            return versions;
        }

        private static void Bounded(Action action, int seconds)
        {
            var task = Task.Run(action);
            Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), "timed out");
        }

        private static string ReadLog()
        {
            var log = FENBENOLogManager.GetCurrentClassLogger().GetLogFiles().First(f => f.Exists);
            using (var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static string FindUp(string relative)
        {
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

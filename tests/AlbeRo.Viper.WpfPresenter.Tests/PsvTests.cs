/*
 * These tests cover the PSV mode of the job runner and the AH700Launcher that drives the handler
 * program built from stubs/AH700StandIn. They check that the handler settings are validated, saved
 * into a job package and reloaded. A full PSV run must load the simulator caches and write the
 * handler's job INI. The handler's run and its report are checked, and a handler that is already
 * running stops the run. They share the lazily built handler folder and the fixed folder
 * C:\Optsrvr\Machine1\Job, which on Linux is a relative folder in the working directory. Every
 * other file goes into a fresh temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using AlbeRo.Viper.Data;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.WpfPresenter.JobProgress;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// PSV mode: the handler settings and a run of the AH700 handler stand-in.
    /// </summary>
    [Collection("Programmers")]
    public class PsvTests
    {
        /// <summary>
        /// The folder of the built handler stand-in (stubs/AH700StandIn), built once on first use.
        /// </summary>
        private static readonly Lazy<string> StandIn = new Lazy<string>(() =>
        {
            // Climbs from the test's base directory through its parents until one holds
            // stubs/AH700StandIn, so the tests find the handler project wherever the test output
            // was placed.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (root != null && !Directory.Exists(Path.Combine(root.FullName, "stubs", "AH700StandIn")))
                root = root.Parent;
            // Each test process builds into its own new temp folder, so separate processes never
            // share a build output.
            var output = Path.Combine(Path.GetTempPath(), "psv-ah700-" + Guid.NewGuid().ToString("N"));
            // The build runs dotnet directly with UseShellExecute off, and --disable-build-servers
            // keeps it from leaving build server processes running once it is done.
            var build = Process.Start(new ProcessStartInfo("dotnet", string.Format("build --disable-build-servers \"{0}\" -o \"{1}\"", Path.Combine(root.FullName, "stubs", "AH700StandIn"), output)) { UseShellExecute = false });
            // Fails after 180 s or on a nonzero exit code. Lazy then rethrows that same failure to
            // every later test that reads StandIn.Value.
            Assert.True(build.WaitForExit(180000) && build.ExitCode == 0, "stand-in build failed");
            return output;
        });

        [Fact]
        public void PsvModeShowsHandlerSettingsAndReportsBadFields()
        {
            // Switching the mode to PsvMode is what makes the handler settings presenter visible.
            var presenter = NewJobRunner();
            presenter.SelectedPresenterMode = (int)PresenterModes.PsvMode;
            var ah = presenter.CurrentAHPresenter;
            Assert.True(ah.IsVisible);

            // The indexer returns the error text for the named property. An empty amount, and a
            // package path inside a fresh empty folder, each produce their message.
            ah.Amount = string.Empty;
            ah.Package = Path.Combine(NewFolder(), "missing.pkg");
            Assert.Equal("Please enter a value between 1 and 2147483647", ah["Amount"]);
            Assert.Equal("Job package not found; please specify a job package.", ah["Package"]);

            // Valid values clear both errors, and the indexer then returns null. The action is
            // picked by its position in Actions, and "PROG" maps to ActionEnum.PROG in
            // CurrentSettings.
            ah.Amount = "40";
            ah.Package = NewPackage();
            ah.SelectedActionIndex = ah.Actions.IndexOf("PROG");
            Assert.Null(ah["Amount"]);
            Assert.Null(ah["Package"]);
            Assert.Equal(AHSettings.ActionEnum.PROG, ah.CurrentSettings.Action);

            // The same presenter instance hides again when the mode goes back to Normal.
            presenter.SelectedPresenterMode = (int)PresenterModes.Normal;
            Assert.False(ah.IsVisible);
        }

        [Fact]
        public void HandlerSettingsAreSavedIntoTheSelectedJobAndComeBackOnSelection()
        {
            using (var data = new PackageTestData())
            {
                var jobs = NewFolder();
                var package = Path.Combine(jobs, "Psv Board.jobpkg");
                // IndexTests.MakeJob builds a job package from the test data, and it is copied
                // into the job folder under a name that contains a space.
                File.Copy(IndexTests.MakeJob(data, "Psv Board"), package);
                var presenter = NewJobRunner(jobs);
                presenter.AHExecutableLocation = NewHandlerFolder();
                // Each step waits for IsBusy to clear before the next, so the job list is loaded
                // only after setting the handler location has finished its work.
                WaitFor(() => !presenter.IsBusy);
                presenter.LoadJobList(string.Empty);
                WaitFor(() => !presenter.IsBusy);
                presenter.SelectedPresenterMode = (int)PresenterModes.PsvMode;
                var ah = presenter.CurrentAHPresenter;

                Assert.NotNull(presenter.SelectJobByJobName("Psv Board"));
                // A job with no saved handler settings shows the amount 999999999.
                Assert.Equal("999999999", ah.Amount);
                ah.Amount = "40";
                ah.Package = NewPackage();
                ah.SelectedActionIndex = ah.Actions.IndexOf("VERIFY");
                // Saving runs in the background, and the presenter counts as done once
                // ah.IsEnabled turns true again.
                presenter.SaveAHSettingsToJob();
                Assert.True(WaitFor(() => ah.IsEnabled));

                // These edits are not saved. Selecting the job again brings back the saved values:
                // amount 40 and action VERIFY.
                ah.Amount = "1";
                ah.SelectedActionIndex = ah.Actions.IndexOf("PROG");
                Assert.NotNull(presenter.SelectJobByJobName("Psv Board"));
                Assert.Equal("40", ah.Amount);
                Assert.Equal(AHSettings.ActionEnum.VERIFY, ah.CurrentSettings.Action);
                using (var archive = new DotNetZipArchiveFactory().ExtractArchive(package))
                {
                    // The entry name carries 4711, the MachineSNID that NewHandlerFolder writes
                    // into WinAH400.ini.
                    Assert.True(archive.ContainsEntry("PSV-SN-4711/AHSettings.xml"));
                }
            }
        }

        [Fact]
        public void PsvRunLoadsTheCacheAndWritesTheHandlersJobFile()
        {
            var presenter = RunJobTests.NewPresenter();
            var job = RunJobTests.NewJob();
            // The FPGA and adapter ids are set to the simulator defaults, as in
            // RunJobTests.RunJobOnTwoSimulatorsProgramsEveryEnabledSocket.
            job.Driver.AlgoVersioning.FpgaId = SimulatedProgrammer.DefaultFpgaId;
            ((DeviceDriver)job.Driver).AdapterId = SimulatedProgrammer.DefaultAdapterId;
            presenter.SelectedJobPresenter.SetNewProgrammingJob(job);
            RunJobTests.Add(presenter, "sim88", true);
            RunJobTests.Add(presenter, "sim89", true);
            presenter.AHExecutableLocation = NewHandlerFolder();
            presenter.SelectedPresenterMode = (int)PresenterModes.PsvMode;
            var ah = presenter.CurrentAHPresenter;
            ah.Amount = "24";
            ah.Package = NewPackage();
            ah.SelectedActionIndex = ah.Actions.IndexOf("PROG");
            // The handler's job INI has a fixed folder and is named after the job. Deleting it
            // first means that its later existence proves this run wrote it.
            var jobIni = Path.Combine(@"C:\Optsrvr\Machine1\Job", job.Name + ".ini");
            File.Delete(jobIni);

            // Without the handler program in its folder the run stops before the handler's job file.
            var handler = presenter.AHExecutableLocation;
            presenter.AHExecutableLocation = NewFolder();
            var missing = new System.Threading.Thread(presenter.RunJob) { IsBackground = true };
            missing.Start();
            // The run counts as ended when RunJob returns within 60 s and StatusText is back to
            // empty.
            Assert.True(missing.Join(60000) && WaitFor(() => presenter.StatusText == string.Empty), "run without the handler did not end");
            Assert.False(File.Exists(jobIni));
            // The real handler folder is restored for the second run.
            presenter.AHExecutableLocation = handler;

            var run = new System.Threading.Thread(presenter.RunJob) { IsBackground = true };
            run.Start();
            Assert.True(run.Join(60000), "RunJob did not return");

            // The handler reaches programmers by IP address (the network INI), so it is not started for simulators;
            // programmer stand-ins stop at the licence check before this.
            Assert.True(WaitFor(() => File.Exists(jobIni)), "no job INI for the handler");
            // The PROG action is written into the handler's INI as "Programmierung".
            Assert.Contains("Amount=24", File.ReadAllText(jobIni));
            Assert.Contains("Action=Programmierung", File.ReadAllText(jobIni));
            // Both simulators end up holding this job's id, which shows that the cache load
            // reached each of them.
            Assert.All(new[] { "sim88", "sim89" }, name => Assert.Equal(job.JobId, SimulatedProgrammer.Get(name).LoadJobDescription()));
        }

        [Fact]
        public void HandlerRunsTheAmountAndTheReportShowsLotTimesAndStatistics()
        {
            var ahFolder = NewHandlerFolder();
            var job = NewJob();
            var settings = new AHSettings { Amount = "40", Action = AHSettings.ActionEnum.PROG, UseProgrammer = true, Package = NewPackage() };
            // The launcher takes 8 sockets per site and the programmer IPs in the order 9, then 7.
            // The report later shows site 7 with "Sockets : 8", so each site is numbered by the
            // last part of its IP.
            var launcher = new AH700Launcher(settings, job, 8, ahFolder, new[] { "127.0.0.9", "127.0.0.7" });

            launcher.CreateJobIni();
            var jobIni = File.ReadAllText(launcher.JobIniFile);
            Assert.Contains("Amount=40", jobIni);
            Assert.Contains("Action=Programmierung", jobIni);
            // The package is written by file name only, not by full path.
            Assert.Contains("Package=" + Path.GetFileName(settings.Package), jobIni);

            var start = DateTime.Now;
            launcher.StartAH();
            launcher.WaitOnAH(60000);
            // IsRunning is checked again with WaitFor, in case WaitOnAH returned before the
            // process had exited.
            Assert.True(launcher.IsRunning == false || WaitFor(() => !launcher.IsRunning), "handler still running");
            // ViperNetwork.ini maps each site to its IP. WinAH400.ini lists the initialized sites
            // in ascending order, although the IPs were passed with 9 first.
            Assert.Contains("Prog7=127.0.0.7", File.ReadAllText(Path.Combine(ahFolder, "ViperNetwork.ini")));
            Assert.Contains("InitializedSites=7,9", File.ReadAllText(Path.Combine(ahFolder, "WinAH400.ini")));

            string report;
            // An amount of 40 across two sites gives 20 passes per site, 40 devices passed in
            // total and 100% yield.
            Assert.True(launcher.CreateReport(new RunDetails { StartTime = start, EndTime = DateTime.Now }, out report));
            Assert.Contains("Task Name:", report);
            Assert.Contains("PSV-JOB-", report);
            Assert.Contains("Machine ID:", report);
            Assert.Contains("4711", report);
            Assert.Matches(@"Devices Passed:\s+40", report);
            Assert.Matches(@"Overall Device Yield:\s+100%", report);
            Assert.Contains("Job Processing Time:", report);
            Assert.Matches(@"Site 7\s+Programmer\s+: 127.0.0.7:8080\s+Sockets\s+: 8\s+Passed\s+: 20", report);

            // The same handler installed in its default folder (C:\AH700, a folder name here) gives its report too.
            foreach (var file in Directory.GetFiles(ahFolder, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to the handler folder when it is copied into
                // the default folder.
                Directory.CreateDirectory(Path.GetDirectoryName(@"C:\AH700" + file.Substring(ahFolder.Length)));
                File.Copy(file, @"C:\AH700" + file.Substring(ahFolder.Length), true);
            }

            // The constructor without a folder and IPs uses that default folder, and it still
            // finds what the report needs.
            Assert.True(new AH700Launcher(settings, job, 8).CreateReport(new RunDetails { StartTime = start, EndTime = DateTime.Now }, out report));
        }

        [Fact]
        public void HandlerAlreadyRunningStopsTheRunWithItsMessage()
        {
            // A process named AH700 stands for a handler the operator left open
            var handler = Path.Combine(NewFolder(), "AH700");
            // A copy of the sleep program named AH700 is made executable with chmod and run with
            // the argument 30. That gives a process named AH700 that stays alive for 30 s.
            File.Copy("/bin/sleep", handler);
            var running = Process.Start(new ProcessStartInfo("/bin/chmod", "+x \"" + handler + "\"") { UseShellExecute = false });
            running.WaitForExit(10000);
            running = Process.Start(new ProcessStartInfo(handler, "30") { UseShellExecute = false });
            try
            {
                var presenter = NewJobRunner();
                var progress = presenter.JobProgressPresenter;
                progress.AHExecutableLocation = NewHandlerFolder();
                // The handler settings, the mode and the running job are set directly, as StartJob
                // would leave them. RunningJob and the poller need reflection because they are not
                // public.
                progress.CurrentAHSettings = new AHSettings { Amount = "5", Action = AHSettings.ActionEnum.PROG };
                progress.PresenterMode = PresenterModes.PsvMode;
                typeof(JobProgressPresenter).GetProperty("RunningJob").SetValue(progress, NewJob());
                var poller = typeof(JobProgressPresenter).GetNestedType("ProgrammerPoller", BindingFlags.NonPublic);
                typeof(JobProgressPresenter).GetField("poller", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(progress, Activator.CreateInstance(poller, new System.Timers.ElapsedEventHandler((s, e) => { })));

                // StartJob reaches LaunchAH (itself or after the cache download) once the programmers are ready
                typeof(JobProgressPresenter).GetMethod("LaunchAH", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(progress, new object[] { null });

                // The message carries the id of the sleeping process, so the check found it by its
                // process name.
                Assert.Equal(string.Format("Handler software is already running (Process Id {0}); cannot continue.", running.Id), presenter.StatusText);
            }
            finally
            {
                // The process is killed in finally, so the 30 s process does not outlive an
                // assertion that fails.
                running.Kill();
            }
        }

        [Fact]
        public void ActionThatTheHandlerCannotRunIsRefused()
        {
            // The settings leave Action unset, and CreateJobIni throws a plain Exception for that.
            var launcher = new AH700Launcher(new AHSettings { Amount = "5", Package = NewPackage() }, NewJob(), 8, NewHandlerFolder(), new[] { "127.0.0.9" });

            var error = Assert.Throws<Exception>(() => launcher.CreateJobIni());
            Assert.Equal("Invalid action in AHSettings", error.Message);
        }

        private static JobRunnerPresenter NewJobRunner(string jobs = null)
        {
            // The presenter is built on a pool thread and must appear within 30 s. With no jobs
            // folder given, a new empty folder is used.
            var create = System.Threading.Tasks.Task.Run(() => new JobRunnerPresenter(jobs ?? NewFolder(), null, s => { }));
            Assert.True(create.Wait(30000), "JobRunnerPresenter not created within 30 s");
            return create.Result;
        }

        private static ProgrammingJob NewJob()
        {
            var driver = new DeviceDriver { Name = "PsvAlgo", DeviceMenuName = "PSV-FLASH", DevicePackage = "BGA153", Manufacturer = new Manufacturer { Name = "Acme" } };
            // The random 8-character suffix gives each job its own name, and so its own job INI.
            // The report test only looks for the "PSV-JOB-" prefix.
            return new ProgrammingJob(driver) { Name = "PSV-JOB-" + Guid.NewGuid().ToString("N").Substring(0, 8), Description = "PSV test job", FilePath = "psv.jobpkg" };
        }

        /// <summary>
        /// A handler folder as installed: the stand-in, and a WinAH400.ini with the machine number;
        /// the job folder of the machine (C:\Optsrvr\Machine1\Job, relative on Linux) exists.
        /// </summary>
        private static string NewHandlerFolder()
        {
            var folder = NewFolder();
            // Only the top-level files of the build output are copied, because GetFiles does not
            // recurse.
            foreach (var file in Directory.GetFiles(StandIn.Value))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The machine number 4711 is written here, and the handler adds InitializedSites to
            // this file during its run.
            File.WriteAllText(Path.Combine(folder, "WinAH400.ini"), "[AH400]\r\nMachineSNID=4711\r\nInitializedSites=\r\nSystemAborted=False\r\n[TLWin]\r\nContinue=FALSE\r\n");
            Directory.CreateDirectory(@"C:\Optsrvr\Machine1\Job");
            return folder;
        }

        private static string NewPackage()
        {
            var package = Path.Combine(NewFolder(), "board.pkg");
            File.WriteAllText(package, "package");
            return package;
        }

        private static string NewFolder()
        {
            // Returns the full path of a new uniquely named folder under the temp path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "psv-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 30 s and returns the condition's last value. Callers
            // can assert on that value or ignore it.
            var until = DateTime.Now.AddSeconds(30);
            while (!condition() && DateTime.Now < until)
                System.Threading.Thread.Sleep(100);
            return condition();
        }
    }
}

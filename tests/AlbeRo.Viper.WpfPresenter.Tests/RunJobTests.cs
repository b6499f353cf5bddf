/*
 * These tests run jobs both through JobRunnerPresenter and through a JobRunner made by
 * CreateSimJobRunner, against SimulatedProgrammer instances that SimulatedProgrammer.Get finds by
 * name. NewJob writes a 3000-byte pattern as two pieces, and the tests read device memory back to
 * compare it. Other tests drive JobProgressPresenter's poller, metrics update and download poll
 * through reflection. They also check the status text of each guard, and host two simulated
 * programmers over WCF so that the pre-run checks raise their alerts. Each test uses its own
 * programmer names, and PsvTests reuses the internal helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.ProgrammerCommunications;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.WpfPresenter;
using AlbeRo.Viper.WpfPresenter.JobProgress;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// Running a job: the job runner Job Runner creates, the simulated programmers, the run's guards and pre-run checks.
    /// </summary>
    [Collection("Programmers")]
    public class RunJobTests
    {
        /// <summary>
        /// Byte i is i*7 truncated to a byte; for example, index 40 gives 280, which is stored as
        /// 24.
        /// </summary>
        private static readonly byte[] Data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

        [Fact]
        public void RunJobOnTwoSimulatorsProgramsEveryEnabledSocket()
        {
            var presenter = NewPresenter();
            var job = NewJob();
            job.Driver.AlgoVersioning.FpgaId = SimulatedProgrammer.DefaultFpgaId;
            ((DeviceDriver)job.Driver).AdapterId = SimulatedProgrammer.DefaultAdapterId;
            presenter.SelectedJobPresenter.SetNewProgrammingJob(job);
            Add(presenter, "sim86", true);
            Add(presenter, "sim87", true);
            // With one of the 8 sockets disabled, the loop below expects 7 passes and reads the
            // idle socket as DutStatus[5].
            presenter.EnabledDuts[4] = false;

            // Under Mono StartJob waits for the metrics poll, which needs WPF's dispatcher: run it as a view does.
            new Thread(presenter.RunJob) { IsBackground = true }.Start();

            foreach (var name in new[] { "sim86", "sim87" })
            {
                var sim = SimulatedProgrammer.Get(name);
                var until = DateTime.Now.AddSeconds(30);
                // Waits up to 30 s per simulator until its run has an end time and it is no longer
                // busy.
                while ((sim.RunStatus.EndTime == DateTime.MinValue || sim.IsBusy) && DateTime.Now < until)
                    Thread.Sleep(100);
                Assert.Equal(job.JobId, sim.LoadJobDescription());
                Assert.Equal(7, sim.RunStatus.DutStatus.Count(d => d.DutState == DutState.Pass));
                Assert.Equal("Complete", sim.RunStatus.GetJobStatusForDisplay());
                Assert.Equal(DutState.Idle, sim.RunStatus.DutStatus[5].DutState);
                // Socket 3 holds the second piece: 2000 bytes at 0x1000, equal to Data bytes 1000
                // to 2999.
                Assert.Equal(Data.Skip(1000).Take(2000), sim.ReadDeviceMemory(3, 0, 0x1000, 2000));
            }

            // The status text still reads "Running Job..." after the simulators finish.
            // CancelBackgroundWorkers then stops the presenter's workers.
            Assert.Equal("Running Job...", presenter.StatusText);
            presenter.CancelBackgroundWorkers();
        }

        [Fact]
        public void APollWithNoneAheadOfItRunsAtOnce()
        {
            var progress = NewPresenter().JobProgressPresenter;
            var type = typeof(JobProgressPresenter).GetNestedType("ProgrammerPoller", BindingFlags.NonPublic);
            var poller = Activator.CreateInstance(type, new ElapsedEventHandler((s, e) => { }));
            // A poller with a no-op elapsed handler is put into the private field and started, so
            // that a call made directly is the only one in progress.
            typeof(JobProgressPresenter).GetField("poller", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(progress, poller);
            type.GetMethod("StartPolling").Invoke(poller, null);

            var watch = System.Diagnostics.Stopwatch.StartNew();
            // A direct poll must return within 3 s.
            progress.PollProgrammerHandler(null, null);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 3000);
        }

        [Fact]
        public void DownloadPollSkipsAProgrammerTheRebuiltListLacks()
        {
            var presenter = NewPresenter();
            var download = new UdpDownloadStatus { ClientIPAddesses = new[] { "127.0.8.50" }, NumberOfClients = 1, ClientStatus = new[] { CLIENT_DOWNLOAD_STATUS.DOWNLOADING } };
            typeof(JobProgressPresenter).GetField("jobRunner", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(presenter.JobProgressPresenter, new ProgrammerJobRunner(new NotificationHelper(), null, null, null, () => download, null));

            // The programmer is not among the selected ones, so the rebuilt metrics list leaves it out.
            presenter.JobProgressPresenter.PollProgrammerHandler(null, null);
            // The client is in no metrics row, because it is not among the selected programmers.
            Assert.Empty(presenter.JobProgressPresenter.ProgrammersWithMetrics);
            presenter.ProgrammerListPresenter.RemoveProgrammer(presenter.ProgrammerListPresenter.ProgrammerList.First(p => p.IpAddress == "127.0.8.50"));
        }

        [Fact]
        public void AFailureWithoutSocketStatusEndsTheProgrammerInError()
        {
            var presenter = NewPresenter();
            var row = new ProgrammerMetricsPresenter(new ProgrammerInfoV1 { IpAddress = "sim90", Name = "sim90" }, NewJob());
            presenter.JobProgressPresenter.ProgrammersWithMetrics.Add(row);
            var fault = new ViperExceptions.ViperException(PresenterErrorCodes.UnknownError, "Socket fault") { ErrorFrom = "sim90" };
            // A NotRunning status whose only error is a fault from sim90 carrying no socket
            // status.
            var failed = new ProgrammerStatusV1 { State = ProgrammerState.NotRunning, Errors = new[] { ViperFault.ToViperFault(fault) } };

            var update = typeof(JobProgressPresenter).GetMethod("MetricsAction", BindingFlags.NonPublic | BindingFlags.Instance);
            // MetricsAction is private, so it is called through reflection with the status and its
            // row.
            update.Invoke(presenter.JobProgressPresenter, new object[] { failed, row });

            Assert.Equal("Error", row.Status);
            // An ordinary error marks the row Error and sends the operator to the Alerts Window.
            Assert.Equal("Job completed with error(s) - see Alerts Window.", presenter.StatusText);

            // A lost programmer leaves the list with its own message.
            fault = new ViperExceptions.ViperException(PresenterErrorCodes.LostConnection, "Error: Lost contact with programmer at: sim90") { ErrorFrom = "sim90" };
            failed.Errors = new[] { ViperFault.ToViperFault(fault) };
            update.Invoke(presenter.JobProgressPresenter, new object[] { failed, row });
            // A LostConnection fault instead sets the status text to its own message and drops the
            // programmer's row.
            Assert.Equal(fault.ErrorMessage, presenter.StatusText);
            Assert.Empty(presenter.JobProgressPresenter.ProgrammersWithMetrics);
        }

        [Fact]
        public void LoadCacheThenRunFromCacheProgramsEveryEnabledSocket()
        {
            var job = NewJob();
            var sims = NewSimulators("sim81", "sim82");
            var runner = JobRunner.CreateSimJobRunner(new NotificationHelper(), null, new ViperLocalData(), new ViperLocalData(), new CancellationTokenSource(), false);

            // Socket 8 is disabled on both simulators for the cache load and for the run.
            runner.LoadCache(job, sims, new[] { 8 });
            // WaitOne(0) checks the event without waiting, so CacheLoaded must already be set when
            // LoadCache returns.
            Assert.True(runner.CacheLoaded.WaitOne(0));
            Assert.All(sims, p => Assert.Equal(job.JobId, SimulatedProgrammer.Get(p.IpAddress).LoadJobDescription()));
            var cache = runner.GetProgrammerStatus(sims[0], true);
            // The cache status counts every byte of the job: 1000 + 2000 = 3000.
            Assert.Equal(Data.Length, cache.TotalBytes);

            runner.RunCache(job, sims, new[] { 8 });
            foreach (var sim in sims)
            {
                var status = WaitDone(runner, sim);
                Assert.Equal(Data.Length, status.TotalBytes);
                Assert.Equal(7, status.DutStatus.Count(d => d.DutState == DutState.Pass));
                // Socket 8 stays idle while the other 7 sockets pass.
                Assert.Equal(DutState.Idle, status.DutStatus[8].DutState);
                Assert.True(status.EndTime > status.StartTime);
                Assert.Equal(Data.Skip(1000).Take(2000), SimulatedProgrammer.Get(sim.IpAddress).ReadDeviceMemory(3, 0, 0x1000, 2000));

                // The operation rows of the metrics.
                var rows = runner.AggregateByOperation(status.DutStatus);
                var metrics = new ProgrammerMetricsPresenter(sim, job);
                // One aggregated row per enabled operation, Program and then Verify.
                Assert.Equal(new[] { "Program", "Verify" }, rows.Select(r => metrics.GetOperationName(r.RegionIndex, r.OperationIndex)));
                // Each row counts 7 sockets times 3000 bytes, which is 21000.
                Assert.All(rows, r => Assert.Equal(7L * Data.Length, r.BytesExecuted));
            }

            Assert.Empty(runner.ProgrammerExceptions);
        }

        [Fact]
        public void StreamAndReadDeviceRunOnTheSimulators()
        {
            var job = NewJob();
            var sims = NewSimulators("sim83");
            var runner = JobRunner.CreateSimJobRunner(new NotificationHelper(), null, new ViperLocalData(), new ViperLocalData(), new CancellationTokenSource(), false);

            // ExecuteJob programs without a cache: all 8 sockets pass, and the simulator is left
            // holding no job description.
            runner.ExecuteJob(job, sims, new int[0]);
            Assert.Equal(8, WaitDone(runner, sims[0]).DutStatus.Count(d => d.DutState == DutState.Pass));
            Assert.Equal(string.Empty, SimulatedProgrammer.Get("sim83").LoadJobDescription());

            // With no device in socket 2, ReadDevice reports that socket as Empty and the other 7
            // as Pass.
            SimulatedProgrammer.Get("sim83").SetDevicePresent(2, false);
            runner.ReadDevice(job, sims, new int[0]);
            var read = WaitDone(runner, sims[0]);
            Assert.Equal(7, read.DutStatus.Count(d => d.DutState == DutState.Pass));
            Assert.Equal(DutState.Empty, read.DutStatus[2].DutState);
        }

        [Fact]
        public void RunFromAnEmptyCacheIsReportedAndRunsNothing()
        {
            var helper = new NotificationHelper();
            var raised = new System.Collections.Generic.List<NotificationEventArgs>();
            helper.NotificationRaised += (s, e) => raised.Add(e);
            var runner = JobRunner.CreateSimJobRunner(helper, null, new ViperLocalData(), new ViperLocalData(), new CancellationTokenSource(), false);
            var sims = NewSimulators("sim84");

            // The simulator never loaded a cache, so the run produces exactly one programmer
            // exception and one notification, both from sim84.
            runner.RunCache(NewJob(), sims, new int[0]);

            Assert.Contains("does not hold job", runner.ProgrammerExceptions.Single().ErrorMessage);
            Assert.Equal("sim84", raised.Single().Source);
            Assert.False(SimulatedProgrammer.Get("sim84").IsBusy);
        }

        [Fact]
        public void GuardsGiveTheirMessageAndRunNothing()
        {
            var presenter = NewPresenter();
            // The guards are checked in order, and each one is made to pass before the next is
            // tried. First comes a run with no job selected.
            presenter.RunJob();
            Assert.Equal("Error: No job selected!", presenter.StatusText);

            var job = NewJob();
            presenter.SelectedJobPresenter.SetNewProgrammingJob(job);
            var sim = Add(presenter, "sim85", false);
            presenter.RunJob();
            Assert.Equal("Please select a programmer!", presenter.StatusText);

            sim.Selected = true;
            // A simulator name mixed with an IP address gives the mixing message.
            Add(presenter, "127.0.8.9", true);
            presenter.DbgStreamDevice();
            Assert.Equal("Please select all programmers or all simulators but not both!", presenter.StatusText);

            // A job that needs runtime 99.0 is refused, and the simulator never starts running.
            job.MinRuntimeVersion = new Version(99, 0);
            presenter.RunJob();
            Assert.StartsWith("This Job (V99.0) is not compatible", presenter.StatusText);
            Assert.Equal(ProgrammerState.NotRunning, SimulatedProgrammer.Get("sim85").RunStatus.State);
        }

        [Fact]
        public void PreRunChecksStopTheRunWithANotificationPerProgrammer()
        {
            // Neither programmer holds a licence; the second also has old firmware.
            var unlicensed = Host("127.0.8.1", p => { });
            var oldFirmware = Host("127.0.8.2", p => p.Versions.FirmwareVersion = "1.0.0.10");
            try
            {
                var presenter = NewPresenter();
                presenter.SelectedJobPresenter.SetNewProgrammingJob(NewJob());
                Add(presenter, "127.0.8.1", true);
                Add(presenter, "127.0.8.2", true);

                var run = new Thread(presenter.RunJob) { IsBackground = true };
                run.Start();
                // The run happens on its own thread and must finish within 60 s.
                Assert.True(run.Join(TimeSpan.FromSeconds(60)));

                Assert.Equal("Check notifications, resolve issues, and then click Run.", presenter.StatusText);
                var alerts = presenter.JobProgressPresenter.GetAllAlerts();
                Assert.All(new[] { "127.0.8.1 ]", "127.0.8.2 ]" }, ip => Assert.Single(alerts.Split('\n'), l => l.Contains("License date") && l.Contains(ip)));
                Assert.Contains("127.0.8.2 ]", alerts.Split('\n').Single(l => l.Contains("Firmware (V1.0.0.10)")));
                // The checks stop the run before any job reaches either programmer.
                Assert.All(new[] { "127.0.8.1", "127.0.8.2" }, ip => Assert.Equal(string.Empty, SimulatedProgrammer.Get(ip).LoadJobDescription()));

                presenter.JobProgressPresenter.ClearAllAlerts();
                Assert.Equal(string.Empty, presenter.JobProgressPresenter.GetAllAlerts());
            }
            finally
            {
                // The hosts are closed on their own threads, for the same reason they were opened
                // there.
                OnOwnThread(unlicensed.Close);
                OnOwnThread(oldFirmware.Close);
            }
        }

        private static ProgrammerStatusV1 WaitDone(IJobRunner runner, ProgrammerInfoV1 programmer)
        {
            var until = DateTime.Now.AddSeconds(20);
            ProgrammerStatusV1 status;
            do
            {
                // Sleeps before the first read, so that a run just started is not read before it
                // has begun.
                Thread.Sleep(100);
                status = runner.GetProgrammerStatus(programmer, false);
            }
            while ((status.EndTime == DateTime.MinValue || status.DutStatus.Any(d => d.DutState == DutState.Busy)) && DateTime.Now < until);

            // After the status has ended, the simulator itself must also be idle.
            Assert.False(SimulatedProgrammer.Get(programmer.IpAddress).IsBusy);
            return status;
        }

        private static ProgrammerInfoV1[] NewSimulators(params string[] names)
        {
            // Each name also serves as the IpAddress, which is the key SimulatedProgrammer.Get
            // uses.
            return names.Select(n => new ProgrammerInfoV1 { IpAddress = n, Name = n }).ToArray();
        }

        private static ServiceHost Host(string ip, Action<SimulatedProgrammer> configure)
        {
            var programmer = new SimulatedProgrammer(ip);
            // The board versions are set before configure runs, so configure can still override
            // any version. Register makes the programmer reachable through Get.
            programmer.Versions.MainBoardVersion = programmer.Versions.InterposerVersion = programmer.Versions.CacheModuleVersion = "1.0.0.0";
            configure(programmer);
            SimulatedProgrammer.Register(programmer);
            var host = new ServiceHost(programmer, new Uri(string.Format("http://{0}:8080/Programmer", ip)));
            var binding = WcfProgrammerClient.CreateBinding();
            binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
            host.AddServiceEndpoint(typeof(IProgrammerService), binding, string.Empty);
            OnOwnThread(host.Open);
            return host;
        }

        /// <summary>
        /// Mono's ServiceHost leaves a completed TransactionScope as the ambient transaction of the thread that opens
        /// and closes it, and SQLite then fails to open on that thread: the test's hosts do that on their own threads.
        /// </summary>
        private static void OnOwnThread(Action action)
        {
            var thread = new Thread(() => action());
            thread.Start();
            // Join blocks until the action has finished, so the host is open, or closed, before
            // the caller goes on.
            thread.Join();
        }

        internal static JobRunnerPresenter NewPresenter()
        {
            var folder = Path.Combine(Path.GetTempPath(), "runjob-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Plugins is created relative to the working directory, which the collection keeps
            // from changing during these tests.
            Directory.CreateDirectory("Plugins");
            // A fresh thread, off xUnit's synchronization context, which would wait for the runner's polling worker.
            JobRunnerPresenter presenter = null;
            var create = new Thread(() => presenter = new JobRunnerPresenter(folder, null, s => { }));
            create.Start();
            create.Join();
            // Selections restored by the presenter are cleared, so only the programmers a test
            // adds with Selected set take part.
            presenter.ProgrammerListPresenter.ClearSelectedProgrammers();
            return presenter;
        }

        internal static SingleProgrammerPresenter Add(JobRunnerPresenter presenter, string ip, bool selected)
        {
            var programmer = new SingleProgrammerPresenter(new ProgrammerInfoV1 { IpAddress = ip, Name = ip }) { Selected = selected };
            presenter.ProgrammerListPresenter.ProgrammerList.Add(programmer);
            // The row is returned, so a test can change Selected after adding it.
            return programmer;
        }

        /// <summary>
        /// A job with one range of two non-blank pieces (1000 bytes at 0, 2000 at 0x1000), programmed then verified.
        /// </summary>
        internal static ProgrammingJob NewJob()
        {
            var folder = Path.Combine(Path.GetTempPath(), "runjob-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "0.bin"), Data.Take(1000).ToArray());
            // 0.bin holds Data bytes 0 to 999, and 1.bin holds the remaining 2000 bytes.
            File.WriteAllBytes(Path.Combine(folder, "1.bin"), Data.Skip(1000).ToArray());

            var region = new MemoryRegion { Name = "Main", ByteLength = 0x10000 };
            region.Operations.Add(new SliceOperation { Name = "Program" });
            // Program is operation index 0 and Verify is index 1, and the range below enables
            // both.
            region.Operations.Add(new SliceOperation { Name = "Verify" });
            var driver = new DeviceDriver { Name = "Device" };
            driver.AlgoVersioning.FpgaId = "1";
            driver.AlgoVersioning.BuildVersion = "1.0.0.0";
            // The service date is today's date, and FPGA id "1" differs from the simulator default
            // that the running tests set.
            driver.AlgoVersioning.AnnualProgrammerService = DateTime.Today.ToString("yyyy-MM-dd");
            driver.MemoryRegions.Add(region);

            var range = new MemoryRange { MemoryRegionIndex = 0, ByteLength = 0x2000, EnabledOperationIndexes = { 0, 1 } };
            range.SubRangeIndexes.Add(new MemorySubRange(Path.Combine(folder, "0.bin"), 0, 0, 1000, 0));
            range.SubRangeIndexes.Add(new MemorySubRange(Path.Combine(folder, "1.bin"), 0, 0x1000, 2000, 1));
            // A new JobId per job lets the tests compare what each simulator loaded.
            // MinRuntimeVersion 0.0 passes the version guard until a test raises it.
            var job = new ProgrammingJob(driver) { Name = "RunJobTest", JobId = Guid.NewGuid().ToString(), MinRuntimeVersion = new Version(0, 0) };
            job.Ranges.Add(range);
            return job;
        }
    }
}

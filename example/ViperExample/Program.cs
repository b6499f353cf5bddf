namespace AlbeRo.Viper.Example
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using AlbeRo.Viper.Programmer.Simulator;
    using AlbeRo.Viper.ProgrammerCommunications.Client;
    using AlbeRo.Viper.ProgrammerCommunications.Udp;
    using AlbeRo.Viper.ProgrammerInterface.Data;
    using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
    using AlbeRo.Viper.WpfPresenter;
    #endregion

    /// <summary>
    /// Does what the WPF views and start-up code of Job Creator and Job Runner would do with the presenters:
    /// make and save a job, list and select it, add and select programmers, run the job (README).
    /// Usage: ViperExample.exe [--algos FOLDER] [--jobs FOLDER] [PROGRAMMER ...]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// How long the example watches a run before it reports what it saw.
        /// </summary>
        private const int RunSeconds = 60;

        /// <summary>
        /// Runs the example; exits with 1 when a step before the run fails (its text is printed), else with 0.
        /// </summary>
        /// <param name="args">The folder options and the programmers (simulators "sim1"... or addresses).</param>
        public static int Main(string[] args)
        {
            string algoArgument = null, jobArgument = null;
            var programmers = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "--algos" || args[i] == "--jobs") && i + 1 < args.Length)
                {
                    if (args[i] == "--algos") { algoArgument = Path.GetFullPath(args[++i]); } else { jobArgument = Path.GetFullPath(args[++i]); }
                }
                else
                {
                    programmers.Add(args[i]);
                }
            }

            // Start-up: the programs open on their default folders under the working folder (created on first start),
            // beside the Plugins folder an installation has.
            string algoDirectory = Path.GetFullPath("Algorithms"), jobDirectory = Path.GetFullPath("Jobs");
            Directory.CreateDirectory(algoDirectory);
            Directory.CreateDirectory(jobDirectory);
            Directory.CreateDirectory("Plugins");
            Action<string> showLog = text => Console.WriteLine("[log window] " + text);

            // Job Creator: its window lists the algorithms, the operator makes a job with an image and saves it.
            Console.WriteLine("== Job Creator on {0} and {1}", algoDirectory, jobDirectory);
            var creator = new JobCreatorPresenter(jobDirectory, algoDirectory, null, showLog);
            Watch(creator, "creator");

            // Settings -> Settings: the operator types other folders and presses OK.
            if (jobArgument != null)
            {
                creator.DirectoryPresenter.NewJobDirectory = jobArgument;
                if (!creator.UpdateJobIndex(string.Empty) || !WaitFor(() => !creator.IsBusy, 30))
                {
                    return Exit(1, creator);
                }
            }

            if (algoArgument != null)
            {
                creator.DirectoryPresenter.NewAlgoDirectory = algoArgument;
                if (!creator.UpdateAlgoIndex() || !WaitFor(() => !creator.IsBusy, 30))
                {
                    return Exit(1, creator);
                }
            }

            creator.LoadAlgoList(string.Empty);
            WaitFor(() => !creator.IsBusy, 30);
            foreach (var algo in creator.AlgoList)
            {
                Console.WriteLine("   algorithm: {0} ({1}, adapter {2})", algo.DeviceMenuName, algo.DriverLocation, algo.AdapterId);
            }

            if (creator.AlgoList.Count == 0 || !creator.CheckAlgoVersion(0))
            {
                return Exit(1, creator);
            }

            creator.CreateNewJob(0);
            var job = creator.NewJobPresenter;
            job.JobName = "Example " + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            if (string.IsNullOrEmpty(job.SelectedAdapterId))
            {
                job.SelectedAdapterId = job.AdapterIdStrings.FirstOrDefault(id => id.Length > 0);
            }

            // The image file the operator picks for the first region.
            string imagePath = Path.GetFullPath("example-image.bin");
            File.WriteAllBytes(imagePath, Enumerable.Range(0, 64 * 1024).Select(i => (byte)i).ToArray());
            var region = job.Regions[0];
            var range = new SingleMemoryRangePresenter(region) { UserDataPath = imagePath };
            foreach (var operation in range.Operations)
            {
                operation.Enabled = true;    // the operator ticks the range's operations
            }

            region.Ranges.Add(range);
            Console.WriteLine("   new job {0}: adapter {1}, image {2} ({3} bytes) in region {4}", job.JobName, job.SelectedAdapterId, imagePath, region.Ranges[0].UserFileLength, region.Name);
            bool saved = creator.SaveJobToDisk();
            foreach (var error in job.ValidationErrors ?? Enumerable.Empty<SingleDriverValidationErrorPresenter>())
            {
                Console.WriteLine("   validation: {0}", error);
            }

            if (!saved)
            {
                return Exit(1, creator);
            }

            // Job Runner: its window lists the jobs of the same folder and the operator selects the new one.
            string runnerJobDirectory = creator.DirectoryPresenter.JobDirectory;
            Console.WriteLine("== Job Runner on {0}", runnerJobDirectory);
            var runner = new JobRunnerPresenter(runnerJobDirectory, null, showLog);
            Watch(runner, "runner");
            runner.LoadJobList(string.Empty);
            WaitFor(() => !runner.IsBusy, 30);
            foreach (var listed in runner.JobList)
            {
                Console.WriteLine("   job: {0} ({1})", listed.JobName, listed.JobLocation);
            }

            if (runner.SelectJobByJobName(job.JobName) == null)
            {
                Console.WriteLine("   job {0} not selected", job.JobName);
                return Exit(1, creator, runner);
            }

            Console.WriteLine("   selected: {0}, {1}, {2}", runner.SelectedJobPresenter.JobName, runner.SelectedJobPresenter.DriverWithVersion, runner.SelectedJobPresenter.FilePath);

            // Settings: the operator adds the programmers to the list (the Add button is off while the address is invalid).
            var list = runner.ProgrammerListPresenter;
            var accepted = new List<string>();
            foreach (var name in programmers)
            {
                list.NewProgrammerIP = list.NewProgrammerName = name;
                if (string.IsNullOrEmpty(list["NewProgrammerIP"]))
                {
                    list.AddProgrammer();
                    accepted.Add(name);
                }
            }

            if (accepted.Count > 0)
            {
                list.SetSelectedProgrammers(string.Join(";", accepted));
            }

            foreach (var row in list.ProgrammerList)
            {
                Console.WriteLine("   programmer: {0} {1} state={2} firmware={3} serial={4}{5}", row.IpAddress, row.DisplayName, row.State, row.FirmwareVersion, row.SerialNumber, row.Selected ? " (selected)" : string.Empty);
            }

            // Run: the view starts the run off its UI thread; the run's metrics come back through WPF's dispatcher.
            var selected = list.GetSelectedProgrammerList().Concat(list.GetSelectedSimulatorList()).ToList();
            string stoppedIn = null;
            var run = new Thread(() =>
            {
                try
                {
                    runner.RunJob();
                }
                catch (Exception fault)
                {
                    stoppedIn = fault.TargetSite == null ? "?" : fault.TargetSite.Name;
                    Console.WriteLine("[run stopped] {0} in {1}: {2}", fault.GetType().Name, stoppedIn, fault.Message);
                }
            }) { IsBackground = true };
            run.Start();
            var rows = runner.JobProgressPresenter.ProgrammersWithMetrics;
            var results = new Dictionary<string, ProgrammerStatusV1>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            do
            {
                Thread.Sleep(1000);
                selected.ForEach(p => results[p.IpAddress] = ReadStatus(p));
                rows = runner.JobProgressPresenter.ProgrammersWithMetrics;
            }
            while (run.IsAlive && watch.Elapsed.TotalSeconds < RunSeconds && !(rows.Count > 0 && results.Values.All(s => s != null && (s.GetJobStatusForDisplay() == "Complete" || s.GetJobStatusForDisplay() == "Error"))));

            Console.WriteLine("== Results after {0:0} s (run {1})", watch.Elapsed.TotalSeconds, run.IsAlive ? "still waiting in StartJob" : "returned");
            foreach (var p in selected)
            {
                var s = results[p.IpAddress];
                Console.WriteLine("   {0}: {1}", p.DisplayName, s == null ? "no status" : string.Format("{0}, {1} bytes, {2:0.0} s", s.GetJobStatusForDisplay(), s.TotalBytes, (s.EndTime > s.StartTime ? s.EndTime - s.StartTime : TimeSpan.Zero).TotalSeconds));
                if (s != null && s.DutStatus != null)
                {
                    Console.WriteLine("      sockets: {0}", string.Join(", ", s.DutStatus.Select(d => d.DutId + " " + d.DutState)));
                }
            }

            string alerts = runner.JobProgressPresenter.GetAllAlerts();
            Console.Write(alerts.Length > 0 ? "== Alerts log" + Environment.NewLine + alerts : string.Empty);
            Console.WriteLine("== Not reached here, they need WPF's dispatcher:");
            Console.WriteLine("   - the metrics rows of the run ({0} row(s), {1} complete): PollProgrammerHandler hands them to Dispatcher.CurrentDispatcher.Invoke", rows.Count, rows.Count(r => r.ProgrammingComplete));
            Console.WriteLine("   - the end of the run: StartJob waits for that poll to set its done event{0}", run.IsAlive ? " (it is still waiting)" : string.Empty);
            if (stoppedIn != null)
            {
                Console.WriteLine("   - the answer of the dialog that {0} asks for through UiActions (null without WPF): the run stopped there", stoppedIn);
            }

            Console.WriteLine("   - dialogs and window actions through UiActions (no UiActions.UiDispatcher): retry/ignore, firmware and FPGA mismatch, continue job, busy state, minimise");
            return Exit(0, creator, runner);
        }

        /// <summary>
        /// Prints a presenter's status line and notifications as the window's status bar and panel show them.
        /// </summary>
        private static void Watch(JobRunnerPresenter presenter, string name)
        {
            presenter.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "StatusText" && !string.IsNullOrEmpty(presenter.StatusText))
                {
                    Console.WriteLine("[{0} status] {1}", name, presenter.StatusText);
                }
            };
            presenter.NotificationPresenter.Notifications.CollectionChanged += (sender, e) =>
            {
                foreach (var item in e.NewItems ?? new object[0])
                {
                    Console.WriteLine("[{0} notification] {1}", name, item);
                }
            };
        }

        /// <summary>
        /// Reads a programmer's status the way the job runner's poll does (null when it cannot be read).
        /// </summary>
        private static ProgrammerStatusV1 ReadStatus(ProgrammerInfoV1 programmer)
        {
            IProgrammerClient client = programmer.IsSimulator ? (IProgrammerClient)new SimProgrammerClient(new UdpDataClient(), false) : new WcfProgrammerClient();
            try
            {
                var service = client.Connect(new EndpointAddress(string.Format("http://{0}:8080/Programmer", programmer.IpAddress)));
                try
                {
                    return service.GetProgrammerStatus(false, true);
                }
                finally
                {
                    WcfHelper.Close(service);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Waits until the condition holds or the seconds have passed.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }

            return condition();
        }

        /// <summary>
        /// Stops the presenters' background work, as closing the windows does, and ends the process.
        /// </summary>
        private static int Exit(int code, params JobRunnerPresenter[] presenters)
        {
            foreach (var presenter in presenters)
            {
                presenter.CancelBackgroundWorkers();
            }

            Console.WriteLine("== Exit {0}", code);
            Environment.Exit(code);
            return code;
        }
    }
}

/*
 * Runs one programming job across a set of networked programmers and keeps a per-programmer
 * metrics view current while it runs. StartJob checks each programmer, builds the
 * ProgrammersWithMetrics rows, picks a job-runner task by run type, then starts a timer and blocks
 * until jobDoneEvent is set. Each timer tick either reads download progress from the job runner
 * or, taking turns through the static PollingStateManager queue, queries one programmer in
 * round-robin order; results reach UpdateMetrics through MetricsAction, mostly via the metrics
 * dispatcher. UpdateMetrics moves rows from cache querying to DUT querying and marks them
 * complete. With several rows it also sets the runner's CacheLoaded event once all have
 * downloaded, and RunFromCache and LaunchAH wait on that event before running from cache or
 * starting the external handler program. Errors become ViperException notifications that are also
 * kept for the alerts log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using System.Windows.Threading;
using System.Reflection;
using System.ComponentModel.Composition;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Diagnostics;
using PluginsInterface;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.WpfPresenter.UIActions;
using ViperExceptions;
using Utils;
using Utils.Parsers;
using AlbeRo.Viper.DriverManagement;
using System.Xml.Linq;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace AlbeRo.Viper.WpfPresenter.JobProgress
{
    /// <summary>
    /// Holds the state of one job run at a time: the rows, the active programmer list, the run type
    /// and the events that tie the job task, the poller and StartJob together.
    /// </summary>
    [CLSCompliant(false)]
    public class JobProgressPresenter : PresenterBase
    {
        /// <summary>
        /// Result of waiting for a poll turn. Exit tells the timer callback to return without
        /// polling, because StopPolling has run.
        /// </summary>
        internal enum PollState
        {
            Continue,
            Exit
        }

        /// <summary>
        /// Wraps a System.Timers.Timer whose Elapsed handler is the presenter's
        /// PollProgrammerHandler. With AutoReset on, the handler fires on thread-pool threads every
        /// interval until stopped, so ticks can overlap; PollingStateManager then makes them poll
        /// one at a time.
        /// </summary>
        private class ProgrammerPoller
        {
            /// <summary>
            /// Intervals are in milliseconds. 2000 is the start value and the value StartPolling
            /// returns to; StartJob passes 1000 to UpdateInterval for jobs whose range total is
            /// under 1,000,000,000 bytes.
            /// </summary>
            public const int InitialPollingInterval = 2000;
            public const int SmallFilePollingInterval = 1000;

            /// <summary>
            /// Mirror of the timer's interval, kept so UpdateInterval and StartPolling only touch
            /// the timer when the value really changes.
            /// </summary>
            private int currentPollingInterval;
            private System.Timers.Timer pollTimer;

            public ProgrammerPoller(ElapsedEventHandler pollingHandler)
            {
                // The timer is created disabled, so nothing fires until StartPolling; the handler
                // cannot run before StartJob has filled the rows and job fields.
                pollTimer = new System.Timers.Timer(InitialPollingInterval);
                currentPollingInterval = InitialPollingInterval;
                pollTimer.Enabled = false;
                pollTimer.Elapsed += pollingHandler;
                pollTimer.AutoReset = true;
            }

            /// <summary>
            /// Restores the 2000 ms interval if an earlier UpdateInterval changed it. It then marks
            /// the shared state as Continue before enabling the timer, so a tick that arrives at
            /// once is not told to exit by a state left over from a previous job.
            /// </summary>
            public void StartPolling()
            {
                if (currentPollingInterval != InitialPollingInterval)
                {
                    currentPollingInterval = InitialPollingInterval;
                    pollTimer.Interval = currentPollingInterval;
                }

                PollingStateManager.State = PollState.Continue;
                pollTimer.Start();
            }

            /// <summary>
            /// Stops further ticks and sets the shared state to Exit. Ticks already blocked in
            /// PollingStateManager.Wait see this within their 5-second wait slice and return
            /// without polling. The state is static, so this also affects any other poller alive in
            /// the process.
            /// </summary>
            public void StopPolling()
            {
                pollTimer.Stop();
                PollingStateManager.State = PollState.Exit;
                Logger.Debug("StopPolling completed; setting PollState to Exit.");
            }

            /// <summary>
            /// Changes the timer interval only when the value differs. StartJob calls it before
            /// StartPolling.
            /// </summary>
            public void UpdateInterval(int newPollingInterval)
            {
                if (currentPollingInterval != newPollingInterval)
                {
                    currentPollingInterval = newPollingInterval;
                    pollTimer.Interval = currentPollingInterval;
                }
            }
        }

        /// <summary>
        /// Static turn-taking queue that lets one non-download timer tick poll at a time. A tick
        /// registers a new Guid with Add, blocks in Wait until its event is set, and in a finally
        /// block calls SignalNext, which hands the turn to the oldest waiting tick. ProcessQueue
        /// holds ticks not yet given a turn; ProcessingItems holds every registered tick until its
        /// SignalNext, so the queue is always a subset of it. Example: ticks A then B arrive; A's
        /// Add sees one item and signals itself, B waits, and A's SignalNext dequeues and sets B.
        /// </summary>
        internal static class PollingStateManager
        {
            static public Queue<Tuple<Guid, AutoResetEvent>> ProcessQueue;
            static public ConcurrentDictionary<Guid, AutoResetEvent> ProcessingItems;
            /// <summary>
            /// Shared by every poller in the process. Wait returns it so a caller can tell a normal
            /// turn from a shutdown.
            /// </summary>
            static public PollState State { get; set; }

            static PollingStateManager()
            {
                ProcessQueue = new Queue<Tuple<Guid, AutoResetEvent>>();
                ProcessingItems = new ConcurrentDictionary<Guid, AutoResetEvent>();
                State = PollState.Continue;
            }
            /// <summary>
            /// The lock on ProcessQueue also covers the dictionary update, so enqueue, registration
            /// and the count check happen as one step against SignalNext's removal and dequeue.
            /// </summary>
            static public void Add(Guid pollGuid)
            {
                var thisItem = new Tuple<Guid, AutoResetEvent>(pollGuid, new AutoResetEvent(false));
                lock (ProcessQueue)
                {
                    ProcessQueue.Enqueue(thisItem);
                    ProcessingItems.TryAdd(thisItem.Item1, thisItem.Item2);
                    // A count of one means no other tick is registered, so the queue holds only
                    // this new item. Dequeuing and setting it gives this tick its turn at once,
                    // instead of waiting for a SignalNext that would never come.
                    if (ProcessingItems.Count == 1)
                        ProcessQueue.Dequeue().Item2.Set();
                }

            }
            /// <summary>
            /// Ends a tick's turn. Only a Guid that is still registered triggers a hand-off, so a
            /// second call for the same tick, or a call for an unknown Guid, releases no extra
            /// waiter. With nothing queued the turn lapses, and the next Add finds a count of one
            /// and signals itself.
            /// </summary>
            static public void SignalNext(Guid pollGuid)
            {
                AutoResetEvent nxtEvent;
                lock (ProcessQueue)
                {
                    if (ProcessingItems.TryRemove(pollGuid, out nxtEvent))
                    {
                        var nextItem = ProcessQueue.Count > 0 ? ProcessQueue.Dequeue() : null;
                        if (null != nextItem) nextItem.Item2.Set();
                    }
                }
            }
            /// <summary>
            /// Blocks until this tick's event is set or the shared state becomes Exit, checking the
            /// state every 5 seconds.
            /// </summary>
            static public PollState Wait(Guid pollGuid)
            {
                // An unregistered Guid, for example one already removed by StartJob's final
                // release loop, returns the current state without waiting.
                if (!ProcessingItems.ContainsKey(pollGuid))
                    return State;

                // If SignalNext removes the entry between the check above and the indexer in the
                // loop, the indexer throws; the exception is only logged and the state is returned
                // as after a normal wake.
                try
                {
                    while (!ProcessingItems[pollGuid].WaitOne(5000))
                    {
                        if (State == PollState.Exit)
                            break;
                    }
                }
                catch(Exception ex)
                {
                    Logger.Debug(ex.Message);
                }

                return State;
            }
        }

        protected static readonly AlbeRo.Logger.DAIOLogger Logger = AlbeRo.Logger.DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Numeric code of ErrorCodes.ProgrammingJobComplete, filled by the public constructor.
        /// UpdateMetrics compares status error codes with it to detect that a programmer has
        /// finished. It is static, so every instance shares it.
        /// </summary>
        private static int ProgrammingComplete;

        /// <summary>
        /// Set by StartJob. The range totals, adapter id, FPGA id and version limits used
        /// throughout this class all come from it.
        /// </summary>
        public IProgrammingJob RunningJob { get; private set; }

        /// <summary>
        /// Owning presenter. It supplies the view dispatcher, status text, programmer list,
        /// notifications and background-worker control.
        /// </summary>
        private JobRunnerPresenter appPresenter;

        /// <summary>
        /// Where the metrics rows are changed: the view's dispatcher, or without a view the current thread's.
        /// </summary>
        private Dispatcher MetricsDispatcher
        {
            // On a timer thread, Dispatcher.CurrentDispatcher gives that thread's own dispatcher,
            // and Invoke called from the owning thread runs the action inline.
            get { return this.appPresenter.UiDispatcher ?? Dispatcher.CurrentDispatcher; }
        }

        /// <summary>
        /// Manual-reset event that StartJob blocks on after starting the job task. It is set when
        /// no rows remain or nothing is running, on the exit paths of RunFromCache and LaunchAH,
        /// and when the task faults with one row left. Each place that sets it also calls
        /// StopPolling. StartJob resets it at the start of every run.
        /// </summary>
        private ManualResetEvent jobDoneEvent;
        /// <summary>
        /// StartJob replaces it with the caller's source before the job task is created.
        /// UpdateMetrics treats a cancellation request as completion of the row it is updating.
        /// </summary>
        private CancellationTokenSource cancelToken;
        private ProgrammerPoller poller;
        /// <summary>
        /// Round-robin position in ProgrammersWithMetrics. The poll handler increments it before
        /// use, so after StartJob sets 0 the first poll goes to row 1 when there are several rows:
        /// with three rows the order is 1, 2, 0, 1 and so on.
        /// </summary>
        private int lastProgrammerPolledIndex;
        public string AHExecutableLocation { get; set; }
        /// <summary>
        /// Created in LaunchAH once the programmer list is settled; CheckForContinueJob and
        /// PrepareForNewAHRunInstance read its folder and ini paths.
        /// </summary>
        private IAHLauncher _AHLauncher;
        public AHSettings CurrentAHSettings { get; set; }
        private IJobRunner jobRunner;
        /// <summary>
        /// Run type as passed to StartJob. StartJob may switch its local copy to Read, but this
        /// field keeps the caller's value, and IsRunning, the range totals and UpdateMetrics all
        /// read this field.
        /// </summary>
        private RunType runType;
        /// <summary>
        /// Taken when StartJob begins; LaunchAH uses it as the start time of the report it writes
        /// after the handler exits.
        /// </summary>
        private DateTime jobStartTime;
        /// <summary>
        /// Sub-range data total from SumRangeDataTotals. Every percent-complete value is bytes
        /// divided by this, and download bytes are clamped to it so the completion test in
        /// UpdateMetrics can reach equality.
        /// </summary>
        private long _actualProgrammingSize;
        /// <summary>
        /// Programmers the job is sent to. StartJob narrows it through version control and the FPGA
        /// check; RunFromCache, LaunchAH, CheckForAdapterMismatch and CheckForFirmwareMismatch
        /// replace it with new lists.
        /// </summary>
        private List<ProgrammerInfoV1> _activeProgrammers;
        /// <summary>
        /// DUT ids passed on to the job runner. The adapter checks skip these sockets except in
        /// PsvMode, and LaunchAH subtracts their count from 8 for the launcher.
        /// </summary>
        private int[] _disabledDuts;
        /// <summary>
        /// Set during a Start run when any programmer's stored job id is empty, differs from
        /// RunningJob.JobId, or cannot be read. It makes the run reload the cache first, makes
        /// RunFromCache and LaunchAH wait for CacheLoaded when there are several rows, and makes
        /// UpdateMetrics show the cache columns as full once DUT metrics arrive.
        /// </summary>
        private bool _clientCacheMismatch;

        public AHPresenter CurrentAHPresenter
        {
            get
            {
                return this.appPresenter.CurrentAHPresenter;
            }
        }

        /// <summary>
        /// Every error shown through ShowErrorNotification, plus unknown task errors from
        /// HandleExceptions. GetAllAlerts formats it and SaveJobMetrics searches it for per-socket
        /// error codes; only ClearAllAlerts empties it.
        /// </summary>
        private List<ViperException> allViperExceptions = new List<ViperException>();

        /// <summary>
        /// ImportMany target for pre-run plugins. RunFromCache calls Run on each plugin before
        /// RunCache, and LaunchAH calls RunBeforeAH on each before the handler starts. The first
        /// plugin that returns false aborts with the message it wrote through the ref argument.
        /// </summary>
        [ImportMany(typeof(IPreRunPlugin))]
        List<IPreRunPlugin> _preRunPlugins;

        /// <summary>
        /// Leaves every field unset. Only the public constructor prepares the rows, the done event
        /// and the completion code.
        /// </summary>
        protected JobProgressPresenter()
        {
        }

        /// <summary>
        /// Prepares an empty row collection and an unsignalled done event, and caches the
        /// completion error code. Plugins are loaded into this instance last.
        /// </summary>
        public JobProgressPresenter(JobRunnerPresenter appPresenter, CancellationTokenSource cancelToken)
            : this()
        {
            this.appPresenter = appPresenter;
            ProgrammersWithMetrics = new ObservableCollection<ProgrammerMetricsPresenter>();
            this.cancelToken = cancelToken;
            jobDoneEvent = new ManualResetEvent(false);
            ProgrammingComplete = ViperException.GetErrorCodeValue(ErrorCodes.ProgrammingJobComplete);

            Plugins.LoadPlugins(this);
        }

        private ObservableCollection<ProgrammerMetricsPresenter> programmersWithMetrics;
        /// <summary>
        /// Rows bound by the view, one per programmer being tracked. Code in this class always
        /// replaces the whole collection rather than editing it, and the setter raises
        /// PropertyChanged so the binding follows the new instance.
        /// </summary>
        public ObservableCollection<ProgrammerMetricsPresenter> ProgrammersWithMetrics
        {
            get
            {
                return this.programmersWithMetrics;
            }
            private set
            {
                this.programmersWithMetrics = value;
                OnPropertyChanged("ProgrammersWithMetrics");
            }
        }

        /// <summary>
        /// With no rows it is false. Otherwise a Cache run counts DownloadComplete rows and any
        /// other run counts ProgrammingComplete rows; it stays true until every row is counted.
        /// Example: in a Run with three rows of which two are complete, 2 != 3, so the job is still
        /// running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (ProgrammersWithMetrics.Count == 0)
                    return false;

                if (runType == RunType.Cache)
                {
                    return ProgrammersWithMetrics.Count(p => p.DownloadComplete) != ProgrammersWithMetrics.Count();
                }
                else
                {
                    return ProgrammersWithMetrics.Count(p => p.ProgrammingComplete) != ProgrammersWithMetrics.Count();
                }
            }
        }

        /// <summary>
        /// Runs one job end to end on the calling thread: validates the programmers, builds the
        /// rows, starts the job-runner task and the poller, then blocks on jobDoneEvent. Poll
        /// results are sent to the view's dispatcher with Dispatcher.Invoke, which waits for that
        /// dispatcher, so calling this method on the dispatcher's own thread would block the
        /// updates it waits for.
        /// </summary>
        public void StartJob(IJobRunner runner, IProgrammingJob runningJob, ProgrammerInfoV1[] programmers, RunType type, int[] disabledDuts, CancellationTokenSource cancellationToken)
        {
            jobStartTime = DateTime.Now;
            poller = new ProgrammerPoller(PollProgrammerHandler);
            this.jobDoneEvent.Reset();
            this.runType = type;
            jobRunner = runner;
            RunningJob = runningJob;
            lastProgrammerPolledIndex = 0;
            _disabledDuts = disabledDuts;
            // runType must be assigned before this call, because SumRangeDataTotals reads it.
            _actualProgrammingSize = this.SumRangeDataTotals(this.RunningJob.Ranges.ToArray());
            // Background workers stay cancelled for the whole run. Outside PsvMode the finally
            // block restarts them on every return from the try, including the early ones.
            appPresenter.CancelBackgroundWorkers();

            try
            {
                List<ProgrammerMetricsPresenter> programmersToCommunicateWith = new List<ProgrammerMetricsPresenter>();
                // Holds the start-up errors. UpdateMetrics, called with no row, shows each of its
                // Errors as a notification.
                var programmerStatus = new ProgrammerStatusV1() { IsCache = false, State = ProgrammerState.NotRunning };

                // A list copy of the caller's array, so the filters below can replace it without
                // touching the array the caller passed.
                _activeProgrammers = new List<ProgrammerInfoV1>(programmers);
                List<ViperFault> programmerExceptions = new List<ViperFault>();

                // For version-control jobs, VersionControlPresenter validates the job and chooses
                // the programmers; a failed validation stops the start.
                if (RunningJob.ArchiveMode != (int)ArchiveMode.None)
                {
                    if (VersionControlPresenter.ValidateVersionControlJob(appPresenter, _activeProgrammers))
                        _activeProgrammers = VersionControlPresenter.ActiveProgrammers;
                    else
                    {
                        appPresenter.StatusText = "Job run cancelled; check logs.";
                        Logger.Warn(appPresenter.StatusText);
                        return;
                    }
                }
                
                foreach(var programmer in _activeProgrammers)
                {
                    try
                    {
                        // Each programmer is contacted at its own address on port 8080, path
                        // /Programmer. Simulator entries get a SimProgrammerClient built on a
                        // UdpDataClient; all others get a WCF client.
                        var programmerUrl = string.Format("http://{0}:8080/Programmer", programmer.IpAddress);
                        var address = new EndpointAddress(programmerUrl);
                        IProgrammerClient programmerClient;

                        if (programmer.IsSimulator)
                            programmerClient = new SimProgrammerClient(new UdpDataClient(), false);
                        else
                            programmerClient = new WcfProgrammerClient();
                        // This connection serves only the start-up checks: the status for the
                        // row's first display, a metrics reset on the programmer, and the version
                        // checks. It is closed before the job task starts.
                        var tempProgrammer = programmerClient.Connect(address);
                        var status = tempProgrammer.GetProgrammerStatus(false, true);
                        tempProgrammer.ResetProgrammerMetrics();

                        // Simulators skip CheckVersioning. Every error it returns is collected,
                        // and any error at all stops the start below.
                        if (!programmer.IsSimulator)
                        {
                            programmerExceptions.AddRange(CheckVersioning(tempProgrammer, programmer.DisplayName));
                        }

                        tempProgrammer.Close();

                        // TotalBytes comes from SumRangeTotals (whole ranges), while percentages
                        // divide by _actualProgrammingSize (sub-range data), so the two figures
                        // can differ.
                        var presenter = new ProgrammerMetricsPresenter(programmer, runningJob)
                        {
                            Status = status.GetProgrammerStateForDisplay(),
                            TotalBytes = this.SumRangeTotals(this.RunningJob.Ranges.ToArray()),
                            NullStatusReturnsCount = 0,
                            ShowOverallSpeed = this.appPresenter.ShowOverallSpeed
                        };

                        programmersToCommunicateWith.Add(presenter);

                        _activeProgrammers.AddOnce(programmer);

                        // A failed clock sync only affects log alignment, so it is logged and the
                        // programmer stays in the run.
                        try
                        {
                            Utils.ViperExecutor.SynchronizeClock(DateTime.Now, programmer.IpAddress);
                        }
                        catch (Exception ex)
                        {
                            Logger.Info("Unable to synchronize programmer clock with host; logging may be misaligned.");
                            Logger.DebugException("Synchronize failed.", ex);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure anywhere above, whether connecting, status, reset or version
                        // checks, becomes one JobCannotStart error under the programmer's display
                        // name, and that programmer gets no row.
                        string errorMessage = string.Format("Error: Unable to contact programmer at: {0}", programmer.IpAddress);
                        var excep = new ViperException(PresenterErrorCodes.JobCannotStart)
                        {
                            ErrorName = "Connection Error",
                            ErrorFrom = programmer.DisplayName,
                            ErrorMessage = errorMessage
                        };

                        Logger.Warn("{0}\r\n{1}", errorMessage, e.Message);

                        programmerExceptions.Add(ViperFault.ToViperFault(excep));
                    }
                }

                programmerStatus.Errors = programmerExceptions.ToArray();

                // A single error from any programmer stops the whole start, even if the others
                // were fine; UpdateMetrics with no row shows each error as a notification.
                if (programmerStatus.Errors.Count() > 0)
                {
                    this.UpdateMetrics(programmerStatus);
                    appPresenter.StatusText = "Check notifications, resolve issues, and then click Run.";
                    Logger.Warn(appPresenter.StatusText);
                    appPresenter.RestartBackgroundWorkers();
                    return;
                }

                if (programmersToCommunicateWith.Count == 0)
                {
                    appPresenter.StatusText = "No programmers are ready to run job; check logs.";
                    Logger.Warn(appPresenter.StatusText);
                    appPresenter.RestartBackgroundWorkers();
                    return;
                }

                // CheckForFpgaMismatch may run FPGA updates and ask the user. An empty result
                // means the user cancelled or no programmer was ready.
                var fpgaProgrammers = this.CheckForFpgaMismatch();
                if (fpgaProgrammers.Count() == 0)
                {
                    appPresenter.StatusText = "No programmers were able to continue job execution; please check logs.";
                    Logger.Debug(appPresenter.StatusText);
                    return;
                }

                _activeProgrammers = new List<ProgrammerInfoV1>(fpgaProgrammers);
                // Keeps rows only for programmers that passed the FPGA check, matched by IP
                // address.
                var programmerMetricsToKeep = programmersToCommunicateWith.Where(m => _activeProgrammers.FirstOrDefault(p => m.Programmer.IpAddress.Equals(p.IpAddress)) != null).ToList();
                programmersToCommunicateWith = new List<ProgrammerMetricsPresenter>(programmerMetricsToKeep);

                // Only raises notifications. Programmers with adapter problems stay in the run
                // here; RunFromCache and LaunchAH check adapters again with a dialog.
                this.NotifyOnAdapterMismatch();

                ProgrammersWithMetrics = new ObservableCollection<ProgrammerMetricsPresenter>(programmersToCommunicateWith);
                cancelToken = cancellationToken;

                Task task = null;

                // If the first enabled operation of the first range, on memory region 0, produces
                // data, the job is a read. The rows then query DUT status only, and the switch
                // below takes the Read case whatever type was requested. Only the local type
                // changes.
                var firstRange = runningJob.Ranges.Count > 0 ? runningJob.Ranges[0] : null;
                if (firstRange != null)
                {
                    var op = runningJob.Driver.MemoryRegions[0].Operations[firstRange.EnabledOperationIndexes[0]];
                    if (op is IProduceData)
                    {
                        ProgrammersWithMetrics.All(p => p.QueryCacheStatus = false);
                        ProgrammersWithMetrics.All(p => p.QueryDutStatus = true);
                        type = RunType.Read;
                    }
                }


                // Poll more often for jobs under 1 GB
                if (this.SumRangeTotals(this.RunningJob.Ranges.ToArray()) < 1000000000L)
                    poller.UpdateInterval(ProgrammerPoller.SmallFilePollingInterval);

                // Make sure selected programmers are set correctly
                appPresenter.ProgrammerListPresenter.SetSelectedProgrammers(string.Join(";", _activeProgrammers.Select(i => i.IpAddress)), true, false);

                // Each case decides which metric the rows query first (cache status while
                // downloading, DUT status while programming) and builds an unstarted task bound to
                // the cancellation token.
                switch (type)
                {
                    case RunType.Run:
                        ProgrammersWithMetrics.All(p => p.QueryCacheStatus = false);
                        ProgrammersWithMetrics.All(p => p.QueryDutStatus = true);
                        task = new Task(() =>
                            {
                                jobRunner.ExecuteJob(RunningJob, _activeProgrammers.ToArray(), _disabledDuts);
                            },
                            cancelToken.Token);
                        break;

                    case RunType.Cache:
                        ProgrammersWithMetrics.All(p => p.QueryCacheStatus = true);
                        ProgrammersWithMetrics.All(p => p.QueryDutStatus = false);
                        task = new Task(() =>
                            {
                                jobRunner.LoadCache(RunningJob, _activeProgrammers.ToArray(), _disabledDuts);
                            },
                            cancelToken.Token);
                        break;

                    // A Start run reuses an existing cache when every programmer already holds
                    // this job; otherwise it downloads first and then goes on.
                    case RunType.Start:

                        IProgrammerClient chosenClient;

                        // One client type is used for all programmers, chosen from the first
                        // programmer's simulator flag.
                        if (_activeProgrammers.ToArray().Length > 0
                            && _activeProgrammers.ToArray()[0].IsSimulator)
                            chosenClient = new SimProgrammerClient(new UdpDataClient(), false);
                        else
                            chosenClient = new WcfProgrammerClient();

                        _clientCacheMismatch = false;
                        // Example: with two programmers where the second reports a different job
                        // id or cannot be reached, _clientCacheMismatch ends up true and the cache
                        // is reloaded on both.
                        foreach (var x in _activeProgrammers.ToArray())
                        {
                            try
                            {
                                var address = new EndpointAddress(
                                                    string.Format("http://{0}:8080/Programmer", x.IpAddress));
                                var p = chosenClient.Connect(address);
                                var clientCacheJobId = p.LoadJobDescription();
                                p.Close();

                                if (clientCacheJobId == string.Empty || clientCacheJobId != RunningJob.JobId)
                                    _clientCacheMismatch = true;
                            }
                            catch (Exception)
                            {
                                _clientCacheMismatch = true;
                            }
                        }

                        // In PsvMode the run goes on to the external handler through LaunchAH;
                        // otherwise RunFromCache runs the job from the programmers' cache.
                        if (PresenterMode == PresenterModes.PsvMode)
                        {
                            if (_clientCacheMismatch)
                            {
                                ProgrammersWithMetrics.All(p => p.QueryCacheStatus = true);
                                ProgrammersWithMetrics.All(p => p.QueryDutStatus = false);

                                // Checked before the download, so a firmware mismatch stops the
                                // run before any data is sent.
                                if (this.CheckForFirmwareMismatch())
                                {
                                    appPresenter.StatusText = "Check notifications, resolve issues, and then click Run.";
                                    return;
                                }

                                task = new Task(() =>
                                {
                                    jobRunner.LoadCache(RunningJob, _activeProgrammers.ToArray(), _disabledDuts);
                                },
                                cancelToken.Token);

                                // This continuation runs whether the load task completes or
                                // faults; a fault also reaches HandleExceptions through the
                                // continuation added further down.
                                task.ContinueWith(LaunchAH);
                            }
                            else
                            {
                                // With the cache already loaded, LaunchAH runs right here on this
                                // thread and task stays null, so no poller is started and StartJob
                                // does not wait on jobDoneEvent.
                                LaunchAH(null);                                
                            }
                        }
                        else
                        {
                            if (_clientCacheMismatch)
                            {
                                ProgrammersWithMetrics.All(p => p.QueryCacheStatus = true);
                                ProgrammersWithMetrics.All(p => p.QueryDutStatus = false);

                                if (this.CheckForFirmwareMismatch())
                                {
                                    appPresenter.StatusText = "Check notifications, resolve issues, and then click Run.";
                                    return;
                                }

                                task = new Task(() =>
                                {
                                    jobRunner.LoadCache(RunningJob, _activeProgrammers.ToArray(), _disabledDuts);
                                },
                                cancelToken.Token);

                                // Same pattern as the PsvMode branch, but the continuation runs
                                // the job from cache on the programmers.
                                task.ContinueWith(this.RunFromCache);
                            }
                            else
                            {
                                ProgrammersWithMetrics.All(p => p.QueryCacheStatus = false);
                                ProgrammersWithMetrics.All(p => p.QueryDutStatus = true);


                                // Even without a download, RunFromCache runs inside a task, so
                                // StartJob can poll and wait as it does for the other run types.
                                task = new Task(() =>
                                {
                                    RunFromCache(null);
                                },
                                cancelToken.Token);
                            }
                        }

                        break;

                    case RunType.Read:
                        task = new Task(() =>
                        {
                            jobRunner.ReadDevice(RunningJob, _activeProgrammers.ToArray(), _disabledDuts);
                        },
                        cancelToken.Token);
                        break;
                }

                // A null task means an earlier branch has already finished or returned. Otherwise
                // the fault handler is attached, the task started, and polling started after it so
                // rows are queried while it runs; the wait below then holds this thread until
                // jobDoneEvent is set.
                if (task != null)
                {
                    Logger.Info("Starting Job...");

                    appPresenter.StatusText = "Running Job...";
                    task.ContinueWith(this.HandleExceptions, TaskContinuationOptions.OnlyOnFaulted);
                    task.Start();
                    poller.StartPolling();

                    // Once the job is done, every tick still registered with PollingStateManager
                    // is handed on, so no tick stays blocked in Wait. Every path that sets
                    // jobDoneEvent also calls StopPolling, which sets the state to Exit, so
                    // released ticks return without polling.
                    jobDoneEvent.WaitOne();
                    var pqueue = PollingStateManager.ProcessingItems.Select(p => p.Key).ToList();
                    foreach (var id in pqueue)
                        PollingStateManager.SignalNext(id);
                }
            }
            finally
            {
                // PsvMode skips the restart here; LaunchAH restarts background workers in its own
                // finally block.
                if(PresenterMode != PresenterModes.PsvMode)
                    appPresenter.RestartBackgroundWorkers();
            }
        }

        /// <summary>
        /// Runs the job from the programmers' cache. It is called as a continuation after
        /// LoadCache, or directly inside a task with null; the parameter is not read. The steps run
        /// in a fixed order: runner errors are shown, pre-run plugins may veto, the CacheLoaded
        /// wait holds until all rows have downloaded, then the programmer list is rebuilt and
        /// checked before RunCache.
        /// </summary>
        private void RunFromCache(Task task)
        {
            string message = null;

            // List any uncaught errors from the jobrunner
            foreach (var exception in this.jobRunner.ProgrammerExceptions)
                this.ShowErrorNotification(exception);

            // The first plugin that returns false aborts the run: its message becomes the status
            // text and a notification, and jobDoneEvent plus StopPolling release StartJob.
            foreach (var prerun in this._preRunPlugins)
            {
                if(!prerun.Run(ref message))
                {
                    this.appPresenter.StatusText = message;
                    ViperException error = new ViperException(PresenterErrorCodes.PluginPreRunFailed)
                    {
                        ErrorFrom = System.Environment.MachineName,
                        ErrorMessage = message,
                        ErrorName = "Plugin Pre-Run Error"
                    };
                    this.ShowErrorNotification(error);
                    Logger.Error("Error: {0}", message);
                    this.jobDoneEvent.Set();
                    this.poller.StopPolling();
                    return;
                }
            }

            // UpdateMetrics sets CacheLoaded once there are several rows and all have
            // DownloadComplete, so the wait is skipped for a single row; the same condition guards
            // the wait in LaunchAH.
            if (this._clientCacheMismatch && this.ProgrammersWithMetrics.Count > 1)
            {
                Logger.Debug("Waiting on CacheLoaded to be signalled by last programmer.");
                this.jobRunner.CacheLoaded.WaitOne();
            }

            // Keeps each active programmer that still has a row, matched by IP, so programmers
            // whose rows were removed after lost contact drop out here. SingleOrDefault allows at
            // most one active programmer per IP.
            var thoseWhoAccepted = new List<ProgrammerInfoV1>(ProgrammersWithMetrics.Select(programmerMetric => _activeProgrammers.SingleOrDefault(p => p.IpAddress.Equals(programmerMetric.Programmer.IpAddress))).Where(programmer => programmer != null));

            // Ensure active programmers is up-to-date
            _activeProgrammers = new List<ProgrammerInfoV1>(thoseWhoAccepted);

            // Short-circuit order matters. CheckForAdapterMismatch runs first and may remove
            // programmers or show a dialog; the firmware check runs only if adapters passed, and
            // the empty-list test sees whatever those checks left.
            if (!CheckForAdapterMismatch() || CheckForFirmwareMismatch() || _activeProgrammers.Count == 0)
            {
                jobDoneEvent.Set();
                poller.StopPolling();
                appPresenter.StatusText = "Check notifications, resolve issues, and then click Run.";
                Logger.Debug(appPresenter.StatusText);
                return;
            }

            // Rows switch from cache to DUT querying just before RunCache, so from here on the
            // poller reports programming progress.
            this.ProgrammersWithMetrics.All(p => p.QueryCacheStatus = false);
            this.ProgrammersWithMetrics.All(p => p.QueryDutStatus = true);
            jobRunner.RunCache(this.RunningJob, _activeProgrammers.ToArray(), this._disabledDuts);
        }

        /// <summary>
        /// Starts the external handler program named by the launcher. It checks the handler is not
        /// already running, runs the pre-run plugins against CurrentAHSettings, releases StartJob
        /// and stops polling, then validates the package, adapters, firmware and executable. After
        /// asking whether to continue an earlier lot, it starts the handler, blocks until it
        /// returns, and writes a report into the session log. It is called as a continuation after
        /// a cache load or directly with null; the parameter is not read.
        /// </summary>
        private void LaunchAH(Task task)
        {
            // This launcher is built only to learn the executable name, with 8 and a single null
            // address; the launcher that starts the handler is built later with the real values.
            var launcher = new AH700Launcher(CurrentAHSettings, RunningJob, 8, AHExecutableLocation, new string[1]);

            // Any process whose name contains the executable name stops the launch before the
            // plugins run or any state changes.
            if (CheckForRunningProcess(Path.GetFileNameWithoutExtension(launcher.ExecutableName)))
                return;

            // List any uncaught errors from the jobrunner
            foreach (var exception in jobRunner.ProgrammerExceptions)
                ShowErrorNotification(exception);

            // Field-by-field snapshot of the settings. It is restored into the presenter after the
            // handler exits, so whatever the plugins or the run change in CurrentAHSettings does
            // not stay in the view.
            AHSettings originalSettings = new AHSettings
            {
                Action = CurrentAHSettings.Action,
                Amount = CurrentAHSettings.Amount,
                MarkingJob = CurrentAHSettings.MarkingJob,
                NetSerialUsed = CurrentAHSettings.NetSerialUsed,
                Package = CurrentAHSettings.Package,
                UseMarker = CurrentAHSettings.UseMarker,
                UseProgrammer = CurrentAHSettings.UseProgrammer,
                UseSerialNumberOnMarker = CurrentAHSettings.UseSerialNumberOnMarker,
                UVimPartFile = CurrentAHSettings.UVimPartFile
            };

            // Execute each prerun plugin; if any fail, stop moving foward
            string message = null;
            foreach (var prerun in _preRunPlugins)
            {
                if (!prerun.RunBeforeAH(CurrentAHSettings, ref message))
                {
                    this.appPresenter.StatusText = message;
                    ViperException error = new ViperException(PresenterErrorCodes.PluginPreRunFailed)
                    {
                        ErrorFrom = System.Environment.MachineName,
                        ErrorMessage = message,
                        ErrorName = "Plugin Pre-Run Error"
                    };
                    this.ShowErrorNotification(error);
                    Logger.Error("Error: {0}", message);
                    this.jobDoneEvent.Set();
                    this.poller.StopPolling();
                    return;
                }
            }

            // Stays empty unless the session log has to go to a fallback file; the finally block
            // writes it to the status text on every exit from the try.
            string alert = string.Empty;

            appPresenter.CancelBackgroundWorkers();
            try
            {
                // Waiting here keeps the handler from starting until every programmer has finished
                // its download.
                if (_clientCacheMismatch && ProgrammersWithMetrics.Count > 1)
                {
                    Logger.Debug("Waiting on CacheLoaded to be signalled by last programmer.");
                    jobRunner.CacheLoaded.WaitOne();
                }

                // Setting jobDoneEvent before the handler runs lets StartJob stop waiting, and
                // stopping the poller keeps ticks from querying programmers while the handler
                // runs.
                jobDoneEvent.Set();
                poller.StopPolling();

                var thoseWhoAccepted = new List<ProgrammerInfoV1>(ProgrammersWithMetrics.Select(programmerMetric => _activeProgrammers.SingleOrDefault(p => p.IpAddress.Equals(programmerMetric.Programmer.IpAddress))).Where(programmer => programmer != null));

                // Remove programmers so they won't be polled during AH execution; will be rebuilt after AH is complete.
                _activeProgrammers = new List<ProgrammerInfoV1>(thoseWhoAccepted);
                ProgrammersWithMetrics = new ObservableCollection<ProgrammerMetricsPresenter>();

                // Each check below returns early on failure; the finally block still restarts
                // background workers and sets the status to alert.
                if (string.IsNullOrEmpty(AHExecutableLocation))
                {
                    string statusMesage = string.Format("Cannot launch AH from '{0}'", AHExecutableLocation);
                    appPresenter.StatusText = statusMesage;
                    Logger.Error(statusMesage);
                    return;
                }

                if (string.IsNullOrEmpty(appPresenter.CurrentAHPresenter.Package))
                {
                    appPresenter.StatusText = "Please select a package";
                    return;
                }
                else if (!File.Exists(appPresenter.CurrentAHPresenter.Package))
                {
                    string statusMessage = string.Format("Package at {0} does not exist. Please select a different package", appPresenter.CurrentAHPresenter.Package);
                    appPresenter.StatusText = statusMessage;
                    Logger.Error(statusMessage);
                    return;
                }

                // Same test as in RunFromCache, written as a negated conjunction: the adapter
                // check runs first, the firmware check only if adapters passed, and then the list
                // must not be empty.
                if (!(CheckForAdapterMismatch() && !CheckForFirmwareMismatch() && _activeProgrammers.Count != 0))
                {
                    appPresenter.StatusText = "Check notifications, resolve issues, and then click Run.";
                    return;
                }

                // The handler gets 8 minus the number of disabled DUTs and the IP addresses of the
                // programmers that passed; with DUTs 2 and 5 disabled the count is 6.
                _AHLauncher = new AH700Launcher(CurrentAHSettings, RunningJob, 8 - _disabledDuts.Length, AHExecutableLocation, _activeProgrammers.Select(x => x.IpAddress).ToArray());

                if (!File.Exists(_AHLauncher.FullName))
                {
                    appPresenter.StatusText = string.Format("Cannot launch AH from '{0}'", _AHLauncher.FullName);
                    return;
                }

                // CheckForContinueJob may reset the handler's lot files or mark the job to
                // continue. False means the launcher was missing or the dialog answered neither
                // Yes nor No.
                if (!CheckForContinueJob())
                {
                    appPresenter.StatusText = "Job run cancelled; check logs.";
                    Logger.Debug(appPresenter.StatusText);
                    return;
                }

                // The window is minimised and marked busy while the handler runs, and this thread
                // blocks in WaitOnAH until that call returns.
                appPresenter.StatusText = "Job downloaded. Launching AH";
                UiActions.Execute(UiAction.Minimize, null);
                UiActions.Execute(UiAction.SetBusyState, true);
                _AHLauncher.StartAH();
                _AHLauncher.WaitOnAH(-1);
                // Adapter-mismatch notifications raised before the launch are dismissed once the
                // handler returns; then the window comes back and the saved settings are restored.
                UiActions.Execute(UiAction.DismissSpecificNotifications, ViperException.GetErrorCodeValue(PresenterErrorCodes.AdapterMismatch));
                UiActions.Execute(UiAction.Restore, null);
                appPresenter.CurrentAHPresenter.Set(originalSettings);

                // Add time stamps from job and new contents to logs
                var startTime = jobStartTime;
                var endTime = DateTime.Now;
                string report;
                // The report spans from the start of StartJob to now, so it covers the checks, the
                // download and the handler session.
                RunDetails rd = new RunDetails
                {
                    StartTime = startTime,
                    EndTime = endTime
                };

                // The report is shown only when CreateReport succeeds, but it is written to the
                // session log below either way.
                if (_AHLauncher.CreateReport(rd, out report))
                {
                    var notifyMessage = string.Format("Session log location: {0}\r\n{1}", appPresenter.CurrentAHPresenter.AhSessionLogLocation, report);
                    UiActions.Execute(UiAction.ShowLog, notifyMessage);
                }

                // Modify the session file.
                if (File.Exists(appPresenter.CurrentAHPresenter.AhSessionLogLocation))
                {
                    // An existing session log is appended to, tried up to 3 times one second apart
                    // while it is locked; a missing one is created with the report. If it is
                    // locked on all three checks, tries ends at 3 and the report goes to a new
                    // file beside it named <log
                    // name>_<day>_<month>_<year>_<hour>_<minute>_<second>.log, with alert set to
                    // say so.
                    int tries = 0;
                    while (tries < 3 && appPresenter.CurrentAHPresenter.AhSessionLogLocation.IsFileLocked())
                    {
                        Thread.Sleep(1000);
                        tries++;
                    }

                    if (tries >= 3)
                    {
                        var file = string.Format("{0}\\{1}_{2}.log", Path.GetDirectoryName(appPresenter.CurrentAHPresenter.AhSessionLogLocation),
                                                                     Path.GetFileNameWithoutExtension(appPresenter.CurrentAHPresenter.AhSessionLogLocation),
                                                                     DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        alert = "Error writing session log. Written to " + file;
                        Logger.Error(alert);
                        File.WriteAllText(file, report);
                    }
                    else
                        File.AppendAllText(appPresenter.CurrentAHPresenter.AhSessionLogLocation, report);
                }
                else
                    File.WriteAllText(appPresenter.CurrentAHPresenter.AhSessionLogLocation, report);
            }
            finally
            {
                // Runs on every exit from the try, including early returns and a
                // FileNotFoundException from CheckForContinueJob: background workers restart, the
                // status becomes alert, and the busy state is cleared.
                appPresenter.RestartBackgroundWorkers();
                appPresenter.StatusText = alert;
                UiActions.Execute(UiAction.SetBusyState, false);
            }
        }

        /// <summary>
        /// Rebuilds the rows from the IP list reported by a running download. Each IP is looked up
        /// case-insensitively among the programmers selected in the list; unknown IPs are skipped
        /// with a debug log, and the selection is then set to all the reported IPs, including
        /// skipped ones. New rows take TotalBytes from the download status and start with cache
        /// querying on and DUT querying off.
        /// </summary>
        private void SetNewProgrammerList(string[] ipAddresses, long TotalBytesToSend)
        {
            List<ProgrammerMetricsPresenter> programmersToCommunicateWith = new List<ProgrammerMetricsPresenter>();
            var programmerStatus = new ProgrammerStatusV1() { IsCache = false, State = ProgrammerState.NotRunning };
            List<ViperFault> programmerExceptions = new List<ViperFault>();

            var selectedProgrammers = appPresenter.ProgrammerListPresenter.GetSelectedProgrammerList();
            for (int i = 0; i < ipAddresses.Length; i++)
            {
                ProgrammerInfoV1 programmer = null;
                // The whole selection is scanned without stopping, so if two selected entries
                // share an IP the last one wins.
                for (int j = 0; j < selectedProgrammers.Count; j++)
                {
                    if (selectedProgrammers[j].IpAddress.Equals(ipAddresses[i], StringComparison.InvariantCultureIgnoreCase))
                        programmer = selectedProgrammers[j];
                }

                if (null == programmer)
                {
                    Logger.Debug("ERROR: In SetNewProgrammerList, cannot locate the programmer for {0}", ipAddresses[i]);
                    continue;
                }

                try
                {
                    var programmerUrl = string.Format("http://{0}:8080/Programmer", ipAddresses[i]);
                    var address = new EndpointAddress(programmerUrl);
                    IProgrammerClient programmerClient;

                    // A WCF client is used whatever the programmer's simulator flag.
                    programmerClient = new WcfProgrammerClient();
                    var tempProgrammer = programmerClient.Connect(address);
                    var status = tempProgrammer.GetProgrammerStatus(false, true);
                    tempProgrammer.ResetProgrammerMetrics();
                    tempProgrammer.Close();

                    var presenter = new ProgrammerMetricsPresenter(programmer, RunningJob)
                    {
                        Status = status.GetProgrammerStateForDisplay(),
                        TotalBytes = TotalBytesToSend,
                        NullStatusReturnsCount = 0,
                        ShowOverallSpeed = this.appPresenter.ShowOverallSpeed
                    };

                    programmersToCommunicateWith.Add(presenter);
                }
                catch (Exception e)
                {
                    // A programmer that cannot be reached gets no row, and the failure is logged
                    // as a warning.
                    string errorMessage = string.Format("Error: Unable to contact programmer at: {0}", programmer.IpAddress);
                    var excep = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Connection Error",
                        ErrorFrom = programmer.DisplayName,
                        ErrorMessage = errorMessage
                    };

                    Logger.Warn("{0}\r\n{1}", errorMessage, e.Message);

                    programmerExceptions.Add(ViperFault.ToViperFault(excep));
                }
            }

            programmerStatus.Errors = programmerExceptions.ToArray();

            ProgrammersWithMetrics = new ObservableCollection<ProgrammerMetricsPresenter>(programmersToCommunicateWith);

            ProgrammersWithMetrics.All(p => p.QueryCacheStatus = true);
            ProgrammersWithMetrics.All(p => p.QueryDutStatus = false);

            // Make sure selected programmers are set correctly
            appPresenter.ProgrammerListPresenter.SetSelectedProgrammers(string.Join(";", ipAddresses), true, false);
        }

        /// <summary>
        /// Rebuilds the rows through SetNewProgrammerList when the number of reported clients
        /// differs from the row count, or when the two IP sets differ.
        /// </summary>
        private void CheckProgrammerList(string[] ipAddresses, long TotalBytesToSend)
        {
            if (ProgrammersWithMetrics.Count != ipAddresses.Length)
            {
                Logger.Debug("INFO: In JobProgressPresenter, Rebuilding ProgrammersWithMetrics. Count Mismatch");
                this.SetNewProgrammerList(ipAddresses, TotalBytesToSend);
                return;
            }

            var programmersInList = new HashSet<string>();
            var programmersInStatus = new HashSet<string>();
            // IPs are compared as sets with the default case-sensitive string comparer, so order
            // does not matter: rows [A, B] against reported [B, A] need no rebuild, while [A, B]
            // against [A, C] do. A row with no programmer ends the check without a rebuild.
            for (int i = 0; i < ProgrammersWithMetrics.Count; i++)
            {
                if (null == this.ProgrammersWithMetrics[i].Programmer)
                {
                    Logger.Debug("ERROR: In JobProgressPresenter, Missing Programmer at index {0}", i);
                    return;
                }

                programmersInList.Add(this.ProgrammersWithMetrics[i].Programmer.IpAddress);
                programmersInStatus.Add(ipAddresses[i]);
            }

            // if there are no differences, leave the function
            if (programmersInList.SetEquals(programmersInStatus))
                return;

            Logger.Debug("INFO: In JobProgressPresenter, Rebuilding ProgrammersWithMetrics. Mismatched IPs");
            this.SetNewProgrammerList(ipAddresses, TotalBytesToSend);
        }

        /// <summary>
        /// Timer callback with two modes. During a download it reads the runner's download status
        /// and updates every unfinished row at once; these ticks take no turn in
        /// PollingStateManager. Otherwise each tick waits for its turn, polls one row in
        /// round-robin order for cache and/or DUT status, and ends the run when no rows remain or
        /// IsRunning turns false.
        /// </summary>
        public void PollProgrammerHandler(object sender, ElapsedEventArgs e)
        {
            if ((null != this.jobRunner) && (this.jobRunner.IsDownloadInProgress()))
            {
                var clientInfo = this.jobRunner.GetDownloadStatus();

                if (null == clientInfo)
                    return;

                if (null == clientInfo.ClientIPAddesses)
                    return;

                if (0 == clientInfo.ClientIPAddesses.Length)
                    return;

                // Rows are rebuilt first if the reported clients differ, so the IP lookups below
                // find current rows.
                this.CheckProgrammerList(clientInfo.ClientIPAddesses, clientInfo.TotalBytesToSend);

                // The status and address arrays are read up to NumberOfClients; completed clients
                // are skipped, and a client without a row is ignored.
                for (int i = 0; i < clientInfo.NumberOfClients; i++)
                {
                    if (CLIENT_DOWNLOAD_STATUS.COMPLETE != clientInfo.ClientStatus[i])
                    {
                        ProgrammerMetricsPresenter programmerPresenter = ProgrammersWithMetrics.FirstOrDefault(p => p.Programmer.IpAddress.Equals(clientInfo.ClientIPAddesses[i], StringComparison.InvariantCultureIgnoreCase));
                        if (null == programmerPresenter)
                            continue;

                        var cacheMetric = new AlbeRo.Viper.ProgrammerInterface.Data.Metrics.ProgrammerStatusV1();
                        cacheMetric.IsCache = true;
                        // Bytes are clamped to the data total: 1,200 sent of a 1,000-byte job
                        // reports 1,000, which lets UpdateMetrics see exact equality and mark the
                        // download complete.
                        cacheMetric.TotalBytes = (clientInfo.BytesSentSoFar > _actualProgrammingSize) ? _actualProgrammingSize : clientInfo.BytesSentSoFar;
                        cacheMetric.StartTime = clientInfo.StartTime;
                        cacheMetric.CurrentTime = DateTime.Now;

                        // Dispatcher.Invoke is synchronous, so this tick waits until the view
                        // thread has applied the metric.
                        this.MetricsDispatcher.Invoke(new Action(() =>
                        {
                            this.MetricsAction(cacheMetric, programmerPresenter);
                        }));

                    }
                }
            }
            else
            {
                // A fresh Guid for each tick; the finally block hands the turn on even when the
                // tick returns early or throws.
                Guid pollGuid = Guid.NewGuid();
                
                try
                {
                    PollingStateManager.Add(pollGuid);

                    // Exit means StopPolling ran while this tick waited, so it polls nothing.
                    if (PollingStateManager.Wait(pollGuid) == PollState.Exit)
                        return;

                    // No rows left, for example after lost-contact removals, ends the run: polling
                    // stops and jobDoneEvent releases StartJob. WaitOne(0) only reads the event
                    // without blocking, so the log line is written only by the tick that actually
                    // sets it.
                    if (ProgrammersWithMetrics.Count < 1)
                    {
                        poller.StopPolling();

                        if (!jobDoneEvent.WaitOne(0))
                        {
                            Logger.Debug("JobDone event set when there are no more ProgrammersWithMetrics");
                            jobDoneEvent.Set();
                        }

                        Logger.Debug("No programmers left to query.");
                        return;
                    }

                    // Wraps to 0 after the last row; RemoveProgrammerFromList also resets it to 0
                    // whenever rows are replaced.
                    lastProgrammerPolledIndex++;

                    if (lastProgrammerPolledIndex >= ProgrammersWithMetrics.Count)
                        lastProgrammerPolledIndex = 0;

                    var programmerPresenter = ProgrammersWithMetrics[lastProgrammerPolledIndex];
                    var programmer = programmerPresenter.Programmer;

                    // DUT querying starts once the download is effectively done, except in Cache
                    // runs, where only the download matters. The threshold works with both the
                    // 0-to-1 fraction UpdateMetrics stores while downloading and the 100.0 it
                    // stores on completion.
                    if (programmerPresenter.CachePercentComplete > 0.9999 && runType != RunType.Cache)
                        programmerPresenter.QueryDutStatus = true;

                    AlbeRo.Viper.ProgrammerInterface.Data.Metrics.ProgrammerStatusV1 cacheMetric = null;
                    AlbeRo.Viper.ProgrammerInterface.Data.Metrics.ProgrammerStatusV1 dutMetric = null;

                    // Both queries share one null counter: any non-null reply resets it and each
                    // null adds one. Example: with both queries on and both failing, the counter
                    // goes 2, 4, and so on, and passes 10 on the sixth poll of this row; with one
                    // failing and the other answering, it ends each poll at 0.
                    if (programmerPresenter.QueryCacheStatus)
                    {
                        cacheMetric = jobRunner.GetProgrammerStatus(programmer, true);

                        if (cacheMetric != null)
                            programmerPresenter.NullStatusReturnsCount = 0;
                        else
                            programmerPresenter.NullStatusReturnsCount++;
                    }

                    if (programmerPresenter.QueryDutStatus)
                    {
                        dutMetric = jobRunner.GetProgrammerStatus(programmer, false);

                        if (dutMetric != null)
                            programmerPresenter.NullStatusReturnsCount = 0;
                        else
                            programmerPresenter.NullStatusReturnsCount++;
                    }

                    // Above 5, a warning is logged on every poll; above 10, the programmer is
                    // treated as lost.
                    if (programmerPresenter.NullStatusReturnsCount > 5)
                        Logger.Warn("Received {0} null statuses from {1}", programmerPresenter.NullStatusReturnsCount, programmer.IpAddress);

                    // The lost-contact metric is applied on this timer thread, not through the
                    // dispatcher. UpdateMetrics sees the LostConnection error and removes the row
                    // by display name; the call below also removes by IP.
                    if (programmerPresenter.NullStatusReturnsCount > 10)
                    {
                        string errorMessage = string.Format("Error: Lost contact with programmer at: {0}", programmer.IpAddress);
                        var connectionException = new ViperException(PresenterErrorCodes.LostConnection)
                        {
                            ErrorName = "Lost Contact",
                            ErrorFrom = programmerPresenter.Programmer.DisplayName,
                            ErrorMessage = errorMessage
                        };

                        var failedMetric = new ProgrammerStatusV1() { IsCache = false, State = ProgrammerState.NotRunning, Errors = new[] { ViperFault.ToViperFault(connectionException) } };

                        appPresenter.StatusText = errorMessage;
                        Logger.Warn(errorMessage);

                        MetricsAction(failedMetric, programmerPresenter);

                        RemoveProgrammerFromList(programmer.IpAddress);
                    }
                    else
                    {
                        if (cacheMetric != null)
                        {
                            this.MetricsDispatcher.Invoke(new Action(() =>
                            {
                                this.MetricsAction(cacheMetric, programmerPresenter);
                            }));
                        }

                        if (dutMetric != null)
                        {
                            this.MetricsDispatcher.Invoke(new Action(() =>
                            {
                                this.MetricsAction(dutMetric, programmerPresenter);
                            }));
                        }
                    }

                    // Checked after every poll: once every row is complete (or downloaded, in
                    // Cache runs), polling stops and StartJob is released.
                    if (!IsRunning)
                    {
                        poller.StopPolling();

                        if (!jobDoneEvent.WaitOne(0))
                        {
                            Logger.Debug("JobDone event set because the job is no longer running");
                            jobDoneEvent.Set();
                        }
                    }
                }
                finally
                {
                    PollingStateManager.SignalNext(pollGuid);
                }
            }
        }

        /// <summary>
        /// Entry point for every metric update, whether from the dispatcher or a timer thread. A
        /// missing row is only logged and still passed on, since UpdateMetrics then just shows the
        /// errors. Any exception from UpdateMetrics is logged and swallowed, so it cannot end a
        /// poll tick or escape Dispatcher.Invoke.
        /// </summary>
        private void MetricsAction(object data, object metricsPresenter = null)
        {
            var programmerPresenter = metricsPresenter as ProgrammerMetricsPresenter;

            if (programmerPresenter == null)
                Logger.Debug("programmerPresenter is null.");

            try
            {
                UpdateMetrics(data, programmerPresenter);
            }
            catch (Exception e)
            {
                Logger.DebugException("Exception during metrics updating.", e);
            }
        }

        /// <summary>
        /// Applies one status report to one row and decides what the row does next. Errors are
        /// filtered and shown first; then, depending on IsCache, the download or the programming
        /// branch updates times, sizes, percentages and speeds. Last, the query flags, the row
        /// status and the overall status text are set from the completion flags. A status with
        /// TotalBytes 0 skips both branches but still goes through errors, failed-DUT messages and
        /// the completion handling.
        /// </summary>
        private void UpdateMetrics(object data, object metricsPresenter = null)
        {
            // Becomes true when the programmer reports NotRunning or any DUT is in Fail or
            // OverCurrent; at completion it makes the row end as Error rather than Done.
            var alertsDisplayed = false;
            var programmerStatus = data as ProgrammerStatusV1;
            var programmerPresenter = metricsPresenter as ProgrammerMetricsPresenter;

            // Without a row the status only carries errors, as with StartJob's start-up failures:
            // each one is shown and nothing else changes.
            if (programmerPresenter == null)
            {
                if (programmerStatus.Errors != null && programmerStatus.Errors.Count() > 0)
                {
                    foreach (var exception in programmerStatus.Errors)
                        ShowErrorNotification(ViperFault.FromViperFault(exception));
                }

                return;
            }

            List<ViperFault> errors = new List<ViperFault>();
            if (programmerStatus.Errors != null)
            {
                // A ProgrammingJobComplete code marks the row complete; that code, DutPass and
                // ProgrammingJobIdle are then dropped so that only the other errors are shown.
                // Without the complete code, every non-null error is kept as it is.
                if (programmerStatus.Errors.Count(e => null != e && e.ErrorCode == ProgrammingComplete) > 0)
                {
                    Logger.Info("ProgrammingComplete signalled: " + programmerPresenter.Name);
                    programmerPresenter.ProgrammingComplete = true;
                    errors = new List<ViperFault>(programmerStatus.Errors.Where(error => null != error && error.ErrorCode != ViperException.GetErrorCodeValue(ErrorCodes.ProgrammingJobComplete)
                                 && error.ErrorCode != ViperException.GetErrorCodeValue(ErrorCodes.DutPass)
                                 && error.ErrorCode != ViperException.GetErrorCodeValue(ErrorCodes.ProgrammingJobIdle)));
                }
                else
                {
                    if (programmerStatus.Errors.Count(e => null != e) > 0)
                        errors = new List<ViperFault>(programmerStatus.Errors.Where(e => null != e));
                }
            }

            if (errors.Count > 0)
            {
                // A LostConnection error carries its programmer in ErrorFrom. The list entry whose
                // IP equals the first error's ErrorFrom is set to No Contact, and the row whose
                // display name or IP equals it is removed. If that empties the rows, the errors
                // are shown and the update stops.
                if (errors.Count(e => e.ErrorCode == ViperException.GetErrorCodeValue(PresenterErrorCodes.LostConnection)) > 0)
                {
                    UpdateProgrammerListStatus(errors[0].ErrorFrom, "No Contact");
                    appPresenter.StatusText = errors[0].ErrorMessage;

                    RemoveProgrammerFromList(errors[0].ErrorFrom);

                    // If we don't have any other programmers to track job progress with, bail
                    if (ProgrammersWithMetrics.Count == 0)
                    {
                        foreach (var exception in errors)
                            ShowErrorNotification(ViperFault.FromViperFault(exception));

                        Logger.Warn("Error: Progress presenter giving up on tracking job progress: {0}", programmerPresenter.Programmer.DisplayName);
                        return;
                    }
                }
            }

            // If we don't have any other programmers to track job progress with, bail
            if (ProgrammersWithMetrics.Count == 0 && errors.Count > 0)
            {
                if (errors.Count(e => e.ErrorCode.Equals(PresenterErrorCodes.JobCannotStart)) > 0)
                {
                    foreach (var exception in errors)
                        ShowErrorNotification(ViperFault.FromViperFault(exception));

                    UpdateProgrammerListStatus(errors[0].ErrorFrom, "No Contact");
                    appPresenter.StatusText = errors[0].ErrorMessage;

                    Logger.Warn("Error: Progress presenter giving up on tracking job progress: {0}", programmerPresenter.Programmer.DisplayName);
                    return;
                }
            }

            // Display errors if we have any
            if (errors.Count > 0)
            {
                // Each remaining error is relabelled with this row's display name before it is
                // shown, overwriting the sender it arrived with.
                foreach (var error in errors)
                {
                    error.ErrorFrom = programmerPresenter.Programmer.DisplayName;
                    ShowErrorNotification(ViperFault.FromViperFault(error));
                }
            }

            //Check if the programmer is done
            if (programmerStatus.State == AlbeRo.Viper.ProgrammerInterface.Data.Metrics.ProgrammerState.NotRunning)
            {
                // A NotRunning programmer counts as both downloaded and programmed and stops being
                // queried; alertsDisplayed is set too, so the row ends as Error rather than Done.
                programmerPresenter.DownloadComplete = true;
                programmerPresenter.ProgrammingComplete = true;

                alertsDisplayed = true;
                programmerPresenter.QueryCacheStatus = false;
                programmerPresenter.QueryDutStatus = false;
            }

            // Download branch. Times are host times: the stored value is replaced by DateTime.Now
            // whenever the programmer reports a later time than the one stored, so the first
            // report with a real start time sets it.
            if (programmerStatus.IsCache == true && programmerStatus.TotalBytes > 0)
            {
                if (programmerPresenter.CacheStartTime < programmerStatus.StartTime)
                {
                    programmerPresenter.CacheStartTime = DateTime.Now;
                    Logger.Info("{0}: Download start time: {1}", programmerPresenter.Programmer.DisplayName, programmerPresenter.CacheStartTime);
                }

                if (programmerPresenter.CacheEndTime < programmerStatus.EndTime)
                {
                    programmerPresenter.CacheEndTime = DateTime.Now;
                    Logger.Info("{0}: Download end time: {1}", programmerPresenter.Programmer.DisplayName, programmerPresenter.CacheEndTime);
                }

                programmerPresenter.CacheDataProcessed = NumberExtensions.ToFileSize(programmerStatus.TotalBytes);
                // A MinValue end time means the download is still running, so the programmer's
                // current time is used and the duration keeps growing. Percent here is a fraction:
                // 250,000,000 of 1,000,000,000 bytes gives 0.25.
                programmerStatus.EndTime = programmerStatus.EndTime == DateTime.MinValue ? programmerStatus.CurrentTime : programmerStatus.EndTime;
                programmerPresenter.CacheDuration = programmerStatus.EndTime - programmerStatus.StartTime;

                programmerPresenter.CachePercentComplete = (double)programmerStatus.TotalBytes / _actualProgrammingSize;

                // Formatted with one decimal, so 12.34 shows as "12.3 MB/sec". A zero or negative
                // speed leaves the previous text in place.
                if (programmerStatus.NetworkSpeed > 0.0)
                {
                    programmerPresenter.NetworkSpeed = string.Format("{0:n1} MB/sec", programmerStatus.NetworkSpeed);
                }

                // Overall speed is bytes over whole seconds and is left unchanged below one
                // second. Example: 300,000,000 bytes over 59.8 s is divided by 59, giving
                // 5,084,745 bytes per second before formatting.
                if ((long)(programmerPresenter.CacheDuration.TotalSeconds) > 0)
                    programmerPresenter.CacheOverallSpeed = NumberExtensions.ToFileSize(programmerStatus.TotalBytes / (long)programmerPresenter.CacheDuration.TotalSeconds) + "/s";

                Logger.Info("Cache metric state ({0}): {1}, net: {2:n1}, bytes: {3}", programmerPresenter.Programmer.DisplayName, programmerStatus.State, programmerPresenter.CacheOverallSpeed, programmerStatus.TotalBytes);

                // Completion needs exact equality with the data total, which the clamp in the poll
                // handler makes reachable. The percentage then switches to the 100.0 scale. With
                // several rows, CacheLoaded is set once every row has DownloadComplete, releasing
                // the waits in RunFromCache and LaunchAH; this method never sets it for a single
                // row.
                if (programmerStatus.TotalBytes == _actualProgrammingSize)
                {
                    programmerPresenter.CacheDataProcessed = NumberExtensions.ToFileSize(programmerPresenter.TotalBytes);
                    programmerPresenter.CachePercentComplete = 100.0;
                    programmerPresenter.EndTime = DateTime.MinValue;
                    programmerPresenter.NetworkSpeed = "0 MB/sec";

                    programmerPresenter.DownloadComplete = true;

                    Logger.Info("Download complete signalled: " + programmerPresenter.Name);

                    if (ProgrammersWithMetrics.Count > 1)
                    {
                        if (ProgrammersWithMetrics.Count(p => p.DownloadComplete) == ProgrammersWithMetrics.Count && !jobRunner.CacheLoaded.WaitOne(0))
                            jobRunner.CacheLoaded.Set();
                    }
                }
            }
            else if (programmerStatus.IsCache == false && programmerStatus.TotalBytes > 0)
            {
                // Programming branch; start and end times follow the same host-time rule as the
                // download branch.
                if (programmerPresenter.StartTime < programmerStatus.StartTime)
                {
                    programmerPresenter.StartTime = DateTime.Now;
                    Logger.Info("{0}: Programming start time: {1}", programmerPresenter.Programmer.DisplayName, programmerPresenter.StartTime);
                }

                if (programmerPresenter.EndTime < programmerStatus.EndTime)
                {
                    programmerPresenter.EndTime = DateTime.Now;
                    Logger.Info("{0}: Programming end time: {1}. WCF channelCount = {2}", programmerPresenter.Programmer.DisplayName, programmerPresenter.EndTime, WcfProgrammerClient.channelCount);
                }

                // After a cache reload in this run, the cache columns show as full once
                // programming reports arrive.
                if (_clientCacheMismatch)
                {
                    programmerPresenter.CacheDataProcessed = NumberExtensions.ToFileSize(programmerPresenter.TotalBytes);
                    programmerPresenter.CachePercentComplete = 100.0;
                }

                programmerPresenter.DataProcessed = NumberExtensions.ToFileSize(programmerStatus.TotalBytes);

                // If the DUT status is busy, the entire operation will not be complete.
                if ((programmerStatus.DutStatus != null) && (programmerStatus.DutStatus.Any(x => x.DutState == DutState.Busy)))
                    programmerStatus.EndTime = programmerStatus.CurrentTime;
                else
                    programmerStatus.EndTime = programmerStatus.EndTime == DateTime.MinValue ? programmerStatus.CurrentTime : programmerStatus.EndTime;

                // Percent is again a fraction of the data total until completion sets 100.0, and
                // the overall speed uses whole seconds as in the download branch.
                programmerPresenter.Duration = programmerStatus.EndTime - programmerStatus.StartTime;
                programmerPresenter.PercentComplete = (double)programmerStatus.TotalBytes / _actualProgrammingSize;

                Logger.Info("Dut metric state ({0}): {1}, bytes: {2}", programmerPresenter.Programmer.DisplayName, programmerStatus.State, programmerStatus.TotalBytes);
                if ((long)(programmerPresenter.Duration.TotalSeconds) > 0)
                    programmerPresenter.OverallSpeed = NumberExtensions.ToFileSize(programmerStatus.TotalBytes / (long)programmerPresenter.Duration.TotalSeconds) + "/s";

                // A status with exactly MAX_ADAPTERS entries is read by position: entry 0 is
                // skipped and entry i goes to Duts[i-1]. Any other length is placed by DutId, so
                // DutId 3 updates Duts[2].
                if (null != programmerStatus.DutStatus)
                {
                    if (programmerStatus.DutStatus.Length == ProgrammerStatusV1.MAX_ADAPTERS)
                    {
                        for(int i = 1; i < ProgrammerStatusV1.MAX_ADAPTERS; i++)
                        {
                            programmerPresenter.Duts[i-1].SetDutStatus(programmerStatus.DutStatus[i].DutState);
                        }
                    }
                    else
                    {
                        foreach (var dutStatus in programmerStatus.DutStatus)
                        {
                            programmerPresenter.Duts[dutStatus.DutId - 1].SetDutStatus(dutStatus.DutState);
                        }
                    }
                }

                // The row completes when the programmer has already signalled completion, or when
                // DUT status is present and no DUT is Busy; a non-null but empty DUT array counts
                // as none busy. Completion also turns off both queries.
                if (programmerPresenter.ProgrammingComplete || (null != programmerStatus.DutStatus && !programmerStatus.DutStatus.Any(x => x.DutState == DutState.Busy)))
                {
                    if (!programmerPresenter.ProgrammingComplete)
                    {
                        Logger.Info("ProgrammingComplete determined by DutStatus: " + programmerPresenter.Name);
                        programmerPresenter.ProgrammingComplete = true;
                    }

                    programmerPresenter.DataProcessed = NumberExtensions.ToFileSize(programmerPresenter.TotalBytes);
                    programmerPresenter.PercentComplete = 100.0;
                    programmerPresenter.QueryCacheStatus = false;
                    programmerPresenter.QueryDutStatus = false;
                }

                if (null != programmerStatus.DutStatus && programmerStatus.DutStatus.Length > 0)
                {
                    // Pre- and post-region times show the slowest DUT; entries with DutId 0 or
                    // below count as zero.
                    programmerPresenter.PreRegion = new OperationMetricsPresenter { Name = "PreRegion", TimeSpent = programmerStatus.DutStatus.Max(x => x.DutId > 0 ? x.PreRegion.Duration : TimeSpan.Zero) };
                    programmerPresenter.PostRegion = new OperationMetricsPresenter { Name = "PostRegion", TimeSpent = programmerStatus.DutStatus.Max(x => x.DutId > 0 ? x.PostRegion.Duration : TimeSpan.Zero) };
                }

                // Speed is total bytes over total operation time, with the seconds truncated and
                // at least 1. Example: operations of 1.5 s and 2.7 s with 8,000,000 bytes give 4.2
                // s, divided as 4, so 2,000,000 bytes per second; 0.4 s in total is divided as 1.
                var operationAggregates = jobRunner.AggregateByOperation(programmerStatus.DutStatus);

                if (operationAggregates.Count != 0)
                {
                    var time = new TimeSpan(operationAggregates.Sum(x => x.Duration.Ticks));
                    var bytes = operationAggregates.Sum(x => x.BytesExecuted) / (long)(time.TotalSeconds < 1 ? 1 : time.TotalSeconds);
                    programmerPresenter.Speed = NumberExtensions.ToFileSize(bytes) + "/s";

                    // Operations are rebuilt from the aggregates on every update, with names
                    // resolved from region and operation indexes.
                    programmerPresenter.Operations = new ObservableCollection<OperationMetricsPresenter>(
                        operationAggregates.Select(x => new OperationMetricsPresenter
                        {
                            Name = programmerPresenter.GetOperationName(x.RegionIndex, x.OperationIndex),
                            Speed = NumberExtensions.ToFileSize(x.BytesPerSecond) + "/s",
                            TimeSpent = x.Duration
                        }));
                }
            }

            // Each failed or overcurrent DUT is logged, added to the row's message text, and sets
            // alertsDisplayed. The message text is replaced on every update, so it shows only the
            // DUTs failing in this report.
            var errorMessages = new StringBuilder();
            foreach (var failedDut in (programmerStatus.DutStatus ?? new DutStatusV1[0]).Where(d => d.DutState == AlbeRo.Viper.DriverInterface.Driver.DutState.Fail))
            {
                var errorMessage = string.Format("Dut {0} has failed on {1}", failedDut.DutId, programmerPresenter.Programmer.DisplayName);
                Logger.Error(errorMessage);
                errorMessages.AppendLine(errorMessage);
                alertsDisplayed = true;
            }

            foreach (var overcurrentDut in (programmerStatus.DutStatus ?? new DutStatusV1[0]).Where(d => d.DutState == AlbeRo.Viper.DriverInterface.Driver.DutState.OverCurrent))
            {
                var errorMessage = string.Format("Dut {0} overcurrent on {1}", overcurrentDut.DutId, programmerPresenter.Programmer.DisplayName);
                Logger.Error(errorMessage);
                errorMessages.AppendLine(errorMessage);
                alertsDisplayed = true;
            }

            programmerPresenter.ErrorMessages = errorMessages.ToString();
            errorMessages.Clear();

            programmerPresenter.Status = programmerStatus.GetJobStatusForDisplay();
            UpdateProgrammerListStatus(programmerPresenter.Programmer.IpAddress, programmerStatus.GetProgrammerStateForDisplay());

            // Different run types have different ending things to look for
            if (programmerPresenter.DownloadComplete)
            {
                // A finished download hands the row over to DUT querying, except in Cache runs or
                // when programming is already complete.
                programmerPresenter.QueryCacheStatus = false;
                if (!programmerPresenter.ProgrammingComplete && !programmerPresenter.QueryDutStatus && runType != AlbeRo.Viper.ProgrammerInterface.Data.Metrics.RunType.Cache)
                    programmerPresenter.QueryDutStatus = true;
            }

            // Completion, or a cancellation request on the run's token, ends querying and fixes
            // the row status: Error if alertsDisplayed, else Done, with the list entry set to
            // Error or Idle. When every row is complete, the overall status says whether any row
            // ended as Error.
            if (programmerPresenter.ProgrammingComplete || cancelToken.IsCancellationRequested)
            {
                programmerPresenter.QueryCacheStatus = false;
                programmerPresenter.QueryDutStatus = false;

                if (alertsDisplayed)
                {
                    programmerPresenter.Status = "Error";
                    UpdateProgrammerListStatus(programmerPresenter.Programmer.IpAddress, "Error");
                }
                else
                {
                    programmerPresenter.Status = "Done";
                    UpdateProgrammerListStatus(programmerPresenter.Programmer.IpAddress, "Idle");
                }

                if (ProgrammersWithMetrics.Count(p => p.ProgrammingComplete) == ProgrammersWithMetrics.Count)
                    appPresenter.StatusText = ProgrammersWithMetrics.Count(p => p.Status.Equals("Error")) > 0 ? "Job completed with error(s) - see Alerts Window." : "Job completed.";
            }
            else if (programmerPresenter.DownloadComplete && runType == AlbeRo.Viper.ProgrammerInterface.Data.Metrics.RunType.Cache)
            {
                // In Cache runs a finished download is the end of the row's work, reported the
                // same way with download wording in the overall status.
                programmerPresenter.QueryCacheStatus = false;

                if (alertsDisplayed)
                {
                    programmerPresenter.Status = "Error";
                    UpdateProgrammerListStatus(programmerPresenter.Programmer.IpAddress, "Error");
                }
                else
                {
                    programmerPresenter.Status = "Done";
                    UpdateProgrammerListStatus(programmerPresenter.Programmer.IpAddress, "Idle");
                }

                if (ProgrammersWithMetrics.Count(p => p.DownloadComplete) == ProgrammersWithMetrics.Count)
                    appPresenter.StatusText = ProgrammersWithMetrics.Count(p => p.Status.Equals("Error")) > 0 ? "Download completed with error(s) - see Alerts Window." : "Download completed.";
            }

            NotifyAll();
        }

        /// <summary>
        /// Drops every row whose programmer's display name or IP equals the given text, since
        /// callers pass either one: lost-contact errors carry the display name, while the poll
        /// handler and the adapter checks pass the IP. The collection is replaced, the round-robin
        /// index restarts at 0, and the selection is set to the IPs of the remaining rows. A null
        /// or empty value removes nothing.
        /// </summary>
        private void RemoveProgrammerFromList(string programmerIp)
        {
            if(String.IsNullOrEmpty(programmerIp))
            {
                Logger.Warn("Could not remove programmer because IP was empty.");
                return;
            }

            Logger.Warn("Removing programmer: " + programmerIp);
            var workingPresenters = new List<ProgrammerMetricsPresenter>(ProgrammersWithMetrics.Where(p => !p.Programmer.DisplayName.Equals(programmerIp) && !p.Programmer.IpAddress.Equals(programmerIp)));
            this.lastProgrammerPolledIndex = 0; // Set to 0 because we are creating a new list and the list order may change

            ProgrammersWithMetrics = new ObservableCollection<ProgrammerMetricsPresenter>(workingPresenters);

            appPresenter.ProgrammerListPresenter.SetSelectedProgrammers(string.Join(";", workingPresenters.Select(i => i.Programmer.IpAddress)), true, false);

            Logger.Debug("Programmer Count = " + ProgrammersWithMetrics.Count);
        }

        /// <summary>
        /// Sets the state text of every list entry whose IP equals the given value exactly; a value
        /// that matches no entry changes nothing.
        /// </summary>
        private void UpdateProgrammerListStatus(string IpAddress, string newStatus)
        {
            foreach (var presenter in this.appPresenter.ProgrammerListPresenter.ProgrammerList)
            {
                if (presenter.IpAddress == IpAddress)
                    presenter.State = newStatus;
            }
        }

        /// <summary>
        /// Fill ranges count FillLength except in Cache runs, where every range counts ByteLength.
        /// Example: a fill range with FillLength 4096 and ByteLength 100 plus a plain range of 2048
        /// bytes gives 6144 in a Run and 2148 in a Cache run.
        /// </summary>
        private long SumRangeTotals(MemoryRange[] memoryRanges)
        {
            long byteCount = 0;
            foreach (MemoryRange range in memoryRanges)
            {
                if (range.Fill && runType != RunType.Cache)
                    byteCount += range.FillLength;
                else
                    byteCount += range.ByteLength;
            }

            return byteCount;
        }

        /// <summary>
        /// Sums sub-range bytes per range. Outside Cache runs, a fill range counts its FillLength
        /// once, at its first sub-range, and nothing if it has no sub-ranges. Example: a fill range
        /// with FillLength 4096 and sub-ranges of 100 and 200 bytes gives 4096 in a Run and 300 in
        /// a Cache run.
        /// </summary>
        private long SumRangeDataTotals(MemoryRange[] memoryRanges)
        {
            long byteCount = 0;
            foreach (MemoryRange range in memoryRanges)
            {
                foreach (var subRange in range.SubRangeIndexes)
                {
                    if (range.Fill && runType != RunType.Cache)
                    {
                        byteCount += range.FillLength;
                        break;
                    }
                    else
                        byteCount += subRange.ByteLength;
                }
            }

            return byteCount;
        }

        /// <summary>
        /// Continuation for a faulted job task. task.Exception wraps what was thrown, so its
        /// InnerException is the exception the job runner raised.
        /// </summary>
        private void HandleExceptions(Task task)
        {
            string errorMessage = string.Format("Uncaught Exception in JobRunner task: {0}", task.Exception.InnerException.Message);

            // Only an exception of exactly type ViperException is handled here, not a subclass. It
            // is shown, then applied as a NotRunning status to the row whose display name or IP
            // matches its ErrorFrom, which completes that row. With no matching row, UpdateMetrics
            // receives null and only shows the error.
            if (task.Exception.InnerException.GetType() == typeof(ViperException))
            {
                var viperException = task.Exception.InnerException as ViperException;

                this.ShowErrorNotification(viperException);

                var programmerStatus = new ProgrammerStatusV1 { Errors = new[] { ViperFault.ToViperFault(viperException) }, State = ProgrammerState.NotRunning };
                var presenter = ProgrammersWithMetrics.SingleOrDefault(p => p.Programmer.DisplayName.Equals(viperException.ErrorFrom) || p.Programmer.IpAddress.Equals(viperException.ErrorFrom));
                this.MetricsDispatcher.Invoke(new Action(() =>
                    {
                        MetricsAction(programmerStatus, presenter);
                    }));

                return;
            }

            // A nested AggregateException is flattened. Each ViperException in it, subclasses
            // included, completes its row the same way, and each distinct sender is then removed
            // from the rows; non-Viper exceptions in the group are skipped.
            if (task.Exception.InnerException.GetType() == typeof(AggregateException))
            {
                var exceptions = task.Exception.Flatten().InnerExceptions;
                var errorProgrammers = new List<string>();
                foreach (var e in exceptions)
                {
                    if (e is ViperException)
                    {
                        var viperException = e as ViperException;
                        var programmerStatus = new ProgrammerStatusV1 { Errors = new[] { ViperFault.ToViperFault(viperException) }, State = ProgrammerState.NotRunning };
                        var metrics = ProgrammersWithMetrics.SingleOrDefault(p => p.Programmer.DisplayName.Equals(viperException.ErrorFrom) || p.Programmer.IpAddress.Equals(viperException.ErrorFrom));
                        this.MetricsDispatcher.Invoke(new Action(() =>
                        {
                            MetricsAction(programmerStatus, metrics);
                        }));

                        if (!errorProgrammers.Contains(viperException.ErrorFrom))
                            errorProgrammers.Add(viperException.ErrorFrom);
                    }
                }

                errorProgrammers.ForEach(RemoveProgrammerFromList);
            }
            else
            {
                // Anything else, including a ViperException subclass, is recorded as an alert,
                // wrapped as UnknownError when it is not a ViperException, and shown as "Unknown
                // Programmer error" with code -1. This ends the run only when a single row is
                // left; with more rows, polling goes on.
                var viperException = task.Exception.InnerException as ViperException;

                if (null == viperException)
                    viperException = new ViperException(PresenterErrorCodes.UnknownError, task.Exception.InnerException.Message);

                allViperExceptions.Add(viperException);

                if (appPresenter.UiDispatcher != null)
                {
                    appPresenter.UiDispatcher.Invoke(
                        new Action(() =>
                        {
                            appPresenter.NotificationPresenter.AddNewNotification("Unknown Programmer error", task.Exception.InnerException.Message, -1, string.Empty);
                        }));
                }

                if (ProgrammersWithMetrics.Count == 1)
                {
                    poller.StopPolling();

                    if (!this.jobDoneEvent.WaitOne(0))
                    {
                        Logger.Debug("JobDone event is set because only 1 ProgrammersWithMetrics remains");
                        jobDoneEvent.Set();
                    }

                    Logger.Debug("Remaining Programmer threw unknown exception; signalling job done.");
                }
            }
        }

        /// <summary>
        /// Records the error for the alerts log and, when a view exists, adds a notification
        /// synchronously on its dispatcher; without a view only a debug line is written. A null
        /// error is ignored.
        /// </summary>
        private void ShowErrorNotification(ViperException e)
        {
            if (e == null)
                return;

            allViperExceptions.Add(e);

            if (appPresenter.UiDispatcher != null)
            {
                appPresenter.UiDispatcher.Invoke(
                    new Action(() =>
                    {
                        appPresenter.NotificationPresenter.AddNewNotification(e.ErrorName, e.ErrorMessage, e.ErrorCode, e.ErrorFrom);
                    }));
            }
            else
                Logger.Debug("{0} = {1}", e.ErrorFrom, e.ErrorMessage);
        }

        // Clear out the alerts collected for the Alerts Log.
        public void ClearAllAlerts()
        {
            allViperExceptions.Clear();
        }

        // Get all the alerts and pass it to Alerts window where it will be displayed in Alerts Log.
        public string GetAllAlerts()
        {
            // Builds one entry per recorded error in recording order, each "[ name - message -
            // code - from ] " followed by a newline; with nothing recorded the result is empty.
            var allAlerts = string.Empty;
            foreach (var exception in allViperExceptions)
                allAlerts += string.Format("[ {0} - {1} - {2} - {3} ] {4}", exception.ErrorName, exception.ErrorMessage, exception.ErrorCode, exception.ErrorFrom, System.Environment.NewLine);

            return allAlerts;
        }

        /// <summary>
        /// Compares the adapters in each active programmer's sockets with the job driver's
        /// AdapterId and lets the user retry, ignore or cancel. Returns true when all passed, or
        /// when the user ignored and some passing programmers remain; returns false on cancel or
        /// when ignoring leaves none. Unreachable programmers are reported, their rows are removed,
        /// and they are left out of the list rebuilt for a retry.
        /// </summary>
        private bool CheckForAdapterMismatch()
        {
            string methodName = MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + MethodInfo.GetCurrentMethod().Name;
            Logger.Debug("++" + methodName);

            // Starts at Retry so the check runs at least once; each pass rebuilds both lists from
            // fresh status reads.
            var result = UiActionResult.Retry;

            while (result == UiActionResult.Retry)
            {
                var programmersWithWrongAdapter = new List<ProgrammerInfoV1>();
                var ignoredProgrammers = new List<ProgrammerInfoV1>();

                var message = string.Empty;
                foreach (var programmer in _activeProgrammers)
                {
                    try
                    {
                        var programmerUrl = string.Format("http://{0}:8080/Programmer", programmer.IpAddress);
                        var address = new EndpointAddress(programmerUrl);
                        // Always a WCF client, whatever the programmer's simulator flag.
                        var programmerClient = new WcfProgrammerClient();
                        var tempProgrammer = programmerClient.Connect(address);
                        var status = tempProgrammer.GetProgrammerStatus(false, true);
                        tempProgrammer.Close();

                        // Only entries with a DutId above 0 count as sockets.
                        var sockets = status.DutStatus.Where(d => d.DutId > 0);

                        // Verify if the programmer has all the drivers sockets
                        // We must have data for all the sockets.
                        if (sockets.Count() == 0 || sockets.All(d => d.AdapterState == AdapterState.Empty))
                        {
                            // A programmer with no sockets, or only empty ones, fails the check.
                            // The listed socket ids are the empty ones, so with no sockets at all
                            // the list is blank.
                            message = string.Format("{0}Programmer '{1}' Socket(s) {2}: please install Adapter {3}\r\n",
                                message,
                                programmer.DisplayName,
                                string.Join(",", sockets.Where(d => d.AdapterState == AdapterState.Empty).Select(d => d.DutId)),
                                RunningJob.Driver.AdapterId);
                            programmersWithWrongAdapter.AddOnce(programmer);
                            continue;
                        }

                        // We must have distinct information for sockets; based upon mock
                        // responses of status, we have a scenario where the programmer contains
                        // duplicate sockets (80 sub-range start 0x00 1GB erase) where the first set
                        // is correct and the second has an invalid adapter id.
                        //
                        // <Socket>
                        /* < DutID > 3 </ DutID >
                         *
                         * < AdapterId > 113311969 </ AdapterId >
                         *
                         * < AdapterState > 1 </ AdapterState >
                         * ...
                         * </ Socket >
                         *
                         * < Socket >
                         *
                         * < DutID > 3 </ DutID >
                         *
                         * < AdapterId > 113311969 </ AdapterId >
                         *
                         * < AdapterState > 0 </ AdapterState >
                         *
                         * ...
                         *
                         *</ Socket >
                         *
                         */
                        var sockets_by_id = from d in status.DutStatus
                                            group d by d.DutId into g
                                            select g;
                        // The duplicate test groups every entry, including DutId 0 and below; any
                        // id seen twice fails the programmer and lists the repeated ids.
                        if (sockets_by_id.Any(d => d.Count() > 1))
                        {
                            message = string.Format("{0}Programmer '{1}' Socket(s) {2}: duplicate information\r\n",
                                message,
                                programmer.DisplayName,
                                string.Join(",", sockets_by_id.Where(d => d.Count() > 1).Select(d => d.Key)));
                            programmersWithWrongAdapter.AddOnce(programmer);
                            continue;
                        }

                        // Verify we have the correct adapter in the sockets.
                        var wrongAdapterSockets = new List<int>(32);
                        foreach (var socket in sockets)
                        {
                            // Disabled DUTs are skipped outside PsvMode; in PsvMode every socket
                            // is checked. An empty socket never counts as wrong here, only an
                            // occupied one with a different adapter id.
                            if ((PresenterMode != PresenterModes.PsvMode) && _disabledDuts.Contains(socket.DutId))
                            {
                                Logger.Debug("Programmer: {0} Skipping disabled DUT{1}", programmer.DisplayName, socket.DutId);
                                continue;
                            }

                            if (socket.AdapterState != AdapterState.Empty && socket.AdapterId != RunningJob.Driver.AdapterId)
                                wrongAdapterSockets.Add(socket.DutId);
                        }

                        // With no wrong socket the programmer goes into ignoredProgrammers, the
                        // list that survives both a retry and an ignore.
                        if (wrongAdapterSockets.Count <= 0)
                        {
                            ignoredProgrammers.AddOnce(programmer);
                            continue;
                        }

                        message = string.Format("{0}Programmer '{1}' Socket(s) {2}: please install Adapter {3}\r\n",
                                message,
                                programmer.DisplayName,
                                string.Join(",", wrongAdapterSockets),
                                RunningJob.Driver.AdapterId);

                        programmersWithWrongAdapter.AddOnce(programmer);
                    }
                    catch (Exception)
                    {
                        // A programmer that cannot be read is reported as a lost connection and
                        // its row removed; it is in neither list, so a retry pass leaves it out of
                        // _activeProgrammers.
                        var errorMessage = string.Format("Error: Unable to contact programmer at: {0}", programmer.IpAddress);
                        var connectionError = new ViperException(PresenterErrorCodes.LostConnection)
                        {
                            ErrorName = "Connection Error",
                            ErrorFrom = programmer.DisplayName,
                            ErrorMessage = errorMessage
                        };
                        this.ShowErrorNotification(connectionError);

                        Logger.Warn(errorMessage);

                        Logger.Debug("Removing {0} from active list due to error during check for adapter mismatch.", programmer.DisplayName);
                        RemoveProgrammerFromList(programmer.IpAddress);
                    }
                }

                // Continue if all programmers had matching adapters
                if (programmersWithWrongAdapter.Count == 0)
                {
                    Logger.Debug("Check for mismatched adapters has completed, proceeding to next execution task.");
                    return true;
                }

                // Handle mismatched adapters; allow programmers to be removed if user allows
                result = (UiActionResult)UiActions.Execute(UiAction.ShowRetryIgnoreCancelDialog, message.TrimEnd());
                // The dialog shows all messages joined, without the final line break; Cancel stops
                // the run without changing the list.
                if (result == UiActionResult.Cancel)
                    return false;

                // Ignore removes the rows of every programmer that failed the check and clears
                // that list; if none passed, the job cannot start.
                if (result == UiActionResult.Ignore)
                {
                    foreach (var programmer in programmersWithWrongAdapter)
                    {
                        Logger.Debug("Removing {0} from active list due to user action (adapter mismatch).", programmer.DisplayName);
                        RemoveProgrammerFromList(programmer.IpAddress);
                    }

                    programmersWithWrongAdapter.Clear();

                    if (ignoredProgrammers.Count == 0)
                    {
                        string errorMessage = "Job could not start because not all requirements were met (Adapter Id Mismatch)";
                        var notReadyUnadaptered = new ViperException(PresenterErrorCodes.JobCannotStart)
                        {
                            ErrorName = "Programmer Error",
                            ErrorFrom = System.Environment.MachineName,
                            ErrorMessage = errorMessage
                        };
                        this.ShowErrorNotification(notReadyUnadaptered);
                        Logger.Warn(errorMessage);
                        return false;
                    }
                }

                // Rebuilt after each dialog pass. On Ignore it holds only passing programmers and
                // the loop ends with true; on Retry it holds both lists and the next pass reads
                // their status again. Example: A passes, B has a wrong adapter and C is
                // unreachable; Retry re-checks A and B, while Ignore goes on with A alone.
                _activeProgrammers = new List<ProgrammerInfoV1>();
                _activeProgrammers.AddRange(ignoredProgrammers);
                _activeProgrammers.AddRange(programmersWithWrongAdapter);
            }

            return true;
        }

        /// <summary>
        /// Returns true when the run must stop over firmware: either the user cancelled, or
        /// versions still differed and the dialog gave an answer other than Retry or Cancel. On
        /// Retry the list is narrowed to the programmers the user picked and compared again.
        /// </summary>
        private bool CheckForFirmwareMismatch()
        {
            FirmwareResult fwCheck = new FirmwareResult(new List<string>(), UiActionResult.Retry); // We want to do at least one iteration of our check.
            bool fwMismatch = false;
            while (fwCheck.Result == UiActionResult.Retry)
            {
                // The reference is the first non-empty version. For versions "", "1.2", "" the
                // first entry is passed over, "1.2" becomes the reference, and the last entry
                // counts as a mismatch.
                string firstProgrammerFirmware = null;

                fwCheck = new FirmwareResult(new List<string>(), UiActionResult.NoResult);

                fwMismatch = false;

                var programmer_firmware_tuple_list = new List<Tuple<string, string>>();

                foreach (var x in _activeProgrammers)
                {
                    if (string.IsNullOrEmpty(firstProgrammerFirmware))
                    {
                        firstProgrammerFirmware = x.FirmwareVersion;
                    }
                    if (x.FirmwareVersion != firstProgrammerFirmware)
                    {
                        fwMismatch = true;
                    }

                    // Display names and versions are gathered for the dialog.
                    programmer_firmware_tuple_list.Add(new Tuple<string, string>(x.DisplayName, x.FirmwareVersion));
                }

                if (fwMismatch)
                {
                    // Without a mismatch no dialog is shown, so the result stays NoResult and the
                    // loop ends with false.
                    fwCheck = (FirmwareResult)UiActions.Execute(UiAction.ShowFirmwareMismatchDialog, programmer_firmware_tuple_list.ToArray());
                }

                // Retry keeps the programmers the dialog returned, looked up by display name. The
                // selection is first set for every active programmer with flag false, then for the
                // chosen ones with flag true, each entry written as "ip,name,flag,simulator;".
                if (fwCheck.Result == UiActionResult.Retry)
                {
                    List<ProgrammerInfoV1> workingList = new List<ProgrammerInfoV1>();
                    var sb = new StringBuilder();

                    foreach (var programmer in fwCheck.Programmers)
                    {
                        var p = _activeProgrammers.FirstOrDefault(x => x.DisplayName == programmer);
                        sb.Append(string.Format("{0},{1},true,{2};", p.IpAddress, p.DisplayName, p.IsSimulator));
                        workingList.Add(p);
                    }

                    var retryProgrammers = sb.ToString();
                    sb.Clear();
                    foreach (var programmer in _activeProgrammers)
                    {
                        sb.Append(string.Format("{0},{1},false,{2};", programmer.IpAddress, programmer.DisplayName, programmer.IsSimulator));
                    }

                    appPresenter.ProgrammerListPresenter.SetSelectedProgrammers(sb.ToString(), true, false);
                    appPresenter.ProgrammerListPresenter.SetSelectedProgrammers(retryProgrammers, true, false);

                    _activeProgrammers = workingList;
                }

                // Cancel reports that the job cannot start and returns true.
                if (fwCheck.Result == UiActionResult.Cancel)
                {
                    string errorMessage = "Job could not start because not all requirements were met (Programmer Firmware Mismatch)";
                    var programmerFirmwareMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Programmer Error",
                        ErrorFrom = System.Environment.MachineName,
                        ErrorMessage = errorMessage
                    };
                    this.ShowErrorNotification(programmerFirmwareMismatch);
                    Logger.Warn(errorMessage);
                    return true;
                }
            }
            return fwMismatch;
        }

        /// <summary>
        /// Decides whether the handler starts a fresh lot or continues an earlier one, using the
        /// job ini written by the launcher. Returns true to go on, fresh or continued, and false
        /// when the launcher is missing or the dialog answers neither Yes nor No. Every fresh-run
        /// path calls PrepareForNewAHRunInstance first.
        /// </summary>
        private bool CheckForContinueJob()
        {
            var methodName = MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + MethodInfo.GetCurrentMethod().Name;
            Logger.Debug("++" + methodName);

            if (_AHLauncher == null)
            {
                Logger.Error("AH needs to be initialized before calling this method.");
                return false;
            }

            if (!File.Exists(_AHLauncher.JobIniFile))
            {
                Logger.Debug("JobIni file not found, proceeding with new run instance.");
                this.PrepareForNewAHRunInstance();
                return true;
            }

            var jobFile = new IniParser(File.ReadAllText(_AHLauncher.JobIniFile));

            // Only a Status1 value containing "Storno" leads to the continue question; a missing
            // file, a missing status or any other status starts fresh.
            var status = jobFile.GetProperty("Job", "Status1");
            if (string.IsNullOrEmpty(status))
            {
                Logger.Debug(_AHLauncher.JobIniFile + " does not contain the Status1 entry.");
                this.PrepareForNewAHRunInstance();
                return true;
            }

            if (!status.Contains("Storno"))
            {
                Logger.Debug(_AHLauncher.JobIniFile + " does not contain the Storno entry.");
                this.PrepareForNewAHRunInstance();
                return true;
            }

            // The part count is ChipsToDo from the job's lot file, named by the upper-cased job
            // name plus .Lot; it falls back to the ini's Amount when the lot file is missing or
            // has no value.
            var chipAmountLotFile = jobFile.GetProperty("Job", "Amount");

            var lotFile = string.Empty;
            IniParser lotParser = null;
            string chipsPerLot = string.Empty;
            try
            {
                lotFile = Path.Combine(_AHLauncher.ExecutableFolder, "lot", RunningJob.Name.ToUpper() + ".Lot");
                lotParser = new IniParser(File.ReadAllText(lotFile));
                chipsPerLot = lotParser.GetProperty("LotInfo", "ChipsToDo");
            }
            catch (Exception)
            {
                Logger.Error("Lot file for job '{0}' not found", RunningJob.Name);
            }

            var chipAmount = string.IsNullOrEmpty(chipsPerLot) ? chipAmountLotFile : chipsPerLot;

            // Parts processed is the first run of digits in the status, so a status such as
            // "Storno 120 of 500" gives 120.
            var regex = new Regex(@"(\d+)");
            var match = regex.Match(status);
            var partsProcessedString = match.Value;

            int partsProcessedInt;
            int chipAmountInt;
            // Both numbers must parse, or the run starts fresh. Example: 600 processed against an
            // amount of 500 starts fresh, while 120 against 500 goes on to the dialog.
            if (int.TryParse(partsProcessedString, out partsProcessedInt) && int.TryParse(chipAmount, out chipAmountInt))
            {
                // Force new run if the previous run contains more parts processed than our current run
                // This indicates that the user updated the quantity in the UI.
                if (partsProcessedInt > chipAmountInt)
                {
                    Logger.Debug("The previous completed run, {0}, exceeds the amount specified by the user, {1}; treating this as a new run.", partsProcessedInt, chipAmountInt);
                    this.PrepareForNewAHRunInstance();
                    return true;
                }
            }
            else
            {
                Logger.Warn("Could not parse the job data properly; treating this as a new run.");
                this.PrepareForNewAHRunInstance();
                return true;
            }

            // The dialog receives "amount;processed". No starts fresh, Yes continues, and any
            // other answer cancels the launch.
            var result = (UiActionResult)UiActions.Execute(UiAction.ContinueJobDialog, string.Format("{0};{1}", chipAmount, partsProcessedString.Trim()));
            switch (result)
            {
                case UiActionResult.No:
                    this.PrepareForNewAHRunInstance();
                    break;

                case UiActionResult.Yes:
                    // Continuing needs the handler's own ini in the executable folder; when it is
                    // missing, a FileNotFoundException propagates out of this method and out of
                    // LaunchAH.
                    var file = Path.Combine(_AHLauncher.ExecutableFolder, "WinAH400.ini");
                    if (!File.Exists(file))
                        throw new FileNotFoundException(file + " not found");

                    // The first line starting with "Amount" in the job ini is set to the amount
                    // shown in the dialog. TakeWhile counts the lines before it, so a count equal
                    // to the line total means no such line exists. A failed write is only logged.
                    var fileText = File.ReadAllLines(_AHLauncher.JobIniFile).ToList();
                    var index = fileText.TakeWhile(line => !line.StartsWith("Amount")).Count();
                    if (index >= fileText.Count)
                        Logger.Warn("Did not find the Amount tag in " + _AHLauncher.JobIniFile);
                    else
                        fileText[index] = "Amount=" + chipAmount;

                    try
                    {
                        File.WriteAllLines(_AHLauncher.JobIniFile, fileText);
                    }
                    catch (Exception e)
                    {
                        Logger.WarnException("Failed updating " + _AHLauncher.JobIniFile, e);
                    }

                    // In the handler's ini the first line starting with "Continue" becomes
                    // "Continue=TRUE", found the same way; again a failed write is only logged.
                    fileText = new List<string>(File.ReadAllLines(file).ToList());
                    index = fileText.TakeWhile(line => !line.StartsWith("Continue")).Count();
                    if (index >= fileText.Count)
                        Logger.Warn("Did not find the CONTINUE tag in " + file);
                    else
                        fileText[index] = "Continue=TRUE";

                    try
                    {
                        File.WriteAllLines(file, fileText);
                    }
                    catch (Exception e)
                    {
                        Logger.WarnException("Failed updating " + file, e);
                    }

                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sorts the active programmers by FPGA state against the job's FpgaId: ready to continue,
        /// updateable, or undetermined. While some are updateable, it asks the update presenter to
        /// update them and checks again. When every programmer is ready it returns them; when
        /// undetermined ones remain and none is updateable, a dialog decides: Ignore goes on with
        /// the ready ones and any other answer returns an empty list. Results are filtered from
        /// _activeProgrammers by IP.
        /// </summary>
        private IEnumerable<ProgrammerInfoV1> CheckForFpgaMismatch()
        {
            var methodName = MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + MethodInfo.GetCurrentMethod().Name;
            Logger.Debug("++" + methodName);

            var currentProg = new List<ProgrammerInfoV1>(_activeProgrammers);
            FpgaInformation fpgaControlInformation;
            while (true)
            {
                fpgaControlInformation = new FpgaInformation();
                foreach (var programmer in currentProg)
                {
                    // Verify presence on the network
                    bool? isUp = Utils.NetworkManager.CanPing(programmer.IpAddress);
                    // A programmer that does not answer a ping, or whose ping result is unknown,
                    // is undetermined without being contacted.
                    if (null == isUp || false == isUp)
                    {
                        fpgaControlInformation.Undetermined.Add(programmer.IpAddress);
                        continue;
                    }

                    try
                    {
                        var programmerUrl = string.Format("http://{0}:8080/Programmer", programmer.IpAddress);
                        var address = new EndpointAddress(programmerUrl);
                        var programmerClient = new WcfProgrammerClient();
                        var tempProgrammer = programmerClient.Connect(address);

                        if (tempProgrammer.VersionWrapper.FpgaId == null)
                        {
                            if (RunningJob.Driver.AlgoVersioning.FpgaId.Equals("eMMC_Std") &&
                                tempProgrammer.VersionWrapper.SystemVersion.CompareTo("1.0.2.3") <= 0)
                            {
                                fpgaControlInformation.AddToContinueWith(programmer.IpAddress, "eMMC_Std");
                            }
                            else
                            {
                                fpgaControlInformation.AddToUndetermined(programmer.IpAddress, RunningJob.Driver.AlgoVersioning.FpgaId, "Unknown");
                            }
                        }
                        else if (!RunningJob.Driver.AlgoVersioning.FpgaId.Equals(tempProgrammer.VersionWrapper.FpgaId))
                        {
                            // Determine if we can update
                            if (tempProgrammer.VersionWrapper.FpgaIds.Contains(RunningJob.Driver.AlgoVersioning.FpgaId))
                            {
                                // A different FPGA counts as updateable only when the programmer
                                // lists the job's id among its available FpgaIds.
                                fpgaControlInformation.AddToUpdateable(programmer.IpAddress, RunningJob.Driver.AlgoVersioning.FpgaId, tempProgrammer.VersionWrapper.FpgaId);
                            }
                            else
                            {
                                fpgaControlInformation.AddToUndetermined(programmer.IpAddress, RunningJob.Driver.AlgoVersioning.FpgaId, tempProgrammer.VersionWrapper.FpgaId);
                            }
                        }
                        else
                        {
                            fpgaControlInformation.AddToContinueWith(programmer.IpAddress, RunningJob.Driver.AlgoVersioning.FpgaId);
                        }

                        tempProgrammer.Close();
                    }
                    catch (Exception)
                    {
                        // Any failure while reading versions makes the programmer undetermined
                        // with no current id.
                        fpgaControlInformation.AddToUndetermined(programmer.IpAddress, RunningJob.Driver.AlgoVersioning.FpgaId, null);
                    }
                }

                // We are fine to proceed.
                if (fpgaControlInformation.Updateable.Count() <= 0 && fpgaControlInformation.Undetermined.Count() <= 0)
                    return _activeProgrammers.Where(p => fpgaControlInformation.ContinueWithProgrammers.Contains(p.IpAddress)).ToList();

                // Nothing can be updated; let the user decide how to proceed.
                if (fpgaControlInformation.Updateable.Count() <= 0)
                    break;

                // The update presenter gets the job's FPGA id and the updateable IPs joined with
                // ";", and returns the IPs to look at again. The next pass checks only active
                // programmers in that list, and its results alone decide what is returned.
                var currentList = appPresenter.ProgrammerUpdatePresenter.UpdateFpga(RunningJob.Driver.AlgoVersioning.FpgaId, string.Join(";", fpgaControlInformation.Updateable.Select(f => f)));
                currentProg = new List<ProgrammerInfoV1>(_activeProgrammers.Where(p => currentList.Contains(p.IpAddress)).ToList());
            }

            var result = (UiActionResult)UiActions.Execute(UiAction.FpgaMismatchDialog, fpgaControlInformation);
            if (result == UiActionResult.Ignore)
            {
                return _activeProgrammers.Where(p => fpgaControlInformation.ContinueWithProgrammers.Contains(p.IpAddress)).ToList();
            }
            else
            {
                Logger.Debug("User cancelled execution following FPGA check.");
                return new List<ProgrammerInfoV1>();
            }
        }

        /// <summary>
        /// Looks for a running process whose name contains the given text, using case-sensitive
        /// String.Contains. A match sets an error status naming its process id and returns true.
        /// </summary>
        private bool CheckForRunningProcess(string processName)
        {
            var processlist = new List<Process>(Process.GetProcesses());
            Process p = processlist.SingleOrDefault(x => x.ProcessName.Contains(processName));
            if (p != null)
            {
                var message = string.Format("Handler software is already running (Process Id {0}); cannot continue.", p.Id);
                appPresenter.StatusText = message;
                Logger.Error(message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears what an earlier handler session left for this job: the .lot and .img files in the
        /// lot folder, and the .stx and .txt files in the stat and report folders under the drive
        /// root of the executable folder. It then writes a new job ini through the launcher.
        /// </summary>
        private void PrepareForNewAHRunInstance()
        {
            var methodName = MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + MethodInfo.GetCurrentMethod().Name;
            Logger.Debug("++" + methodName);

            FileManager.DeleteFile(Path.Combine(_AHLauncher.ExecutableFolder, "lot", RunningJob.Name + ".lot"));
            FileManager.DeleteFile(Path.Combine(_AHLauncher.ExecutableFolder, "lot", RunningJob.Name + ".img"));
            // Path.GetPathRoot gives an empty string for a relative folder, in which case C:\ is
            // used.
            var root = Path.GetPathRoot(_AHLauncher.ExecutableFolder);
            if (string.IsNullOrEmpty(root))
            {
                Logger.Debug("Could not determine root path of AH, defaulting to C:");
                root = @"C:\";
            }

            FileManager.DeleteFile(Path.Combine(root, @"optsrvr\Machine1\stat", RunningJob.Name + ".stx"));
            FileManager.DeleteFile(Path.Combine(root, @"optsrvr\Machine1\report", RunningJob.Name + ".txt"));
            _AHLauncher.CreateJobIni();
        }

        /// <summary>
        /// Collects every versioning error for one programmer rather than stopping at the first;
        /// StartJob turns each into a notification and an empty result lets the start go on. Only
        /// non-simulator programmers are checked.
        /// </summary>
        private IEnumerable<ViperFault> CheckVersioning(IProgrammerService tempProgrammer, string programmerName)
        {
            var methodName = MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + MethodInfo.GetCurrentMethod().Name;
            Logger.Debug("++" + methodName);

            List<ViperFault> programmerExceptions = new List<ViperFault>();

            // An exception anywhere in this block adds one generic versioning error and skips the
            // block's remaining checks; the FPGA checks after it still run.
            try
            {
                // Check the algorithm against the firmware's algorithm constraint
                if (tempProgrammer.VersionWrapper.AlgorithmConstraint.FullVersion() > RunningJob.Driver.AlgoVersioning.BuildVersion.FullVersion())
                {
                    string errorMessage = string.Format(
                        "This Algorithm (V{0}) is not supported by the current Programmer Firmware (V{1}).  Please update the algorithm (or backrev Programmer Firmware).",
                        RunningJob.Driver.AlgoVersioning.BuildVersion.FullVersion(), 
                        tempProgrammer.VersionWrapper.AlgorithmConstraint.FullVersion());
                    var algorithmVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(algorithmVersionMismatch));
                    Logger.Warn(errorMessage);
                }

                // Check the Programmer Firmware vs the Driver minimum
                if (tempProgrammer.VersionWrapper.FirmwareVersion.FullVersion() < "1.0.0.22".FullVersion())
                {
                    string errorMessage = string.Format(
                        "JobRunner not compatible with Programmer Firmware (V{0}).  Please update Programmer Firmware to V{1} or newer.",
                        tempProgrammer.VersionWrapper.FirmwareVersion.FullVersion(),
                        "1.0.0.22".FullVersion());
                    var firmware = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(firmware));
                    Logger.Warn(errorMessage);
                }

                // Besides the fixed minimum above, the driver sets its own minimum firmware, and
                // both errors can be reported together.
                if (tempProgrammer.VersionWrapper.FirmwareVersion.FullVersion() < RunningJob.Driver.AlgoVersioning.MinFirmwareVersion.FullVersion())
                {
                    string errorMessage = string.Format(
                        "This Algorithm requires a Programmer Firmware of V{0} or higher.  The current Programmer Firmware is V{1}",
                        RunningJob.Driver.AlgoVersioning.MinFirmwareVersion.FullVersion(),
                        tempProgrammer.VersionWrapper.FirmwareVersion.FullVersion());
                    var firmware = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(firmware));
                    Logger.Warn(errorMessage);
                }

                // Each hardware part (main board, interposer, cache module) is compared with the
                // driver's minimum for that part.
                if (tempProgrammer.VersionWrapper.MainBoardVersion.FullVersion() < RunningJob.Driver.AlgoVersioning.MinHardwareConstraints.MinMainBoardVersion.FullVersion())
                {
                    string errorMessage = string.Format(
                        "This Algorithm is not compatible with the Programmer Hardware Configuration.  Please contact Data I/O Support.  Mainboard: {0} vs. {1}",
                        tempProgrammer.VersionWrapper.MainBoardVersion.FullVersion(),
                        RunningJob.Driver.AlgoVersioning.MinHardwareConstraints.MinMainBoardVersion.FullVersion());
                    var algorithmVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(algorithmVersionMismatch));
                    Logger.Warn(errorMessage);
                }

                if (tempProgrammer.VersionWrapper.InterposerVersion.FullVersion() < RunningJob.Driver.AlgoVersioning.MinHardwareConstraints.MinInterposerVersion.FullVersion())
                {
                    string errorMessage = string.Format(
                        "This Algorithm is not compatible with the Programmer Hardware Configuration.  Please contact Data I/O Support.  Interposer: {0} vs. {1}",
                        tempProgrammer.VersionWrapper.InterposerVersion.FullVersion(),
                        RunningJob.Driver.AlgoVersioning.MinHardwareConstraints.MinInterposerVersion.FullVersion());
                    var algorithmVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(algorithmVersionMismatch));
                    Logger.Warn(errorMessage);
                }

                if (tempProgrammer.VersionWrapper.CacheModuleVersion.FullVersion() < RunningJob.Driver.AlgoVersioning.MinHardwareConstraints.MinCacheModuleVersion.FullVersion())
                {
                    string errorMessage = string.Format(
                        "This Algorithm is not compatible with the Programmer Hardware Configuration.  Please contact Data I/O Support.  Cache: {0} vs. {1}",
                        tempProgrammer.VersionWrapper.CacheModuleVersion.FullVersion(),
                        RunningJob.Driver.AlgoVersioning.MinHardwareConstraints.MinCacheModuleVersion.FullVersion());
                    var algorithmVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(algorithmVersionMismatch));
                    Logger.Warn(errorMessage);
                }

                var totalProgrammingBytes = this.SumRangeDataTotals(this.RunningJob.Ranges.ToArray());
                // Data size is compared in whole MiB by integer division by 0x100000 (1,048,576):
                // 3,221,225,472 bytes is 3072 and fails against a capacity of 2048. The remainder
                // is dropped, so 2048 MiB plus a few bytes still passes a capacity of 2048.
                if (((UInt64)totalProgrammingBytes / 0x100000) > tempProgrammer.VersionWrapper.CacheCapacity)
                {
                    string errorMessage = string.Format(
                        "The selected Job Package’s Data Size: {0} MBytes is greater than the Programmer Cache Module’s capacity: {1} MBytes.  Please contact Data I/O Support.",
                        (UInt64)totalProgrammingBytes / 0x100000,
                        tempProgrammer.VersionWrapper.CacheCapacity);
                    var algorithmVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(algorithmVersionMismatch));
                    Logger.Warn(errorMessage);
                }

                // The driver's service date is parsed from text; a parse failure goes to this
                // block's catch and becomes the generic versioning error.
                var driverDate = DateTime.Parse(RunningJob.Driver.AlgoVersioning.AnnualProgrammerService);
                if (tempProgrammer.VersionWrapper.ApsDate < driverDate)
                {
                    string errorMessage = string.Format("License date ({0}) is not sufficient to run this Algorithm ({1})", tempProgrammer.VersionWrapper.ApsDate, driverDate);
                    var licenseDateProblem = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(licenseDateProblem));
                    Logger.Warn(errorMessage);
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Exception during versioning check on " + programmerName;
                var algorithmVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                {
                    ErrorName = "Versioning Error",
                    ErrorFrom = programmerName,
                    ErrorMessage = errorMessage
                };
                programmerExceptions.Add(ViperFault.ToViperFault(algorithmVersionMismatch));
                Logger.WarnException(errorMessage, e);
            }

            // Do the FPGA separately - to ease regression testing
            try
            {
                // Only the FPGA catalog is checked here. A missing FPGA id is accepted for
                // eMMC_Std jobs, and a current FPGA equal to the job's but missing from the
                // programmer's catalog is an error. A different current FPGA is not an error here;
                // CheckForFpgaMismatch deals with it later.
                if (tempProgrammer.VersionWrapper.FpgaId == null)
                {
                    if (RunningJob.Driver.AlgoVersioning.FpgaId.Equals("eMMC_Std"))
                    {
                        Logger.Info("Programmer, {0}, does not contain the FPGA catalog; defaulting to eMMC_Std.", programmerName);
                    }
                    else
                    {
                        string errorMessage = string.Format("Programmer, {0}, does not have the FPGAId ({1}) necessary to run this job, please update the firmware.", programmerName, RunningJob.Driver.AlgoVersioning.FpgaId);
                        var fpgaVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                        {
                            ErrorName = "Versioning Error",
                            ErrorFrom = programmerName,
                            ErrorMessage = errorMessage
                        };
                        programmerExceptions.Add(ViperFault.ToViperFault(fpgaVersionMismatch));
                        Logger.Warn(errorMessage);
                    }
                }
                else if (RunningJob.Driver.AlgoVersioning.FpgaId.Equals(tempProgrammer.VersionWrapper.FpgaId) && !tempProgrammer.VersionWrapper.FpgaIds.Contains(RunningJob.Driver.AlgoVersioning.FpgaId))
                {
                    string errorMessage = string.Format("Programmer, {0}, does not have the FPGA ({1}) required by this job, please update the firmware.", programmerName, RunningJob.Driver.AlgoVersioning.FpgaId);
                    var fpgaVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                    {
                        ErrorName = "Versioning Error",
                        ErrorFrom = programmerName,
                        ErrorMessage = errorMessage
                    };
                    programmerExceptions.Add(ViperFault.ToViperFault(fpgaVersionMismatch));
                    Logger.Warn(errorMessage);
                }
            }
            catch (Exception e)
            {
                string errorMessage = string.Format("Could not determine FPGA Id on {0}, please update the firmware.", programmerName);
                var fpgaVersionMismatch = new ViperException(PresenterErrorCodes.JobCannotStart)
                {
                    ErrorName = "Versioning Error",
                    ErrorFrom = programmerName,
                    ErrorMessage = errorMessage
                };
                programmerExceptions.Add(ViperFault.ToViperFault(fpgaVersionMismatch));
                Logger.WarnException(errorMessage, e);
            }

            return programmerExceptions;
        }

        /// <summary>
        /// Runs the same socket checks as CheckForAdapterMismatch but only raises notifications:
        /// there is no dialog, no row removal and no change to _activeProgrammers. Programmers
        /// without adapters or with duplicate socket data each get a NoAdaptersDetected
        /// notification, and unreachable ones a LostConnection notification. All wrong-adapter
        /// sockets go into one AdapterMismatch notification, which LaunchAH dismisses after the
        /// handler exits.
        /// </summary>
        private void NotifyOnAdapterMismatch()
        {
            var methodName = MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + MethodInfo.GetCurrentMethod().Name;
            Logger.Debug("++" + methodName);

            string msg = string.Empty;
            foreach (var programmer in _activeProgrammers)
            {
                try
                {
                    var programmerUrl = string.Format("http://{0}:8080/Programmer", programmer.IpAddress);
                    var address = new EndpointAddress(programmerUrl);
                    var programmerClient = new WcfProgrammerClient();
                    var tempProgrammer = programmerClient.Connect(address);
                    var status = tempProgrammer.GetProgrammerStatus(false, true);
                    tempProgrammer.Close();
                    var sockets = status.DutStatus.Where(d => d.DutId > 0);

                    // Verify if the programmer has all the drivers sockets
                    // We must have data for all the sockets.
                    if (sockets.Count() == 0 || sockets.All(d => d.AdapterState == AdapterState.Empty))
                    {
                        var errorMessage = string.Format(
                            "Programmer '{0}': No adapters detected, please insert Adapter {1} or uncheck the programmer.",
                            programmer.DisplayName,
                            RunningJob.Driver.AdapterId);
                        var noAdapters = new ViperException(PresenterErrorCodes.NoAdaptersDetected)
                        {
                            ErrorName = "Programmer Error",
                            ErrorFrom = programmer.DisplayName,
                            ErrorMessage = errorMessage
                        };
                        ShowErrorNotification(noAdapters);
                        Logger.Warn(errorMessage);
                        continue;
                    }

                    // We must have distinct information for sockets; based upon mock
                    // responses of status, we have a scenario where the programmer contains
                    // duplicate sockets (80 sub-range start 0x00 1GB erase) where the first set
                    // is correct and the second has an invalid adapter id.
                    //
                    // <Socket>
                    /* < DutID > 3 </ DutID >
                     *
                     * < AdapterId > 113311969 </ AdapterId >
                     *
                     * < AdapterState > 1 </ AdapterState >
                     * ...
                     * </ Socket >
                     *
                     * < Socket >
                     *
                     * < DutID > 3 </ DutID >
                     *
                     * < AdapterId > 113311969 </ AdapterId >
                     *
                     * < AdapterState > 0 </ AdapterState >
                     *
                     * ...
                     *
                     *</ Socket >
                     *
                     */
                    var sockets_by_id = from d in status.DutStatus
                                        group d by d.DutId into g
                                        select g;
                    if (sockets_by_id.Any(d => d.Count() > 1))
                    {
                        var errorMessage = string.Format(
                            "Programmer '{0}': Duplicate Dut information from the programmer; Retry or uncheck the programmer.",
                            programmer.DisplayName);
                        var noAdapters = new ViperException(PresenterErrorCodes.NoAdaptersDetected)
                        {
                            ErrorName = "Programmer Error",
                            ErrorFrom = programmer.DisplayName,
                            ErrorMessage = errorMessage
                        };
                        ShowErrorNotification(noAdapters);
                        Logger.Warn(errorMessage);
                        continue;
                    }

                    // Verify that programmer has the correct adapter id.
                    var wrongAdapterSockets = new List<int>(32);
                    foreach (var socket in sockets)
                    {
                        // Same PsvMode rule as in the dialog check: disabled DUTs are skipped only
                        // outside PsvMode.
                        if ((PresenterMode != PresenterModes.PsvMode) && _disabledDuts.Contains(socket.DutId))
                        {
                            Logger.Debug("Programmer: {0} Skipping disabled DUT{1}", programmer.DisplayName, socket.DutId);
                            continue;
                        }

                        if (socket.AdapterState != AdapterState.Empty && socket.AdapterId != RunningJob.Driver.AdapterId)
                            wrongAdapterSockets.Add(socket.DutId);
                    }

                    if (wrongAdapterSockets.Count <= 0)
                        continue;

                    msg = string.Format("{0}Programmer '{1}' Socket(s) {2}: please install Adapter {3}\r\n",
                        msg,
                        programmer.DisplayName,
                        string.Join(",", wrongAdapterSockets),
                        RunningJob.Driver.AdapterId);
                }
                catch (Exception)
                {
                    var errorMessage = string.Format("Error: Unable to contact programmer at: {0}", programmer.IpAddress);
                    var connectionError = new ViperException(PresenterErrorCodes.LostConnection)
                    {
                        ErrorName = "Connection Error",
                        ErrorFrom = programmer.DisplayName,
                        ErrorMessage = errorMessage
                    };
                    this.ShowErrorNotification(connectionError);

                    Logger.Warn(errorMessage);
                }
            }

            if (string.IsNullOrEmpty(msg))
                return;

            var alert = new ViperException(PresenterErrorCodes.AdapterMismatch)
            {
                ErrorName = "Programmer Error",
                ErrorFrom = System.Environment.MachineName,
                ErrorMessage = msg.TrimEnd()
            };
            this.ShowErrorNotification(alert);

            Logger.Warn(msg.TrimEnd());
        }

        /// <summary>
        /// Writes one XML summary of the run's rows and adds it to a per-driver archive under the
        /// local application data folder, in year, month and day subfolders. A row is included only
        /// if it has a programmer, both a DUT and a cache status from the runner, and a selected
        /// job with a driver; a row missing any of these, or one that throws, is left out. The job
        /// id and driver id of the last row processed name the files.
        /// </summary>
        private void SaveJobMetrics()
        {
            var metrics = new XElement("Metrics");
            string jobId = string.Empty;
            ulong algoId = 0;
            foreach (var programmerPresenter in ProgrammersWithMetrics)
            {
                try
                {
                    if (programmerPresenter.Programmer == null)
                        continue;

                    // DutStatus metric, providing the programmer speed
                    var sockMetric = jobRunner.GetProgrammerStatus(programmerPresenter.Programmer, false);
                    if (null == sockMetric)
                        continue;

                    // Cache metric, providing the cache program speed
                    var cacheMetric = jobRunner.GetProgrammerStatus(programmerPresenter.Programmer, true);
                    if(null == cacheMetric)
                        continue;

                    // The job comes from the current selection in the view, not from RunningJob.
                    var job = appPresenter.SelectedJobPresenter.GetSelectedJob();
                    if (null == job) continue;
                    
                    jobId = job.JobId;

                    if (null == job.Driver) continue;

                    algoId = job.Driver.DriverId;
                    var driverIdComponents = new DriverIdComponents(algoId);

                    if (null == driverIdComponents) continue;

                    var metric = new XElement(
                        "ProgrammerMetric",
                        new XElement("AlgoDriverId", algoId),
                        new XElement("AlgoVersion", driverIdComponents.FormattedVersion),                        
                        new XElement("DataProcessed", programmerPresenter.DataProcessed),
                        new XElement("DevicePackage", job.Driver.DevicePackage),
                        new XElement("Duration", programmerPresenter.Duration.TotalMilliseconds),
                        new XElement("JobGuid", jobId),
                        new XElement("JobName", job.Name),
                        new XElement("Manufacturer", job.Driver.Manufacturer.Name),
                        new XElement("NetworkSpeed", sockMetric.NetworkSpeed),
                        new XElement("OperationsEnd", programmerPresenter.EndTime),
                        new XElement("OperationsStart", programmerPresenter.StartTime),
                        new XElement("OverallSpeed", programmerPresenter.OverallSpeed),
                        new XElement("DeviceMenuName", job.Driver.DeviceMenuName),
                        new XElement("SerialNumber", programmerPresenter.Programmer.SerialNumber),
                        new XElement("ProgrammerIp", programmerPresenter.Programmer.IpAddress),
                        new XElement("Speed", programmerPresenter.Speed),
                        new XElement("TotalBytes", programmerPresenter.TotalBytes));

                    // Operations for progress
                    var operations = new List<XElement>();
                    foreach (var operation in programmerPresenter.Operations)
                    {
                        var operationMetric = new XElement(
                            "OperationMetric",
                            new XElement("Duration", operation.TimeSpent.TotalMilliseconds),
                            new XElement("Id", operation.Id),
                            new XElement("Name", operation.Name),
                            new XElement("Speed", operation.Speed));

                        operations.Add(operationMetric);
                    }
                    metric.Add(new XElement("OperationMetrics", operations));

                    var sockets = new List<XElement>();
                    // Rows with download progress get both cache and job times. Without a recorded
                    // cache start, the job's own start and end stand in for the cache times;
                    // otherwise the job start is taken as the cache start.
                    if (programmerPresenter.CachePercentComplete != 0.0)
                    {
                        if (programmerPresenter.CacheStartTime == DateTime.MinValue)
                        {
                            metric.Add(new XElement("CacheEnd", programmerPresenter.EndTime));
                            metric.Add(new XElement("CacheStart", programmerPresenter.StartTime));
                            metric.Add(new XElement("JobEnd", programmerPresenter.EndTime));
                            metric.Add(new XElement("JobStart", programmerPresenter.StartTime));
                        }
                        else
                        {
                            metric.Add(new XElement("CacheEnd", programmerPresenter.CacheEndTime));
                            metric.Add(new XElement("CacheStart", programmerPresenter.CacheStartTime));
                            metric.Add(new XElement("JobEnd", programmerPresenter.EndTime));
                            metric.Add(new XElement("JobStart", programmerPresenter.CacheStartTime));
                        }

                        // The download socket entry uses DutStatus[0] and its first operation,
                        // with the time between cache start and cache end and the cache metric's
                        // byte count.
                        var dutForCacheMetrics = sockMetric.DutStatus[0];

                        if (null != dutForCacheMetrics && dutForCacheMetrics.Operations.Count > 0)
                        {
                            var operationForCache = dutForCacheMetrics.Operations[0];

                            var syncTime = programmerPresenter.CacheEndTime.Subtract(
                                programmerPresenter.CacheStartTime);

                            var socketMetric = new XElement(
                                "SocketMetric",
                                new XElement("Duration", syncTime.TotalMilliseconds),
                                new XElement("OperationIndex", operationForCache.OperationIndex),
                                new XElement("OperationName", "Download"),
                                new XElement("PostRegionDuration", dutForCacheMetrics.PostRegion.Duration.TotalMilliseconds),
                                new XElement("PreRegionDuration", dutForCacheMetrics.PreRegion.Duration.TotalMilliseconds),
                                new XElement("RegionIndex", operationForCache.RegionIndex),
                                new XElement("SocketId", dutForCacheMetrics.DutId),
                                new XElement("Status", dutForCacheMetrics.DutState),
                                new XElement("TotalBytes", cacheMetric.TotalBytes));

                            sockets.Add(socketMetric);
                        }
                    }
                    else
                    {
                        metric.Add(new XElement("JobEnd", programmerPresenter.EndTime));
                        metric.Add(new XElement("JobStart", programmerPresenter.StartTime));
                    }

                    // Each DUT's displayed status text is mapped back to a DutState (idle, busy,
                    // cont, pass and fail by name, anything else as Idle). DUTs without an entry
                    // in the DUT status are skipped.
                    foreach (var socket in programmerPresenter.Duts)
                    {
                        var currentSocket = sockMetric.DutStatus.SingleOrDefault(d => d.DutId == socket.Id);

                        if (null != currentSocket)
                        {
                            var status = DutState.Idle;
                            switch (socket.Status.ToLowerInvariant())
                            {
                                case "idle":
                                    status = DutState.Idle;
                                    break;

                                case "busy":
                                    status = DutState.Busy;
                                    break;

                                case "cont":
                                    status = DutState.Continue;
                                    break;

                                case "pass":
                                    status = DutState.Pass;
                                    break;

                                case "fail":
                                    status = DutState.Fail;
                                    break;
                            }

                            // With no operations yet, each DUT gets one placeholder entry of zeros
                            // under the name "Unknown".
                            if (programmerPresenter.Operations.Count == 0)
                            {
                                var socketMetric = new XElement(
                                    "SocketMetric",
                                    new XElement("Duration", 0),
                                    new XElement("OperationIndex", 0),
                                    new XElement("OperationName", "Unknown"),
                                    new XElement("PostRegionDuration", 0),
                                    new XElement("PreRegionDuration", 0),
                                    new XElement("RegionIndex", 0),
                                    new XElement("SocketId", socket.Id),
                                    new XElement("Status", status),
                                    new XElement("TotalBytes", 0));

                                sockets.Add(socketMetric);
                            }
                            else
                            {
                                foreach (var operation in programmerPresenter.Operations)
                                {
                                    ViperException e = null;

                                    // For a failed DUT, the error code comes from the first
                                    // recorded alert from this programmer whose message contains
                                    // "Dut <id>:"; without one, 0 is written.
                                    if(status == DutState.Fail)
                                        e = allViperExceptions.FirstOrDefault(error => error.ErrorFrom.Equals(programmerPresenter.Programmer.DisplayName) && error.ErrorMessage.Contains("Dut " + socket.Id + ":"));

                                    if(null == currentSocket 
                                        || null == currentSocket.Operations
                                        || 0 == currentSocket.Operations.Count)
                                    {
                                        var socketMetric = new XElement(
                                            "SocketMetric",
                                            new XElement("Duration", 0),
                                            new XElement("ErrorCode", null == e ? 0 : e.ErrorCode),
                                            new XElement("OperationIndex", 0),
                                            new XElement("OperationName", operation.Name),
                                            new XElement("PostRegionDuration", 0),
                                            new XElement("PreRegionDuration", 0),
                                            new XElement("RegionIndex", 0),
                                            new XElement("SocketId", socket.Id),
                                            new XElement("Status", status),
                                            new XElement("TotalBytes", 0));

                                        sockets.Add(socketMetric);
                                    }
                                    else
                                    {
                                        var opName = operation.Name;
                                        // Otherwise one entry is written for each of the DUT's
                                        // operations whose resolved name equals the displayed
                                        // operation's name.
                                        var relevantDutStatuses = currentSocket.Operations.Where(o => programmerPresenter.GetOperationName(o.RegionIndex, o.OperationIndex).Equals(opName));
                                        foreach (var relevantDutStatus in relevantDutStatuses)
                                        {
                                            var socketMetric = new XElement(
                                                "SocketMetric",
                                                new XElement("Duration", relevantDutStatus.Duration.TotalMilliseconds),
                                                new XElement("ErrorCode", null == e ? 0 : e.ErrorCode),
                                                new XElement("OperationIndex", relevantDutStatus.OperationIndex),
                                                new XElement("OperationName", operation.Name),
                                                new XElement("PostRegionDuration", currentSocket.PostRegion.Duration.TotalMilliseconds),
                                                new XElement("PreRegionDuration", currentSocket.PreRegion.Duration.TotalMilliseconds),
                                                new XElement("RegionIndex", relevantDutStatus.RegionIndex),
                                                new XElement("SocketId", currentSocket.DutId),
                                                new XElement("Status", status),
                                                new XElement("TotalBytes", relevantDutStatus.BytesExecuted));

                                            sockets.Add(socketMetric);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Sockets for progress
                    metric.Add(new XElement("SocketMetrics", sockets));
                    metrics.Add(metric);
                }
                catch (Exception e)
                {
                    Logger.DebugException("Exception while collecting programmer data.", e);
                }
            }
            // Nothing is written when no row produced data.
            if(!metrics.HasElements)
            {
                Logger.Debug("No programmer data retrieved.");
                return;
            }

            var xmlDoc = new XElement("JobMetricSummary", metrics);
            var doc = new XDocument(xmlDoc);

            var folderPath = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data_I_O", "LumenXMetrics", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd") });
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            // The loose XML is named by the time of day plus the job id when known; the archive is
            // named by driver id with the .statpkg extension.
            string filename = DateTime.Now.ToString("HHmmss") + (string.IsNullOrEmpty(jobId) ? string.Empty : ("." + jobId)) + ".xml";
            string filepath = Path.Combine(folderPath, filename);
            doc.Save(filepath);

            string archiveFile = algoId + ".statpkg";
            string archiveFilePath = Path.Combine(folderPath, archiveFile);
            try
            {
                // An existing archive gets the new document from memory, renamed with
                // ten-thousandths of a second if the name is already taken; a new archive is built
                // from the file on disk. The loose XML is deleted only after the archive step
                // succeeds, so a failure leaves it in the folder.
                if (File.Exists(archiveFilePath)) //append to existing file
                {
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        doc.Save(memStream);
                        memStream.Seek(0, SeekOrigin.Begin);

                        using (var archive = new SevenZipArchiveFactory().ExtractArchive(archiveFilePath))
                        {
                            if (archive.ContainsEntry(filename))
                            {
                                filename = DateTime.Now.ToString("HHmmss.ffff") + (string.IsNullOrEmpty(jobId) ? string.Empty : ("." + jobId)) + ".xml";
                            }

                            archive.AddFileToExistingArchive(archiveFilePath, filename, memStream);
                        }
                    }
                }
                else //create new file
                {
                    using (var archive = new SevenZipArchiveFactory().CreateArchive())
                    {
                        archive.AddEntry(filename, filepath, false);
                        using (var stream = new FileStream(archiveFilePath, FileMode.OpenOrCreate))
                            archive.Save(stream);
                    }
                }

                if (File.Exists(filepath))
                    File.Delete(filepath);
            }
            catch (Exception e)
            {
                Logger.DebugException("Failed to save metrics file in archive.", e);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml.Serialization;
using AlbeRo.Viper.Data;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.DriverManagement.Mapper;
using AlbeRo.Viper.HostTools;
using AlbeRo.Viper.ProgrammerCommunications;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerCommunications.CUdp;
using AlbeRo.Viper.ProgrammerCommunications.Tcp;
using AlbeRo.Viper.ProgrammerCommunications.TcpData;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
using AlbeRo.Viper.ProgrammerInterface;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.Security;
using AlbeRo.Viper.UI.Service;
using AlbeRo.Viper.UI.Service.Provider.SQLite;
using AlbeRo.Viper.Versioning;
using AlbeRo.Viper.WpfPresenter.DesignData;
using AlbeRo.Viper.WpfPresenter.JobProgress;
using Utils;
using Utils.Parsers;
using ViperExceptions;

namespace AlbeRo.Viper.WpfPresenter
{
    ///<summary>
    /// This class represents the PresentationModel version of the MV-PM (Model-View-Presentation) pattern.
    ///</summary>
    [CLSCompliant(false)]
    public class JobRunnerPresenter : PresenterBase
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        protected static readonly AlbeRo.Logger.DAIOLogger Logger = AlbeRo.Logger.DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The UI Dispatcher to execute UI operations on
        /// </summary>
        public Dispatcher UiDispatcher { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is in a faulted state.
        /// </summary>
        public bool IsFaultedState { get; private set; }

        /// <summary>
        /// The application name.
        /// </summary>
        public const string AppName = "LumenX";

        /// <summary>
        /// The cancellation token source for running jobs.
        /// </summary>
        private CancellationTokenSource _cancelToken;

        /// <summary>
        /// The wait event for the data providers.
        /// </summary>
        private static AutoResetEvent fileWatcherEvent;

        /// <summary>
        /// The watcher of the job directory.
        /// </summary>
        private FileSystemWatcher jobFileWatcher;

        /// <summary>
        /// The job runner used for the current job.
        /// </summary>
        private IJobRunner _jobRunner;

        /// <summary>
        /// Creates a new instance of the <see cref="JobRunnerPresenter"/> class.
        /// </summary>
        protected JobRunnerPresenter()
        {
            // The event starts unsignalled. CheckProgrammerInfo sets it when its loop exits, and
            // CancelBackgroundWorkers waits on it, one Set releasing one wait.
            _workerDoneEvent = new AutoResetEvent(false);
            // All notifiers are created here so they exist before the public constructor assigns
            // any property through them.
            selectedJobPresenter = new ChangeNotifier<SingleJobPresenter>(() => SelectedJobPresenter, NotifyAction);
            logText = new ChangeNotifier<string>(() => LogText, NotifyAction);
            statusText = new ChangeNotifier<string>(() => StatusText, NotifyAction);
            licenseStatusText = new ChangeNotifier<string>(() => LicenseStatusText, NotifyAction);
            isBusy = new ChangeNotifier<bool>(() => IsBusy, NotifyAction);
            displayProgressBar = new ChangeNotifier<bool>(() => DisplayProgressBar, NotifyAction);
            showOverallSpeed = new ChangeNotifier<bool>(() => ShowOverallSpeed, NotifyAction);
            selectedPresenterMode = new ChangeNotifier<int>(() => SelectedPresenterMode, NotifyAction);
            _licenseText = new ChangeNotifier<string>(() => LicenseText, NotifyAction);
            _changeLog = new ChangeNotifier<string>(() => ChangeLog, NotifyAction);
            _showArchivedJobs = new ChangeNotifier<bool>(() => ShowArchivedJobs, NotifyAction);
            _showReadyArchivedJobs = new ChangeNotifier<bool>(() => ShowReadyArchivedJobs, NotifyAction);
            pluginsPresenter = new ChangeNotifier<PluginsOptionsPresenter>(() => PluginsPresenter, NotifyAction);
            diagnosticsPresenter = new ChangeNotifier<DiagnosticsPresenter>(() => DiagnosticsPresenter, NotifyAction);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="JobRunnerPresenter"/> class.
        /// </summary>
        /// <param name="jobDirectory">The job directory.</param>
        /// <param name="dispatcher">The UI Dispatcher.</param>
        /// <param name="showLog">Show log action</param>
        /// <param name="serviceEndpoint">The NamedPipe endpoint to be used to register services. Defaults to IndexingDefault.</param>
        public JobRunnerPresenter(string jobDirectory, Dispatcher dispatcher, Action<string> showLog, string serviceEndpoint = "net.pipe://localhost/IndexingDefault/Default")
            : this()
        {
            this.UiDispatcher = dispatcher;
            this.ShowLog = showLog;

            // RunJobInternal replaces this source for each run. JobProgressPresenter receives this
            // first one at construction, while each StartJob call receives the current one.
            _cancelToken = new CancellationTokenSource();
            this.JobIndexDirectory = jobDirectory;
            this.ProgrammerIndexDirectory = "C:\\LumenX";
            this.AlgorithmIndexDirectory = string.Empty;

            // Settings must be loaded before EnabledDuts copies UserSettings.EnabledDuts.
            UserSettings.Load();
            EnabledDuts = new ObservableCollection<bool>(UserSettings.EnabledDuts);
            NotificationHelper = new NotificationHelper();
            NotificationPresenter = new NotificationPresenter(this);
            CurrentAHPresenter = new AHPresenter();

            this.ArchiveFactory = new SevenZipArchiveFactory();

            // Runs before anything reads Version. If the version cannot be parsed, Version keeps
            // its previous value.
            SetVersioning();

            this.SqLiteProvider = new SqLiteProvider(this.JobIndexDirectory, this.AlgorithmIndexDirectory, this.ProgrammerIndexDirectory);
            // DirectoryPresenter must exist before CreateJobService and StartJobFileWatcher, which
            // both read its JobDirectory.
            DirectoryPresenter = new DirectoryPresenter(this, jobDirectory);
            JobList = new ObservableCollection<JobInfo>();

            this.InternalProgrammerProvider = this.SqLiteProvider;
            this.InternalProgrammingJobProvider = this.SqLiteProvider;

            // The packager is shared by JobService, the selected job presenter and
            // ExternalJobPackager, so it must be built before them.
            var driverExtractor = new DriverExtractor(ArchiveFactory, new DSAXmlValidator());
            this.InternalJobPackager = new JobPackager(this.ArchiveFactory, driverExtractor);
            this.InternalJobService = new JobService(this.InternalJobPackager, this.InternalProgrammingJobProvider);
            // This creates InternalJobLoader and JobLoaderBackgroundWorker. CheckJobIndex and the
            // file watcher both use them, so it must run before those start.
            CreateJobService();

            this.SelectedJobPresenter = new SingleJobPresenter(this.InternalJobPackager, this.ConfigurationAccessLevel, dispatcher);
            this.ProgrammerListPresenter = new ProgrammerListPresenter(this, this.SqLiteProvider, ShowLog);
            this.JobProgressPresenter = new JobProgressPresenter(this, _cancelToken);
            this.DiagnosticsPresenter = new DiagnosticsPresenter(this);
            this.TcpDataSender = new TcpDataSender("203.0.113.10");
            this.SimSenderReceiver = new ViperLocalData();
            this.ProgrammerUpdatePresenter = new ProgrammerUpdatePresenter(this);

            // Runs on a thread pool task until JobLoaderBackgroundWorker has cancellation pending.
            // It rereads that property on each pass, so it follows the worker that UpdateJobIndex
            // creates.
            Task.Factory.StartNew(CheckJobIndex);

            ProgrammerBackgroundWorker = new BackgroundWorker();
            ProgrammerBackgroundWorker.DoWork += CheckProgrammerInfo;
            ProgrammerBackgroundWorker.WorkerSupportsCancellation = true;

            // Started only after ProgrammerListPresenter and JobProgressPresenter exist, since the
            // polling loop reads both.
            ProgrammerBackgroundWorker.RunWorkerAsync();

            // Must follow CreateJobService, because the watcher handler uses InternalJobLoader.
            StartJobFileWatcher();
            LoadOpenSourceLicenses();
            LoadChangeLog();
            // PluginsPresenter stays null until this line.
            PluginsPresenter = new PluginsOptionsPresenter();

            Logger.Debug("JobRunnerPresenter Loaded");
        }

        /// <summary>
        /// Create job loading background worker
        /// </summary>
        private void CreateJobService()
        {
            // Replaces both the loader and the loader worker. The worker's DoWork is bound to this
            // loader instance, so a loader assigned to the property afterwards is not the one the
            // worker runs.
            InternalJobLoader = new JobListLoader(this.DirectoryPresenter.JobDirectory, InternalJobService);
            JobLoaderBackgroundWorker = new BackgroundWorker();
            JobLoaderBackgroundWorker.DoWork += InternalJobLoader.LoadJobList;
            // When RunWorkerAsync is called from the UI thread, BackgroundWorker raises this
            // handler back on that thread, where it changes JobList.
            JobLoaderBackgroundWorker.RunWorkerCompleted += JobLoaderBackgroundWorkerWorkCompleted;
            JobLoaderBackgroundWorker.WorkerSupportsCancellation = true;
        }


        /// <summary>
        /// Start watching for changes in every ViperJobDirectory
        /// </summary>
        private void StartJobFileWatcher()
        {
            // The event starts signalled so the first file event can pass. Each handler holds it
            // while reloading, so file events are processed one at a time. The field is static and
            // is replaced on every call.
            fileWatcherEvent = new AutoResetEvent(true);
            var fsw = new FileSystemWatcher(this.DirectoryPresenter.JobDirectory);
            this.jobFileWatcher = fsw;

            // All events will indicate something has been changed
            FileSystemEventHandler eh = (s, e) =>
            {
                try
                {
                    fileWatcherEvent.WaitOne();
                    
                    // Setting FilesChanged forces IndexJobs in LoadJobList; without it the loader
                    // only queries the existing index.
                    InternalJobLoader.FilesChanged = true;
                    // Null arguments leave the loader's remembered filter unchanged, so the
                    // current search is kept.
                    InternalJobLoader.LoadJobList(null, null);

                    UpdateJobList();
                }
                catch (Exception)
                {
                    // Errors are logged and swallowed so later file events are still handled. The
                    // finally block releases the event either way.
                    Logger.Error("Error indexing file");
                }
                finally
                {
                    fileWatcherEvent.Set();
                }
            };

            // Only Created and Deleted are subscribed, so renames and in-place edits do not
            // trigger this handler. The watcher covers only the top level of the job directory.
            fsw.Deleted += eh;
            fsw.Created += eh;
            fsw.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Loads license information.
        /// </summary>
        protected void LoadOpenSourceLicenses()
        {
            var licenseEnglish = string.Format(Path.Combine("Help", "License", "en-US.xaml"));
            var licenseCurrent =
                string.Format(Path.Combine("Help", "License", CultureInfo.CurrentCulture.Name + ".xaml"));

            try
            {
                // For example, culture "de-DE" reads Help\License\de-DE.xaml relative to the
                // working directory. Any failure falls back to en-US.
                LicenseText = File.ReadAllText(licenseCurrent);
            } 
            catch(Exception)
            {
                string errMsg;
                string result;
                // If the English file is missing too, the text becomes empty.
                if (File.Exists(licenseEnglish))
                {
                    errMsg = string.Format("Error loading license '{0}'. Loading default {1}", licenseCurrent, licenseEnglish);
                    result = File.ReadAllText(licenseEnglish);
                }
                else
                {
                    errMsg = string.Format("Error loading license '{0}'", licenseCurrent);
                    result = string.Empty;
                }

                Logger.Error(errMsg);
                LicenseText = result;
            }
        }

        /// <summary>
        /// Loads ChangeLog information.
        /// </summary>
        protected void LoadChangeLog()
        {
            var changeLogEng = string.Format(Path.Combine("Help", "ChangeLog", "en-US.xaml"));
            var changeLogCurrent =
                string.Format(Path.Combine("Help", "ChangeLog", CultureInfo.CurrentCulture.Name + ".xaml"));

            try
            {
                // This uses the same culture-then-English fallback as the license text.
                ChangeLog = File.ReadAllText(changeLogCurrent);
            }
            catch (Exception)
            {
                string errMsg;
                string result;
                if (File.Exists(changeLogEng))
                {
                    errMsg = string.Format("Error loading change log '{0}'. Loading default {1}", changeLogCurrent, changeLogEng);
                    result = File.ReadAllText(changeLogEng);
                }
                else
                {
                    errMsg = string.Format("Error loading change log '{0}'", changeLogCurrent);
                    result = string.Empty;
                }

                Logger.Error(errMsg);
                ChangeLog = result;
            }
        }

        /// <summary>
        /// Sets the versioning.
        /// </summary>
        protected void SetVersioning()
        {
            try
            {
                Assembly self = Assembly.GetExecutingAssembly();
                Version = Regex.Match(self.FullName, @"\d+\.\d+\.\d+\.\d+").ToString().FullVersion();
            }
            catch (Exception fault)
            {
                Logger.DebugException("Could not determine version.", fault);
            }

            // ReSharper disable once UseStringInterpolation
            Logger.Info("Viper PC Client {0}", Version.ToString());
        }

        protected string IndexDirectory
        {
            get;
            set;
        }

        protected string JobIndexDirectory
        {
            get;
            set;
        }

        protected string ProgrammerIndexDirectory
        {
            get;
            set;
        }

        protected string AlgorithmIndexDirectory
        {
            get;
            set;
        }

        #region Fields

        private readonly AutoResetEvent _workerDoneEvent;

        #endregion

        /// <summary>
        /// The change notifier for the plugin presenter.
        /// </summary>
        private ChangeNotifier<PluginsOptionsPresenter> pluginsPresenter;

        /// <summary>
        /// Gets the plugin presenter.
        /// </summary>
        /// <value>The plugin presenter.</value>
        public PluginsOptionsPresenter PluginsPresenter
        {
            get { return this.pluginsPresenter.Value; }
            set { this.pluginsPresenter.Value = value; }
        }

        /// <summary>
        /// The change notifier for the diagnostic presenter.
        /// </summary>
        private ChangeNotifier<DiagnosticsPresenter> diagnosticsPresenter;

        /// <summary>
        /// Gets the diagnostics presenter.
        /// </summary>
        /// <value>The diagnostics presenter.</value>
        public DiagnosticsPresenter DiagnosticsPresenter
        {
            get { return this.diagnosticsPresenter.Value; }
            set { this.diagnosticsPresenter.Value = value; }
        }

        public ProgrammerUpdatePresenter ProgrammerUpdatePresenter { get; protected set; }

        /// <summary>
        /// Gets the current DirectoryPresenter
        /// </summary>
        public DirectoryPresenter DirectoryPresenter { get; protected set; }

        /// <summary>
        /// Gets or sets the SQLite provider.
        /// </summary>
        /// <value>The SQL lite provider.</value>
        protected SqLiteProvider SqLiteProvider { get; set; }

        /// <summary>
        /// Gets the archive factory.
        /// </summary>
        public IArchiveFactory ArchiveFactory { get; private set; }

        /// <summary>
        /// Gets the job packager used internally to read in jobs
        /// </summary>
        protected JobPackager InternalJobPackager { get; set; }

        /// <summary>
        /// Gets the job packager used externally to load jobs
        /// </summary>
        public JobPackager ExternalJobPackager
        {
            get { return this.InternalJobPackager; }
        }

        /// <summary>
        /// Gets or sets the job service for internal use
        /// </summary>
        protected IJobService InternalJobService { get; set; }

        /// <summary>
        /// Gets the programmer provider for internal use
        /// </summary>
        protected IProgrammerProvider InternalProgrammerProvider { get; set; }

        /// <summary>
        /// Gets the job provider for internal use
        /// </summary>
        protected IProgrammingJobProvider InternalProgrammingJobProvider { get; set; }

        /// <summary>
        /// Gets the kind of viper data sender to use
        /// </summary>
        protected IViperDataSender InternalDataSender { get; set; }

        protected UdpDataServer UdpDataServer { get; set; }

        protected TcpDataSender TcpDataSender { get; set; }

        /// <summary>
        /// Local testing emulator for the C Programmer
        /// </summary>
        protected ViperLocalData SimSenderReceiver { get; set; }

        /// <summary>
        /// The change notifier for the currently selected job.
        /// </summary>
        private ChangeNotifier<SingleJobPresenter> selectedJobPresenter;

        /// <summary>
        /// Holds the current selected job
        /// </summary>
        public SingleJobPresenter SelectedJobPresenter
        {
            get { return this.selectedJobPresenter.Value; }
            protected set { this.selectedJobPresenter.Value = value; }
        }

        public AHPresenter CurrentAHPresenter { get; protected set; }

        public ProgrammerListPresenter ProgrammerListPresenter { get; private set; }

        public JobProgressPresenter JobProgressPresenter { get; private set; }

        public NotificationHelper NotificationHelper { get; private set; }

        public NotificationPresenter NotificationPresenter { get; private set; }

        /// <summary>
        /// Gets the JobInfo loader
        /// </summary>
        protected JobListLoader InternalJobLoader { get; set; }

        protected BackgroundWorker JobLoaderBackgroundWorker { get; set; }

        protected BackgroundWorker ProgrammerBackgroundWorker { get; set; }

        /// <summary>
        /// The change notifier for the status text.
        /// </summary>
        private ChangeNotifier<string> statusText;

        /// <summary>
        /// The change notifier for the license status text.
        /// </summary>
        private ChangeNotifier<string> licenseStatusText;

        /// <summary>
        /// The change notifier for the log text.
        /// </summary>
        private ChangeNotifier<string> logText;

        /// <summary>
        /// The change notifier for the busy state.
        /// </summary>
        private ChangeNotifier<bool> isBusy;

        /// <summary>
        /// The change notifier for the progress bar being displayed.
        /// </summary>
        private ChangeNotifier<bool> displayProgressBar;

        /// <summary>
        /// The change notifier for the overall speed being displayed.
        /// </summary>
        private ChangeNotifier<bool> showOverallSpeed;

        /// <summary>
        /// The change notifier for the selected presentation mode.
        /// </summary>
        private ChangeNotifier<int> selectedPresenterMode;

        /// <summary>
        /// The cached presenter mode strings.
        /// </summary>
        private ObservableCollection<string> _presenterModeStrings;

        #region Properties

        /// <summary>
        /// Gets or sets the location of the AH executable.
        /// </summary>
        public string AHExecutableLocation { get; set; }

        /// <summary>
        /// Gets the main window title text.
        /// </summary>
        /// <value>The main window title text.</value>
        public string MainWindowTitleText { get { return "LumenX Job Runner"; } }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public Version Version { get; set; }

        /// <summary>
        /// Gets the version string.
        /// </summary>
        /// <value>The version string.</value>
        public string VersionStr { get { return Version.ToString(); } }

        /// <summary>
        /// Gets or sets the text for the status text area.
        /// </summary>
        /// <value>The text for the status text area.</value>
        public string StatusText
        {
            get { return this.statusText.Value; }
            set { this.statusText.Value = value; }
        }

        /// <summary>
        /// Gets or sets the text for the license status text area.
        /// </summary>
        /// <value>The text for the license status text area.</value>
        public string LicenseStatusText
        {
            get { return this.licenseStatusText.Value; }
            set { this.licenseStatusText.Value = value; }
        }

        /// <summary>
        /// Gets or sets the text for the log text area.
        /// </summary>
        /// <value>The text for the log text area.</value>
        public string LogText
        {
            get { return this.logText.Value; }
            set { this.logText.Value = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is busy.
        /// </summary>
        /// <value><c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
        public bool IsBusy
        {
            get { return this.isBusy.Value; }
            set { this.isBusy.Value = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [display progress bar].
        /// </summary>
        /// <value><c>true</c> if [display progress bar]; otherwise, <c>false</c>.</value>
        public bool DisplayProgressBar
        {
            get { return this.displayProgressBar.Value; }
            set { this.displayProgressBar.Value = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the overall speed is shown.
        /// </summary>
        public bool ShowOverallSpeed
        {
            get
            {
                return this.showOverallSpeed.Value;
            }

            set
            {
                this.showOverallSpeed.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the selected index for the presentation mode.
        /// </summary>
        /// <value>The selected index for the presentation mode.</value>
        public int SelectedPresenterMode
        {
            get { return this.selectedPresenterMode.Value; }
            // The index is cast straight to PresenterModes, so it must equal the enum's underlying
            // value. PresenterModeStrings lists the modes in Enum.GetValues order.
            set
            {
                this.PresenterMode = (PresenterModes)value;
                // The AH presenter is visible only in PsvMode. This requires CurrentAHPresenter,
                // which only the public constructor sets.
                this.CurrentAHPresenter.IsVisible = (this.PresenterMode == PresenterModes.PsvMode);
                // The notifier is updated last, so listeners see PresenterMode and the AH
                // visibility already changed.
                this.selectedPresenterMode.Value = value;
            }
        }

        /// <summary>
        /// Gets the presenter mode strings.
        /// </summary>
        /// <value>The presenter mode strings.</value>
        public ObservableCollection<string> PresenterModeStrings
        {
            get
            {
                // Built once and cached. The enum's description is used when present, otherwise
                // its name.
                if (this._presenterModeStrings == null)
                {
                    // build our list from the enums
                    Array presenterModes = Enum.GetValues(typeof(PresenterModes));
                    this._presenterModeStrings = new ObservableCollection<string>();

                    // get our descriptions, if we have them
                    string s;
                    foreach (var presenterMode in presenterModes)
                    {
                        s = ((Enum)presenterMode).GetDescription();
                        if (string.IsNullOrEmpty(s))
                        {
                            this._presenterModeStrings.Add(presenterMode.ToString());
                        }
                        else
                        {
                            this._presenterModeStrings.Add(s);
                        }

                    }
                }

                return this._presenterModeStrings;
            }
        }

        /// <summary>
        /// The change notifier for the license text.
        /// </summary>
        private ChangeNotifier<string> _licenseText;

        /// <summary>
        /// Gets the license text.
        /// </summary>
        /// <value>The license text.</value>
        public string LicenseText
        {
            get { return this._licenseText.Value; }
            set { this._licenseText.Value = value; }
        }

        /// <summary>
        /// The change notifier for the change log.
        /// </summary>
        private ChangeNotifier<string> _changeLog;

        /// <summary>
        /// Gets the change log text.
        /// </summary>
        /// <value>The change log text.</value>
        public string ChangeLog
        {
            get { return this._changeLog.Value; }
            set { this._changeLog.Value = value; }
        }

        /// <summary>
        /// The change notifier for show archived jobs.
        /// </summary>
        private ChangeNotifier<bool> _showArchivedJobs;

        /// <summary>
        /// Flag to decide if archived jobs should be displayed.
        /// </summary>
        public bool ShowArchivedJobs
        {

            get
            {
                return _showArchivedJobs.Value;
            }
            set
            {
                _showArchivedJobs.Value = value;
            }
        }

        /// <summary>
        /// The change notifier for show ready archived jobs.
        /// </summary>
        private ChangeNotifier<bool> _showReadyArchivedJobs;

        /// <summary>
        /// Flag to determine if only ready archived jobs should be displayed.
        /// </summary>
        public bool ShowReadyArchivedJobs
        {

            get
            {
                return _showReadyArchivedJobs.Value;
            }
            set
            {
                _showReadyArchivedJobs.Value = value;
            }
        }

        /// <summary>
        /// Gets a collection of matching job infos.
        /// </summary>
        public ObservableCollection<JobInfo> JobList { get; protected set; }

        public ObservableCollection<Boolean> EnabledDuts
        {
            get
            {
                // Setting null makes the next read reload the list from UserSettings. Index i
                // stands for socket i + 1, as RunJobInternal numbers them.
                if (this.enabledDuts == null)
                    this.enabledDuts = new ObservableCollection<bool>(UserSettings.EnabledDuts);
                return enabledDuts;
            }
            set
            {
                enabledDuts = value;
            }
        }
        #region Duts Stuff

        private int[] disabledDuts;
        private ObservableCollection<bool> enabledDuts;

        #endregion Duts Stuff
        #endregion

        #region Actions

        /// <summary>
        /// Loads the list of jobs from the index.
        /// </summary>
        /// <param name="filterText">The filter text.</param>
        public void LoadJobList(string filterText)
        {
            // The IsBusy guard prevents a second RunWorkerAsync on a busy worker, which
            // BackgroundWorker rejects with InvalidOperationException. IsBusy is cleared only by
            // the completion handler.
            if (this.IsBusy)
            {
                this.StatusText = "Error: busy, cannot load jobs right now";
                Console.Beep();
                return;
            }
            this.IsBusy = true;
            // The list is emptied at once and refilled only when the worker completes.
            this.JobList.Clear();

            var logMessage = new StringBuilder();
            logMessage.Append("Updating job list using directory: ");
            logMessage.Append(InternalJobLoader.JobDir);

            this.StatusText = logMessage.ToString();

            // The filter travels as the worker argument. A null argument keeps the loader's
            // previous filter, while string.Empty clears it.
            JobLoaderBackgroundWorker.RunWorkerAsync(filterText);
        }

        /// <summary>
        /// Gets the command from the background worker.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void JobLoaderBackgroundWorkerWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Null means indexing failed or never produced a result. IsBusy is reset so a new load
            // can be started.
            if (this.InternalJobLoader.LoadedJobs == null)
            {
                this.StatusText = "Error indexing jobs.";
                Logger.Debug("{0} Close application, remove Jobs.db, and restart application.", this.StatusText);
                this.IsBusy = false;
                return;
            }

            // Active jobs are always listed; other jobs are listed only by the two toggles below.
            // A job ready for programming can reach both AddOnce calls.
            foreach (var job in InternalJobLoader.LoadedJobs)
            {
                if (job.ArchiveMode == ArchiveMode.Active)
                {
                    JobList.AddOnce(job);
                }
                else
                {
                    if (this.ShowArchivedJobs && job.ArchiveMode != ArchiveMode.Active)
                    {
                        this.JobList.AddOnce(job);
                    }
                    if (this.ShowReadyArchivedJobs && job.ArchiveMode == ArchiveMode.ReadyForProgramming)
                    {
                        this.JobList.AddOnce(job);
                    }
                }
            }

            if (JobList.Count > 0)
            {
                StatusText = "Job list updated.";
            }
            else
            {
                StatusText = "Job(s) not found.";
                Console.Beep();
            }

            IsBusy = false;
        }

        /// <summary>
        /// Selects the job by work order name.
        /// </summary>
        /// <param name="JobName">Job name.</param>
        public object SelectJobByJobName(string JobName)
        {
            //I wouldn't mind this being a list, just in case of several copies of a filter.
            var filterJob = JobList.FirstOrDefault(j => j.JobName.Equals(JobName, StringComparison.OrdinalIgnoreCase));
                
            //Return null if there is no match or the selection did not actually select.
            if(!SelectJobByItem(filterJob))
                return null;

            // The JobInfo is returned only when SelectJobByItem succeeded. An unknown name passes
            // null, which that method rejects.
            return filterJob;
        }

        /// <summary>
        /// Selects the job by index.
        /// </summary>
        /// <param name="index">Index of a single job item.</param>
        public bool SelectJobByIndex(int index)
        {
            // Any negative index returns false. An index at or past the list's end throws from the
            // collection.
            return index <= -1 ? SelectJobByItem(null) : SelectJobByItem(JobList[index]);
        }

        /// <summary>
        /// Select a job by a single job item.
        /// </summary>
        /// <param name="selectedJob">Single job item to be passed in.</param>
        public bool SelectJobByItem(object selectedJob = null)
        {

            // Null, a non-JobInfo object or an empty JobId returns false and leaves the selection
            // unchanged.
            if (selectedJob == null)
            {
                return false;
            }

            var jobInfo = selectedJob as JobInfo;
            if (jobInfo != null && !string.IsNullOrEmpty(jobInfo.JobId))
            {
                // The full job is loaded on every call, even for the job already selected, because
                // the version check below needs it.
                var job = this.InternalJobLoader.LoadFullJob(jobInfo.JobId);
                if (job.MinRuntimeVersion < "1.0.0.15".FullVersion())
                {
                    string errMsg = string.Format("Job minimum version {0} not supported.", job.MinRuntimeVersion);
                    this.StatusText = errMsg;
                    var fault =
                        new ViperException(PresenterErrorCodes.UnsupportedJob,
                                                string.Format("{0} Minimum version required: {1}", errMsg, Version));
                    this.NotificationPresenter.AddNewNotification(fault);
                    return false;
                }

                // The job presenter is reset only when the selection actually changes, so
                // reselecting the current job keeps its state.
                if (!SelectedJobPresenter.IsJobSelected || job.JobId != SelectedJobPresenter.JobId)
                {
                    SelectedJobPresenter.SetNewProgrammingJob(job);
                    SelectedJobPresenter.SetIsReadOnlyFlag();
                    SelectedJobPresenter.SetIsDescriptionReadOnlyFlag();
                }

                // Runs on every successful selection. It reads SelectedJobPresenter.FilePath, so
                // it must follow the update above.
                this.LoadAHSettingsFromJob();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the job index.
        /// </summary>
        public void ClearJobIndex()
        {
            JobList.Clear();
        }

        /// <summary>
        /// Updates the job index.
        /// </summary>
        /// <param name="filterText">Filter text.</param>
        public virtual bool UpdateJobIndex(string filterText)
        {
            // A null or empty result means the directory is usable; otherwise the result is the
            // message shown.
            var result = CheckNewDirectoryForError(DirectoryPresenter.NewJobDirectory);
                
            if(string.IsNullOrEmpty(result))
            {
                DirectoryPresenter.JobDirectory = DirectoryPresenter.NewJobDirectory;

                InternalJobLoader.JobDir = DirectoryPresenter.JobDirectory;
                JobIndexDirectory = InternalJobLoader.JobDir;

                // The old provider is disposed and every Internal provider reference is moved to
                // the new one, so none keeps the disposed instance.
                SqLiteProvider.Dispose();
                SqLiteProvider = new SqLiteProvider(JobIndexDirectory, AlgorithmIndexDirectory, ProgrammerIndexDirectory);
                this.InternalProgrammerProvider = this.SqLiteProvider;
                this.InternalProgrammingJobProvider = this.SqLiteProvider;

                // The job service is rebuilt so loads query the provider for the new directory.
                InternalJobService = new JobService(this.InternalJobPackager, this.SqLiteProvider);

                InternalJobLoader = new JobListLoader(DirectoryPresenter.JobDirectory, InternalJobService);
                // This replaces the loader created on the previous line, and also the loader
                // worker. CheckJobIndex rereads both properties, so it moves to them.
                CreateJobService();
                // The watcher is re-pointed rather than recreated, so its handlers stay attached.
                this.jobFileWatcher.Path = DirectoryPresenter.JobDirectory;

                this.ClearJobIndex();
                // If a load is already running, LoadJobList only sets an error status. This method
                // still returns true.
                this.LoadJobList(filterText);

                return true;
            }
            else
            {
                StatusText = result;
                return false;
            }
        }

        /// <summary>
        /// Cancels the background workers.
        /// </summary>
        public void CancelBackgroundWorkers()
        {
            // Returns when the worker is not running, because then nothing would set
            // _workerDoneEvent and the wait below would never end.
            if (this.ProgrammerBackgroundWorker == null || !this.ProgrammerBackgroundWorker.IsBusy)
            {
                return;
            }

            try
            {
                // Cancel the programmer check
                this.ProgrammerBackgroundWorker.CancelAsync();
                // Blocks the caller until the poll loop exits. The loop checks cancellation only
                // between its 5 s sleep and a polling round, so the wait can last about 5 s or
                // longer.
                this._workerDoneEvent.WaitOne();
                Logger.Debug("Canceled ProgrammerBackgroundWorker");
            }
            catch (Exception fault)
            {
                Logger.DebugException("Could not cancel the background worker.", fault);
            }
        }

        /// <summary>
        /// Restarts the background workers.
        /// </summary>
        public void RestartBackgroundWorkers()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is busy, hence the
            // IsBusy check.
            if (this.ProgrammerBackgroundWorker == null || this.ProgrammerBackgroundWorker.CancellationPending ||  this.ProgrammerBackgroundWorker.IsBusy)
            {
                return;
            }

            try
            {
                this.ProgrammerBackgroundWorker.RunWorkerAsync();
                Logger.Debug("Restarted ProgrammerBackgroundWorker");
            }
            catch (Exception fault)
            {
                Logger.DebugException("Could not restart the background worker.", fault);
            }
        }

        /// <summary>
        /// Polls the status of the non-simulated programmers until cancelled.
        /// </summary>
        private void CheckProgrammerInfo(object sender, DoWorkEventArgs e)
        {
            while (!ProgrammerBackgroundWorker.CancellationPending)
            {
                // The sleep comes first, so the first poll happens 5 s after the worker starts.
                Thread.Sleep(5000);

                // Polling is skipped while a job runs or a job list load is in progress.
                if (!JobProgressPresenter.IsRunning && !IsBusy && !ProgrammerBackgroundWorker.CancellationPending)
                {
                    // Simulators are never polled. Parallel.ForEach returns only when every
                    // programmer is done, so one round lasts as long as the slowest programmer.
                    // The body runs on pool threads.
                    var filter = this.ProgrammerListPresenter.ProgrammerList.Where(p => !p.IsSimulator);
                    Parallel.ForEach(filter, p =>
                    {
                        // A null ping result counts as no contact. Such programmers are marked
                        // without any service call, and UpdateProgrammer is not called for them.
                        if (NetworkManager.CanPing(p.IpAddress) != true)
                        {
                            p.State = "No Contact";
                            p.FirmwareVersion = string.Empty;
                            return;
                        }

                        // Every service call in this class uses the same address form: port 8080,
                        // path /Programmer.
                        string baseAddress = string.Format("http://{0}:8080/Programmer", p.IpAddress);
                        var endpointAddress = new EndpointAddress(baseAddress);
                        IProgrammerClient client = new WcfProgrammerClient();
                        IProgrammerService service = client.Connect(endpointAddress);
                        try
                        {
                            // A busy programmer keeps its previous state, and UpdateProgrammer is
                            // not called for it.
                            if (service.IsBusy)
                            {
                                WcfHelper.Close(service);
                                return;
                            }
                            
                            var programmerStatus = service.GetProgrammerStatus(false, false);
                            p.State = programmerStatus.GetProgrammerStateForDisplay();
                            p.FirmwareVersion = service.VersionWrapper.FirmwareVersion;
                            p.SerialNumber = service.VersionWrapper.SerialNumber;
                        }
                        catch (Exception)
                        {
                            // Any failure marks the programmer Unavailable, but the service is
                            // still closed and the row updated below.
                            p.State = "Unavailable";
                            p.FirmwareVersion = string.Empty;
                        }

                        WcfHelper.Close(service);
                        this.ProgrammerListPresenter.UpdateProgrammer(p, false);

                    });
                }
            }

            //Used to ensure that the thread is ending properly before restarts
            this._workerDoneEvent.Set();
            // This runs after the event is set, so a waiter may already be running when it logs.
            Logger.Debug("CheckProgrammerInfo has stopped.");
        }

        /// <summary>
        /// Polls the job index for changes until job loading is cancelled.
        /// </summary>
        private void CheckJobIndex()
        {
            // Poll runs before the sleep, so the first check is immediate. Only cancellation of
            // the loader worker (DbgCancelJobLoading) ends this loop.
            while (!JobLoaderBackgroundWorker.CancellationPending)
            {
                if (InternalJobLoader.Poll())
                {
                    UpdateJobList();
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Brings JobList in line with the loader's LoadedJobs by JobId, removing and adding only
        /// the differences.
        /// </summary>
        protected void UpdateJobList()
        {
            JobInfo[] newJobs;
            JobInfo[] deletedJobs;

            // The job list belongs to the UI thread, so the whole comparison is redone there.
            if (this.UiDispatcher != null && !this.UiDispatcher.CheckAccess())
            {
                // The job list belongs to the UI thread: compare it and change it there
                this.UiDispatcher.Invoke(new Action(this.UpdateJobList));
                return;
            }

            Console.WriteLine(@"Job list updated!");
            if (InternalJobLoader.LoadedJobs == null)
            {
                // When nothing is loaded, no job is removed.
                newJobs = JobList.ToArray();
                deletedJobs = new JobInfo[0];
            }
            else
            {
                // Jobs are compared by JobId only. For example, a list {A, B} and loaded {B, C}
                // give new {C} and deleted {A}. A job whose other fields changed under the same id
                // keeps its old entry.
                newJobs = InternalJobLoader.LoadedJobs.Except(JobList, new KeyComparer<JobInfo, string>(x => x.JobId)).ToArray();
                deletedJobs = JobList.Except(InternalJobLoader.LoadedJobs, new KeyComparer<JobInfo, string>(x => x.JobId)).ToArray();
            }
    
            // Removals happen before additions.
            var action = new Action(() =>
            {
                foreach (var deletedJob in deletedJobs)
                {
                    JobList.Remove(deletedJob);
                }
                JobList.AddMultiple(newJobs);
            });

            if (this.UiDispatcher != null)
            {
                this.UiDispatcher.Invoke(action);
            }
            else
            {
                // we just do this for the unit test, not a valid use case scenario
                action.Invoke();
            }
        }

        /// <summary>
        /// Method is called to know if the save notes button is valid
        /// </summary>
        /// <returns><c>True</c> or <c>false</c></returns>
        public bool CanSaveNotes()
        {
            if (SelectedJobPresenter.IsJobSelected && SelectedJobPresenter.IsDirty && !JobProgressPresenter.IsRunning)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the notes to the disk.
        /// </summary>
        /// <param name="filterText">Filter text.</param>
        public void SaveNotes(string filterText = null)
        {
            if (SelectedJobPresenter.IsJobSelected)
            {
                StatusText = string.Empty;
                SelectedJobPresenter.SaveOperatorNotes();
                // The selected job is reindexed so the reloaded list shows the saved notes.
                this.InternalProgrammingJobProvider.IndexJob(JobMapper.ToJobInfo(SelectedJobPresenter.GetSelectedJob() as ProgrammingJob));
                ClearJobIndex();
                LoadJobList(filterText ?? string.Empty);
            }
            //this past check is here because getting the job list can fail; therefore, don't notify if we failed getting the job list
            else if (InternalJobLoader.LoadedJobs != null && InternalJobLoader.LoadedJobs.Count() > 0)
            {
                StatusText = "Please select a job before saving.";
                Console.Beep();
            }
            else if (InternalJobLoader.LoadedJobs == null)
            {
                StatusText = "Warning: there are no jobs in the current job directory, go to Settings -> Settings for more information.";
                Console.Beep();
            }
        }

        /// <summary>
        /// Clears old job progress metrics.
        /// </summary>
        public void ClearOldJobProgress(bool forceClear = false)
        {
            // Metrics of the job that ran are kept while it is still selected, unless forceClear
            // is set. The empty check comes first, so RunningJob is read only when metrics exist.
            if (JobProgressPresenter.ProgrammersWithMetrics.Count <= 0 || (SelectedJobPresenter.JobId == JobProgressPresenter.RunningJob.JobId && !forceClear))
                return;

            JobProgressPresenter.ProgrammersWithMetrics.Clear();
        }

        /// <summary>
        /// Checks that the run job button should be enabled
        /// </summary>
        /// <returns><c>True</c> can run the job; otherwise if cannot run the job; otherwise, <c>false</c></returns>
        public bool CanRunJob()
        {
            if (SelectedJobPresenter.IsJobSelected && !JobProgressPresenter.IsRunning)
            {
                return true;
            }
            return false;
        }

        protected void RunJobInternal(RunType runType)
        {
            // A fresh source per run, so a cancelled earlier run does not cancel this one.
            // DbgSystemHalt cancels the current source.
            _cancelToken = new CancellationTokenSource();

            // Collects the 1-based numbers of disabled sockets. For example, EnabledDuts [true,
            // false, true, false] gives [2, 4], and all enabled gives an empty array.
            var duts = Enumerable.Range(1, EnabledDuts.Count).Where(i => !EnabledDuts[i - 1]).ToArray();
            
            if (SelectedJobPresenter.GetSelectedJob() == null)
            {
                StatusText = "Error: No job selected!";
                Console.Beep();
                return;
            }

            // A job needing a newer runtime than this client is refused.
            if (Version < SelectedJobPresenter.GetSelectedJob().MinRuntimeVersion)
            {
                StatusText =
                    string.Format(
                        "This Job (V{0}) is not compatible with the current version of JR/JC (V{1}). Please update your version of JR/JC (or recreate the job at this older version).",
                        SelectedJobPresenter.GetSelectedJob().MinRuntimeVersion, Version);
                Logger.Warn(StatusText);
                Console.Beep();
                return;
            }

            // Mode and AH location are copied even when a check below ends the run.
            JobProgressPresenter.PresenterMode = PresenterMode;
            JobProgressPresenter.AHExecutableLocation = AHExecutableLocation;
            if (PresenterMode == PresenterModes.PsvMode)
            {
                // In PsvMode the chosen package file must exist on disk.
                if (string.IsNullOrEmpty(CurrentAHPresenter.Package) || !File.Exists(CurrentAHPresenter.Package))
                {
                    StatusText = "Please select a package!";
                    Logger.Warn(StatusText);
                    return;
                }
                JobProgressPresenter.CurrentAHSettings = CurrentAHPresenter.CurrentSettings;
            }

            var localProgrammerList = ProgrammerListPresenter.GetSelectedProgrammerList();
			
            var simulatorProgrammerList = ProgrammerListPresenter.GetSelectedSimulatorList();
            
            if (ProgrammerListPresenter.ProgrammerList.Count == 0)
            {
                StatusText = "Please add a programmer; go to Settings on the Settings menu!";
                Console.Beep();
                return;
            }

            if (localProgrammerList.Count == 0 && simulatorProgrammerList.Count == 0)
            {
                StatusText = "Please select a programmer!";
                Console.Beep();
                return;
            }

            // Real programmers and simulators cannot be mixed in one run.
            if (localProgrammerList.Count > 0 & simulatorProgrammerList.Count > 0)
            {
                StatusText = "Please select all programmers or all simulators but not both!";
                Console.Beep();
                return;
            }

            if (localProgrammerList.Count > 0)
            {
                // Real programmers receive a CUdpDataServer; simulators receive SimSenderReceiver
                // for both of its parameters.
                _jobRunner = JobRunner.CreateRealJobRunner(NotificationHelper, ArchiveFactory, new CUdpDataServer(), _cancelToken);
                this.JobProgressPresenter.StartJob(_jobRunner, SelectedJobPresenter.GetSelectedJob(), localProgrammerList.ToArray(), runType, duts, _cancelToken);
            }
            else if (simulatorProgrammerList.Count > 0)
            {
                //this what the simulator connection expects, send this list
                _jobRunner = JobRunner.CreateSimJobRunner(NotificationHelper, ArchiveFactory, SimSenderReceiver, SimSenderReceiver, _cancelToken, false);
                this.JobProgressPresenter.StartJob(_jobRunner, SelectedJobPresenter.GetSelectedJob(), simulatorProgrammerList.ToArray(), runType, duts, _cancelToken);
            }
        }

        /// <summary>
        /// Runs the job.
        /// </summary>
        public void RunJob()
        {
            this.RunJobInternal(RunType.CacheAndRun);
        }

        /// <summary>
        /// Debugs the read device.
        /// </summary>
        public void DbgReadDevice()
        {
            this.RunJobInternal(RunType.ReadFromDevice);
        }

        /// <summary>
        /// Debugs the stream device.
        /// </summary>
        public void DbgStreamDevice()
        {
            this.RunJobInternal(RunType.StreamFromIndex);
        }

        /// <summary>
        /// Debugs the load cache.
        /// </summary>
        public void DbgLoadCache()
        {
            this.RunJobInternal(RunType.CopyToCache);
        }

        /// <summary>
        /// Debugs the run from cache.
        /// </summary>
        public void DbgRunFromCache()
        {
            this.RunJobInternal(RunType.CacheAndRun);
        }

        /// <summary>
        /// Delete a single selected job.
        /// </summary>
        /// <param name="selectedJob">Single job item to be processed.</param>
        public void DbgDeleteSelectedJob(int selectedJob)
        {
            // Any negative index goes to the object overload with null, which does nothing. An
            // index at or past the list's end throws.
            if (selectedJob > -1)
            {
                DbgDeleteSelectedJob(JobList[selectedJob]);
                return;
            }

            DbgDeleteSelectedJob();
        }

        /// <summary>
        /// Delete a single selected job.
        /// </summary>
        /// <param name="selectedJob">Single job item to be processed.</param>
        public void DbgDeleteSelectedJob(object selectedJob = null)
        {
            if (selectedJob == null || !(selectedJob is JobInfo))
            {
                return;
            }

            if (!File.Exists((selectedJob as JobInfo).JobLocation))
            {
                return;
            }

            File.Delete((selectedJob as JobInfo).JobLocation);
            // string.Empty, unlike null, clears the loader's remembered filter. If a load is
            // already running, no reload happens.
            LoadJobList(string.Empty); // Mimic behavior of the 'Update Job Index' option
        }

        /// <summary>
        /// Deletes the index directory.
        /// </summary>
        public void DbgClearViperIndex()
        {
            // A null or empty IndexDirectory makes Directory.Exists return false, so nothing is
            // deleted.
            if (Directory.Exists(this.IndexDirectory))
            {
                Directory.Delete(IndexDirectory, true);
            }
        }

        /// <summary>
        /// Sends a system halt to the selected programmers.
        /// </summary>
        public void DbgSystemHalt()
        {
            // Local cancellation comes before the programmers are contacted.
            _cancelToken.Cancel();
            if (UdpDataServer != null)
            {
                UdpDataServer.Disconnect();
            }

            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            // Simulators are halted only when no real programmer is selected.
            if (addresses.Count == 0)
            {
                client = new SimProgrammerClient(new UdpDataClient(), false);
                addresses = ProgrammerListPresenter.GetSelectedSimulatorList();
            }

            foreach (var address in addresses)
            {
                try
                {
                    baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                    var endpointAddress = new EndpointAddress(baseAddress);
                    var remoteProgrammer = client.Connect(endpointAddress);
                    remoteProgrammer.SystemHalt();
                    WcfHelper.Close(remoteProgrammer);
                }
                catch (Exception)
                {
                    // A failure on one programmer raises a notification and the loop continues
                    // with the rest.
                    this.NotificationPresenter.AddNewNotification("System halt error", "Error sending halt", -99, address.DisplayName);
                }
            }
        }

        public string DbgGetLicenses()
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            if (addresses.Count < 1)
            {
                client = new SimProgrammerClient(new UdpDataClient(), false);
                addresses = ProgrammerListPresenter.GetSelectedSimulatorList();
            }
            List<ControllerInfo> licenses = new List<ControllerInfo>();

            // There is no try here, so the first failing programmer ends the loop with an
            // exception.
            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                licenses.Add(ControllerInfo.Deserialize(remoteProgrammer.GetLicense(), true));
                WcfHelper.Close(remoteProgrammer);
            }

            // One line per programmer, in selection order.
            var sb = new StringBuilder();
            foreach (var l in licenses)
                sb.AppendLine(l.ToString());
            return sb.ToString();
        }

        public string DbgGetInterposerLicense()
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            if (addresses.Count < 1)
            {
                client = new SimProgrammerClient(new UdpDataClient(), false);
                addresses = ProgrammerListPresenter.GetSelectedSimulatorList();
            }
            List<ControllerInfo> licenses = new List<ControllerInfo>();

            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                licenses.Add(ControllerInfo.Deserialize(remoteProgrammer.GetInterposerLicense(), false));
                WcfHelper.Close(remoteProgrammer);
            }

            var sb = new StringBuilder();
            foreach (var l in licenses)
                sb.AppendLine(l.ToString());
            return sb.ToString();
        }

        public string DbgGetDutLicense(int dutNum)
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            if (addresses.Count < 1)
            {
                client = new SimProgrammerClient(new UdpDataClient(), false);
                addresses = ProgrammerListPresenter.GetSelectedSimulatorList();
            }
            List<ControllerInfo> licenses = new List<ControllerInfo>();

            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                licenses.Add(ControllerInfo.Deserialize(remoteProgrammer.GetAdapterLicense(dutNum), false));
                WcfHelper.Close(remoteProgrammer);
            }

            var sb = new StringBuilder();
            foreach (var l in licenses)
                sb.AppendLine(l.ToString());
            return sb.ToString();
        }

        public string DbgGetDutReady(int dutNum)
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            if (addresses.Count < 1)
            {
                client = new SimProgrammerClient(new UdpDataClient(), false);
                addresses = ProgrammerListPresenter.GetSelectedSimulatorList();
            }
            var sb = new StringBuilder();

            // A header line comes first, then one indented line per programmer.
            sb.AppendLine(string.Format("Dut{0} Ready status for:", dutNum));
            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                sb.AppendLine(String.Format("  {0}: {1} ", address.DisplayName, remoteProgrammer.GetAdapterReady(dutNum)));
                WcfHelper.Close(remoteProgrammer);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Cancels job loading.
        /// </summary>
        public void DbgCancelJobLoading()
        {
            JobLoaderBackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Closes the sockets on the selected programmers.
        /// </summary>
        public void DbgActuateUp()
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            // Only real programmers are used here; there is no fallback to simulators.
            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                remoteProgrammer.CloseSockets();
                WcfHelper.Close(remoteProgrammer);
            }
        }

		/// <summary>
        /// Opens the sockets on the selected programmers.
        /// </summary>
        public void DbgActuateDown()
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                remoteProgrammer.OpenSockets();
                WcfHelper.Close(remoteProgrammer);
            }
        }
        /// <summary>
        /// Clears the cache on the selected programmers.
        /// </summary>
        public void DbgClearCache()
        {
            // Only real programmers are cleared.
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            foreach (var ip in addresses)
            {
                ViperExecutor.ClearCache(ip.IpAddress);
            }
        }

        /// <summary>
        /// Blinks the LEDs of the selected programmers.
        /// </summary>
        public void DbgBlinkSelectedProgrammerLeds()
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                var remoteProgrammer = client.Connect(endpointAddress);
                remoteProgrammer.BlinkLeds();
                WcfHelper.Close(remoteProgrammer);
            }
        }

        /// <summary>
        /// Replaces the plugin settings with mock settings.
        /// </summary>
        public void DbgMockPluginSettings()
        {
            this.PluginsPresenter = new MockPluginOptionsPresenter();
        }

        /// <summary>
        /// Enables all duts.
        /// </summary>
        public void EnableAllDuts()
        {
            for (int i = 0; i < (EnabledDuts.Count); i++)
            {
                // Items are assigned one by one, so the collection instance stays the same for
                // bindings. The change is not written to UserSettings here.
                EnabledDuts[i] = true;
            }
        }

        /// <summary>
        /// Disables all duts.
        /// </summary>
        public void DisableAllDuts()
        {
            for (int i = 0; i < (EnabledDuts.Count); i++)
            {
                EnabledDuts[i] = false;
            }
        }

        /// <summary>
        /// Inverts the dut selection.
        /// </summary>
        public void InvertDutSelection()
        {
            for (int i = 0; i < (EnabledDuts.Count); i++)
            {
                EnabledDuts[i] = !(EnabledDuts[i]);
            }
        }

        /// <summary>
        /// Reads the image data from the device, most likely for copying image
        /// from one device to another
        /// </summary>
        /// <param name="savePathHint"></param>
        public void ReadImageDataFromDeviceHelper(string savePathHint)
        {
            var readProgrammers = this.ProgrammerListPresenter.GetSelectedProgrammerList().Select(p => p.IpAddress).ToList();
            // Exactly one real programmer must be selected.
            if (readProgrammers.Count != 1)
            {
                StatusText = "Please select only ONE programmer to read.";
                Logger.Warn(StatusText);
                return;
            }

            var programmer = readProgrammers[0];
            var jobname = SelectedJobPresenter.JobName;
            Utils.Windows.LocalDebug("Reading Device using JobName = {0}", jobname);
            var jobWithDevice = this.SelectedJobPresenter.GetSelectedJob();
            if (jobWithDevice == null)
            {
                StatusText = string.Format("ERROR creating job.  JobName = {0}", jobname);
                Logger.Warn(StatusText);
                return;
            }

            var jobPath = jobWithDevice.FilePath;
            Utils.Windows.LocalDebug("Start Reading Device {0} using JobName = {1}, Path = {2}", programmer, jobname, jobPath);

            // For example, "Board A" becomes "Board_A".
            string saveName = jobname.Replace(' ', '_');

            var outputLocations = ReadDevice.ReadImageDataFromDeviceHelper(jobWithDevice, programmer, savePathHint, saveName, 1);
            // Only the first output path is reported. When there is none, StatusText keeps its
            // previous text.
            if (outputLocations.Count > 0)
                StatusText = string.Format("Output file[0] saved at: {0}", outputLocations[0]);

            Utils.Windows.LocalDebug("End Reading Device {0} using JobName = {1}, Path = {2} Status = {3}", programmer, jobname, jobPath, StatusText);
        }

        /// <summary>
        /// Retrieves all of the confirmation, event logs, and JRs own host-side logs for archival.
        /// </summary>
        /// <param name="filePath">The path where the log archive should be dumped.</param>
        /// <param name="programmerIpAddresses">An optional list of programmer IP addresses. Defaults to all those in the ProgrammerList</param>
        /// <param name="restrictSize">Toggles getting the entire log, or just as much as needed to fill a 1 MB packet.</param>
        public void LoadFullLogFromClient(string filePath, List<string> programmerIpAddresses = null, bool restrictSize = false)
        {
            if (programmerIpAddresses == null)
            {
                // When no list is given, the selected real programmers are used.
                programmerIpAddresses = ProgrammerListPresenter.GetSelectedProgrammerList().Select(p => p.IpAddress).ToList();
            }

            if (programmerIpAddresses.Count < 1)
            {
                StatusText = "Please select 1 or more programmers.";
                Logger.Warn(StatusText);
                return;
            }


            var logLocations = new Dictionary<string, string>();
            IProgrammerClient client = new WcfProgrammerClient();
            foreach (var address in programmerIpAddresses)
            {
                StatusText = string.Format("Retrieving logs from programmer {0}", address);
                // Each programmer's archive goes into its own temp file.
                var tempfileName = TempFileManager.GetTempFileName();
                var programmerUri = string.Format("http://{0}:8080/Programmer", address);
                var endpointAddress = new EndpointAddress(programmerUri);
                var remoteProgrammer = client.Connect(endpointAddress);

                TcpReceiver tcpReceiver = new TcpReceiver();
                try
                {
                    // The receiver connects before the request, so the programmer's transfer has a
                    // listener. A failing programmer is logged and left out of logLocations.
                    tcpReceiver.Connect();
                    remoteProgrammer.RetrieveLogFiles(UdpDataClient.LocalIpAddress(), !restrictSize); //If !restricted, we are sending back an entire physical log, so use full packet size.
                    tcpReceiver.ReceiveToFile(tempfileName);

                    logLocations.Add(address, tempfileName);
                }
                catch (Exception)
                {
                    Logger.Debug("Could not retrieve logs from " + address);
                }
                finally
                {
                    tcpReceiver.Disconnect();
                }
            }

            foreach (var programmerArchive in logLocations.Where(programmerArchive => File.Exists(programmerArchive.Value)))
            {
                using (ArchiveFile log = new SevenZipArchive(programmerArchive.Value))
                {
                    foreach (var entry in log.FileEntries)
                    {
                        var outputPath = TempFileManager.GetTempFileName();
                        using (var fs = new FileStream(outputPath, FileMode.OpenOrCreate))
                        {
                            log.ExtractFile(entry.Filename, fs);
                        }

                        AddLogFileToArchive(filePath, outputPath, string.Format("{0}/{1}", programmerArchive.Key, Path.GetFileName(entry.Filename)));
                    }
                }
            }

            var logFiles = Logger.GetLogFiles();
            // Without host logs, this returns before the temp cleanup and before the success text.
            if (logFiles.Length == 0)
            {
                StatusText = "Could not locate host-side logs.";
                Logger.Warn(StatusText);
                return;
            }

            foreach (var log in logFiles)
            {
                AddLogFileToArchive(filePath, log.FullName, "Host/" + Path.GetFileName(log.FullName));
            }

            // Cleanup comes after every archive write, since AddLogFileToArchive reads the temp
            // files.
            TempFileManager.CleanTempDirectory();
            StatusText = string.Format("Log files saved at: {0}", filePath);
        }

        /// <summary>
        /// Connects to the selected programmers.
        /// </summary>
        public void GetLicenses()
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            if (addresses.Count < 1)
            {
                client = new SimProgrammerClient(new UdpDataClient(), false);
                addresses = ProgrammerListPresenter.GetSelectedSimulatorList();
            }

            var deviceVersions = new List<ControllerInfo>();
            foreach (var address in addresses)
            {
                baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
                var endpointAddress = new EndpointAddress(baseAddress);
                client.Connect(endpointAddress);
            }
        }

        /// <summary>
        /// Updates the license on the first selected programmer.
        /// </summary>
        public void UpdateLicense(string license)
        {
            string baseAddress;
            IProgrammerClient client = new WcfProgrammerClient();
            var addresses = ProgrammerListPresenter.GetSelectedProgrammerList();
            // Only the first selected real programmer is updated.
            var address = addresses[0];
            baseAddress = string.Format("http://{0}:8080/Programmer", address.IpAddress);
            var endpointAddress = new EndpointAddress(baseAddress);
            var remoteProgrammer = client.Connect(endpointAddress);
            remoteProgrammer.UpdateLicense(license);
        }

        public string CheckNewDirectoryForError(string directory)
        {
            return CheckDirectoryPathForError(directory);
        }

        public string CheckDirectoryPathForError(string directory)
        {
            // Null means the directory is valid; any other value is the message to show.
            string errorMessage = null;
            if (!string.IsNullOrEmpty(directory))
            {
                try
                {
                    // GetFullPath throws on malformed paths. The catches below turn those
                    // exceptions into the returned message, and other exception types propagate.
                    string fileName = Path.GetFullPath(directory);
                    // Relative paths such as "jobs" are rejected even though GetFullPath would
                    // resolve them.
                    if (!Path.IsPathRooted(directory))
                    {
                        errorMessage =
                            "Error: unable to determine full path, go to Settings -> Settings for more information.";
                    }
                    else if (!Directory.Exists(fileName))
                    {
                        errorMessage =
                            "Error: could not find directory, go to Settings -> Settings for more information.";
                    }
                    else if (!IsValidDirectoryPath(fileName))
                    {
                        errorMessage = "Error: path contains invalid characters, go to Settings -> Settings for more information.";
                    }
                }
                catch (ArgumentException fault)
                {
                    errorMessage = fault.Message;
                }
                catch (System.Security.SecurityException fault)
                {
                    errorMessage = fault.Message;
                }
                catch (NotSupportedException fault)
                {
                    errorMessage = fault.Message;
                }
                catch (PathTooLongException fault)
                {
                    errorMessage = fault.Message;
                }
            }
            else
            {
                errorMessage = "Error: directory value is empty, go to Settings -> Settings for more information.";
            }
            return errorMessage;
        }

        public string CheckFileNameForError(string fileName)
        {
            // Null means the name is valid.
            if (string.IsNullOrEmpty(fileName))
            {
                return "Error: Job name cannot be empty.";
            }
            else if (!IsValidFileName(fileName))
            {
                return "Error: Job name cannot contain invalid characters";
            }
            return null;
        }

        /// <summary>
        /// Get the device boot image version, if available.
        /// Otherwise, it return string.Empty
        /// </summary>
        /// <param name="programmerIp">Programmer IP string</param>
        public static string GetBootVersion(string programmerIp)
        {
            string bootVersion = string.Empty;
            using (MemoryStream bootVerFile = new MemoryStream())
            {
                // Errors from reading the file are not caught here.
                ViperExecutor.ReadFile(programmerIp, "/media/boot/version.xml", bootVerFile);
                string xmlText = Encoding.ASCII.GetString(bootVerFile.ToArray());
                // Lazy match of the first Version element. Without RegexOptions.Singleline, '.'
                // stops at a line break, so the value must sit on one line. No match leaves the
                // result empty.
                Match tagValue = Regex.Match(xmlText, @"<Version>(.*?)</Version>");
                if (tagValue.Success)
                {
                    bootVersion = tagValue.Groups[1].Value;
                }
            }
            return bootVersion;
        }

        /// <summary>
        /// Saves the AH settings to the job.
        /// </summary>
        public void SaveAHSettingsToJob()
        {
            // AH settings are saved only in PsvMode.
            if (this.PresenterMode != PresenterModes.PsvMode)
            {
                return;
            }
            // The UI stays busy and the AH presenter disabled until the task's finally block, or
            // until the early return below.
            UiActions.Execute(UiAction.SetBusyState, true);
            CurrentAHPresenter.IsEnabled = false;

            string ahSerialFolder;
            IniParser ahConfig = null;
            try
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                // ReSharper disable once PossibleNullReferenceException
                ahConfig = new IniParser(File.ReadAllText(Path.Combine(AHExecutableLocation ?? ".", "WinAH400.ini")));
            }
            catch (Exception)
            {
                // ReSharper disable once UseStringInterpolation
                Logger.Error(
                    "Cannot find AH configuration file at {0}",
                    Path.Combine(AHExecutableLocation ?? ".", "WinAH400.ini to attach selected package file"));
                // ReSharper disable once UseStringInterpolation
                StatusText = string.Format("Cannot find AH configuration file at {0}",
                    Path.Combine(AHExecutableLocation ?? ".", "WinAH400.ini to attach selected package file"));
                CurrentAHPresenter.IsEnabled = true;
                // Without the ini file, the chosen package is cleared.
                CurrentAHPresenter.Package = null;
                UiActions.Execute(UiAction.SetBusyState, false);
                return;
            }

            try
            {
                // Settings are stored per machine, for example "PSV-SN-1234", or under "Default"
                // when the key is missing. LoadAHSettingsFromJob must use the same rule to find
                // them again.
                ahSerialFolder = "PSV-SN-" + ahConfig["AH400"]["MachineSNID"];
            }
            catch (KeyNotFoundException)
            {
                ahSerialFolder = "Default";
            }

            var ahSerializer = new XmlSerializer(typeof(AHSettings));

            // The task reads the current settings and job path when it runs, not when it is
            // scheduled. Faults reach HandleTaskErrors.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (var archive = this.ArchiveFactory.ExtractArchive(SelectedJobPresenter.FilePath))
                    {
                        using (var ahSettingsFile = new MemoryStream())
                        {
                            ahSerializer.Serialize(ahSettingsFile, CurrentAHPresenter.CurrentSettings);
                            // The stream is rewound before adding; otherwise it would be read from
                            // its end and nothing would be copied.
                            ahSettingsFile.Seek(0, SeekOrigin.Begin);
                            archive.AddFileToExistingArchive(SelectedJobPresenter.FilePath,
                                Path.Combine(ahSerialFolder, "AHSettings.xml"), ahSettingsFile);
                        }
                    }
                }
                finally
                {
                    // Runs even when the task faults, so the UI is always re-enabled.
                    UiActions.Execute(UiAction.SetBusyState, false);
                    CurrentAHPresenter.IsEnabled = true;
                }
            }).ContinueWith(HandleTaskErrors, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Synchronizes the clocks of ViperPC and all its selected programmers.
        /// </summary>
        /// <param name="timeSet"></param>
        public void SynchronizeClocks(
            DateTime? timeSet = null,
            string programmerIpAddress = null)
        {
            var addresses = new List<string>();

            // An explicit address wins. Otherwise the selected programmers are used, and a null
            // list presenter leaves the list empty.
            if (!string.IsNullOrEmpty(programmerIpAddress))
                addresses = new List<string> {programmerIpAddress};
            else
            {
                if (ProgrammerListPresenter != null)
                    addresses = ProgrammerListPresenter.GetSelectedProgrammerList().Select(p => p.IpAddress).ToList();
            }

            if (addresses.Count == 0)
            {
                StatusText = "Error: No programmers found or are selected.";
                return;
            }

            foreach (var address in addresses)
            {
                try
                {
                    // When no time is given, each programmer gets the local time at its own call.
                    // A failure is reported and the loop continues, so the status shows the last
                    // failure.
                    ViperExecutor.SynchronizeClock(timeSet ?? DateTime.Now, address);
                    Logger.Debug("Setting clock on {0} to {1}", address, timeSet ?? DateTime.Now);
                }
                catch (Exception fault)
                {
                    StatusText = "Error: Could not synchronize clock with " + address;
                    Logger.DebugException(StatusText, fault);
                }
            }
        }

        /// <summary>
        /// For to copy JobInfo passed.
        /// </summary>
        public string GetJobInfoForClipboard(object jobInfo)
        {
            var info = jobInfo as JobInfo;
            // Anything that is not a JobInfo gives an empty string.
            return info != null ? info.ToString() : string.Empty;
        }

        /// <summary>
        /// Adds a log file to the log archive.
        /// </summary>
        /// <param name="archivePath">The destination archive path.</param>
        /// <param name="filePath">The source file path.</param>
        /// <param name="archiveSubPath">The path of the entry inside the archive.</param>
        private void AddLogFileToArchive(string archivePath, string filePath, string archiveSubPath)
        {
            try
            {
                // Each call appends one entry to the archive at archivePath. The file is copied
                // into memory and rewound first.
                using (var newArchive = this.ArchiveFactory.CreateArchive())
                {
                    using (var logFile = new MemoryStream())
                    {
                        using (var fileStream = File.OpenRead(filePath))
                        {
                            fileStream.CopyTo(logFile);
                        }
                        logFile.Seek(0, SeekOrigin.Begin);
                        newArchive.AddFileToExistingArchive(archivePath, archiveSubPath, logFile);
                    }
                }
            }
            catch (Exception fault)
            {
                // Errors are logged and swallowed, so one bad file does not stop the rest.
                Logger.Debug("Could not extract and add {0} to log archive", filePath);
                Logger.Debug(fault.Message);
            }
        }

        /// <summary>
        /// Called from SelectJobByItem to restore the AHSettings from the previously saved job settings
        /// </summary>
        private void LoadAHSettingsFromJob()
        {
            IniParser ahConfig;
            try
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                ahConfig = new IniParser(File.ReadAllText(Path.Combine(AHExecutableLocation ?? ".", "WinAH400.ini")));
            }
            catch (Exception)
            {
                Logger.Error("Cannot find AH configuration file at {0}",
                    Path.Combine(AHExecutableLocation ?? ".", "WinAH400.ini"));
                // Without the ini file, the current AH settings are left unchanged.
                return;
            }
            
            string ahSerialFolder;
            try
            {
                // This must use the same folder rule as SaveAHSettingsToJob.
                ahSerialFolder = "PSV-SN-" + ahConfig["AH400"]["MachineSNID"];
            }
            catch (KeyNotFoundException)
            {
                ahSerialFolder = "Default";
            }

            var ahSerializer = new XmlSerializer(typeof(AHSettings));
            // The archive is opened outside the try, and the finally block disposes it.
            var archive = this.ArchiveFactory.ExtractArchive(SelectedJobPresenter.FilePath);
            try
            {
                using (var ahSettingsFile = new MemoryStream())
                {
                    string ahSettingsLocationInArchive = Path.Combine(ahSerialFolder, "AHSettings.xml");
                    // When this machine has no saved settings, defaults are applied with an empty
                    // package and UseProgrammer on.
                    if (!archive.ContainsEntry(ahSettingsLocationInArchive))
                    {
                        var emptySettings = new AHSettings
                            {
                                Amount = "999999999",
                                Package = string.Empty,
                                UseProgrammer = true
                            };
                        this.CurrentAHPresenter.Set(emptySettings);
                    } else
                    {
                        archive.ExtractFile(ahSettingsLocationInArchive, ahSettingsFile);
                        AHSettings settings = ahSerializer.Deserialize(ahSettingsFile) as AHSettings;
                        this.CurrentAHPresenter.Set(settings);
                    }
                }
            }
            finally
            {
                if (archive != null) archive.Dispose();
            }
        }

        private static bool IsValidFileName(string fileName)
        {
            return IsValid(fileName, new String(Path.GetInvalidFileNameChars()));
        }

        private static bool IsValid(string input, string invalidCharacters)
        {
            // The characters form one class, so any single one of them in the input makes it
            // invalid.
            var regEx = new Regex("[" + Regex.Escape(invalidCharacters) + "]");
            if (!regEx.IsMatch(input))
            {
                return true;
            }
            return false;
        }

        private static bool IsValidDirectoryPath(string filePath)
        {
            return IsValid(filePath, new String(Path.GetInvalidPathChars()));
        }

        /// <summary>
        /// Hook up to task  
        /// .ContinueWith(HandleTaskErrors, TaskContinuationOptions.OnlyOnFaulted)
        /// </summary>
        /// <param name="task"></param>
        private void HandleTaskErrors(Task task)
        {
            // ReSharper disable once UseStringInterpolation
            Logger.ErrorException("Error in task", task.Exception);

            string error;
            // The first inner exception's message is shown, since the outer exception only wraps
            // the fault.
            if (task.Exception.InnerException != null)
            {
                error = task.Exception.InnerException.Message;
            }
            else
            {
                error = task.Exception.Message;
            }

            this.StatusText = "Error completing action. Check notifications for more details";
            this.NotificationPresenter.AddNewNotification("Action error", error, -1, Environment.MachineName);
        }
        #endregion

        #region Job Loader Actions
        /// <summary>
        /// Loads jobs info objects from providers by scanning directory.
        /// </summary>
        protected class JobListLoader : MarshalByRefObject
        {
            #region Private
            private IJobService jobSvc;
            #endregion Private
            #region Properties

            /// <summary>
            /// Gets or sets the job directory.
            /// </summary>
            /// <value>The job directory.</value>
            public string JobDir { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether Directory Files have changed.
            /// </summary>
            public bool FilesChanged
            {
                get { return _filesChanged; }
                set { _filesChanged = value; }
            }

            /// <summary>
            /// Gets the jobs loaded.
            /// </summary>
            /// <value>The jobs loaded.</value>
            public IEnumerable<JobInfo> LoadedJobs { get; private set; }

            #endregion Properties

            #region Constructor

            public JobListLoader(string jobDir, IJobService jobService)
            {
                // Starting with FilesChanged true makes the first LoadJobList index the directory.
                this._filesChanged = true;
                JobDir = jobDir;
                this.jobSvc = jobService;
            }
            #endregion Constructor

            #region Methods

            /// <summary>
            /// The filter text
            /// </summary>
            private static string _filter;
            private bool _filesChanged;

            /// <summary>
            /// Loads the job list.
            /// </summary>
            /// <param name="sender">The sender.</param>
            /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
            public void LoadJobList(object sender, DoWorkEventArgs e)
            {
                // The filter is static, so it is shared by every loader and survives loader
                // replacement in UpdateJobIndex. A non-null argument replaces it, and a non-string
                // argument clears it. Null arguments, as sent by the file watcher, keep it.
                if (e != null && e.Argument != null)
                {
                    _filter = e.Argument as string;
                }

                // For example, "  ABC " becomes "ABC". A whitespace-only filter becomes empty and
                // lists all jobs.
                if (!string.IsNullOrEmpty(_filter))
                {
                    _filter = _filter.Trim();
                }

				var jobDirectories = new[] { JobDir };

                // The directory is indexed only when flagged. If IndexJobs throws, the flag stays
                // set and the next load retries.
                if (this._filesChanged)
                {
                    // Always index jobs
                    this.jobSvc.IndexJobs(jobDirectories);
                    _filesChanged = false;
                }

                // An empty filter lists all jobs; otherwise the index is searched.
                LoadedJobs = string.IsNullOrEmpty(_filter) ? this.jobSvc.GetAllJobs() : this.jobSvc.SearchJobIndex(_filter);
            }

            /// <summary>
            /// Gets the job information using specified job identifier.
            /// </summary>
            /// <param name="jobId">The job id.</param>
            /// <returns>Loaded programming job</returns>
            public IProgrammingJob LoadFullJob(string jobId)
            {
                return this.jobSvc.GetJob(jobId);
            }

            /// <summary>
            /// Polls the workOrders changed.
            /// </summary>
            /// <returns>True if Job Index has changed</returns>
            public bool Poll()
            {
                // LoadedJobs is replaced only when the service reports a change, and the last
                // filter is reused so polling keeps the user's search.
                if (this.jobSvc.HasJobsChanged())
                {
                    this.LoadedJobs = (string.IsNullOrEmpty(_filter)) ? this.jobSvc.GetAllJobs() : this.jobSvc.SearchJobIndex(_filter);
                    return true;
                }
                return false;
            }
            #endregion
        }
        #endregion
    }
}

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using AlbeRo.Logger;
using AlbeRo.Viper.AlgoUpdater;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.HostTools;
using AlbeRo.Viper.ProgrammerInterface;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.Security;
using AlbeRo.Viper.UI.Service;
using AlbeRo.Viper.UI.Service.NetworkAlgos;
using AlbeRo.Viper.UI.Service.Provider.SQLite;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Presenter for the driver updater
    /// </summary>
    public class DriverUpdaterPresenter : JobCreatorPresenter
    {
        /// <summary>
        /// Current remote algo
        /// </summary>
        private IRemoteAlgo _currentRemoteAlgo;

        /// <summary>
        /// Task for updating algorithm list
        /// </summary>
        private Task _updateTask;

        /// <summary>
        /// Task for downloading algos
        /// </summary>
        private Task _downloadTask;

        /// <summary>
        /// Token for cancelling updating/downloading algorithms
        /// </summary>
        private CancellationTokenSource _cancelToken;

        /// <summary>
        /// The remote algo list
        /// </summary>
        private DriverInfo[] _remoteDriverList;

        /// <summary>
        /// The adapter info list
        /// </summary>
        private string[] _remoteAdapterInfoList;

        /// <summary>
        /// SQLite provider
        /// </summary>
        private SqLiteProvider _sqliteProvider;

        /// <summary>
        /// Flag denoting whether currently updating
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// Flag denoting whether currently downloading
        /// </summary>
        private bool _isDownloading;

        /// <summary>
        /// Timer which periodically checks network speed, which file is currently being downloaded.
        /// </summary>
        private System.Timers.Timer _pollTimer;

        /// <summary>
        /// List of all available algorithms
        /// </summary>
        private List<DriverInfoListView> _allAlgos;

        /// <summary>
        /// Minimum algo version
        /// </summary>
        private Version _minVersion;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets or sets the remote algo list.
        /// </summary>
        public ObservableCollection<DriverInfoListView> RemoteAlgoList { get; set; }

        /// <summary>
        /// List detailing which is item is currently selected.
        /// </summary>
        public ObservableCollection<bool> RemoteAlgoListSelection { get; set; }

        /// <summary>
        /// If true, algorithms which have already been downloaded are hidden from the list.
        /// </summary>
        public bool ShowDownloadedFilter
        {
            get { return showDownloadedFilter.Value; }
            // Filters are reapplied on every set, even when the value is unchanged, because the
            // notifier only suppresses the notification.
            set
            {
                showDownloadedFilter.Value = value;
                ApplyFilters();
            }
        }
        /// <summary>
        /// Gets or sets the network speed.
        /// </summary>
        public string NetworkSpeed
        {
            get { return networkSpeed.Value; }
            set { networkSpeed.Value = value; }
        }

        /// <summary>
        /// Gets or sets the current file.
        /// </summary>
        public string CurrentFile
        {
            get { return currentFile.Value; }
            set { currentFile.Value = value; }
        }

        /// <summary>
        /// Gets or sets the file download progress.
        /// </summary>
        public int FileDownloadProgress
        {
            get { return fileDownloadProgress.Value; }
            set { fileDownloadProgress.Value = value; }
        }

        /// <summary>
        /// Gets or sets the overall progress.
        /// </summary>
        public int OverallProgress
        {
            get { return overallProgress.Value; }
            set { overallProgress.Value = value; }
        }

        /// <summary>
        /// Gets or sets the update location.
        /// </summary>
        public string UpdateLocation
        {
            get { return updateLocation.Value; }
            set { updateLocation.Value = value; }
        }

        /// <summary>
        /// Gets or sets the download status message.
        /// </summary>
        public string DownloadStatusMessage
        {
            get { return _downloadStatusMessage.Value; }
            set { _downloadStatusMessage.Value = value; }
        }

        /// <summary>
        /// Gets the main window title text.
        /// </summary>
        public string MainWindowTitleText
        {
            get { return "LumenX Algo Updater"; }
        }

        /// <summary>
        /// Current show downloaded filter flag
        /// </summary>
        private ChangeNotifier<bool> showDownloadedFilter;

        /// <summary>
        /// Current network speed notifier
        /// </summary>
        private ChangeNotifier<string> networkSpeed;

        /// <summary>
        /// Current current file notifier
        /// </summary>
        private ChangeNotifier<string> currentFile;

        /// <summary>
        /// Current file download progress notifier
        /// </summary>
        private ChangeNotifier<int> fileDownloadProgress;

        /// <summary>
        /// Current overall progress notifier
        /// </summary>
        private ChangeNotifier<int> overallProgress;

        /// <summary>
        /// Current update location notifier
        /// </summary>
        private ChangeNotifier<string> updateLocation;

        /// <summary>
        /// Current download status message
        /// </summary>
        private ChangeNotifier<string> _downloadStatusMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="DriverUpdaterPresenter"/> class.
        /// </summary>
        /// <param name="jobLocation">The job location.</param>
        /// <param name="driverLocation">The driver location.</param>
        /// <param name="updatesLocation">The updates location.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <param name="showlog">The show log.</param>
        public DriverUpdaterPresenter(string jobLocation,
                                      string driverLocation,
                                      string updatesLocation,
                                      Dispatcher dispatcher,
                                      Action<string> showlog)
            : base(jobLocation, driverLocation, dispatcher, showlog, "net.pipe://localhost/IndexingDefault/Default")
        {
            // Remote algos below 8.0 are shown grey: 7.9 is grey, while 8.0 and 8.1 are not.
            this._minVersion = new Version(8, 0);

            this.ProgrammerBackgroundWorker.CancelAsync();
            // All notifiers are created before any notified property is assigned; the setters
            // dereference them.
            this.networkSpeed = new ChangeNotifier<string>(() => this.NetworkSpeed, this.NotifyAction);
            this.currentFile = new ChangeNotifier<string>(() => this.CurrentFile, this.NotifyAction);
            this.fileDownloadProgress = new ChangeNotifier<int>(() => this.FileDownloadProgress, this.NotifyAction);
            this.overallProgress = new ChangeNotifier<int>(() => this.OverallProgress, this.NotifyAction);
            this.updateLocation = new ChangeNotifier<string>(() => this.UpdateLocation, this.NotifyAction);
            this.showDownloadedFilter = new ChangeNotifier<bool>(() => this.ShowDownloadedFilter, this.NotifyAction);
            this._downloadStatusMessage = new ChangeNotifier<string>(() => this.DownloadStatusMessage, this.NotifyAction);

            this._isUpdating = false;
            
            this.RemoteAlgoList = new ObservableCollection<DriverInfoListView>();
            this._allAlgos = new List<DriverInfoListView>();

            
            this.DirectoryPresenter.AlgoDirectory = driverLocation;

            if (!Directory.Exists(this.DirectoryPresenter.AlgoDirectory))
            {
                Directory.CreateDirectory(this.DirectoryPresenter.AlgoDirectory);
            }

            // An empty array lets DownloadRemoteNetwork treat "no list yet" as Length 0.
            this._remoteDriverList = new DriverInfo[0];
            this.UpdateLocation = updatesLocation;

            // Version is assigned only for network-deployed runs; otherwise it keeps the value it
            // already had.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                this.Version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;    
            }

            // A random folder per instance gives this presenter its own SQLite index, which is
            // rebuilt on each list update.
            var localTemp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(localTemp);

            this._sqliteProvider = new SqLiteProvider(string.Empty, localTemp, string.Empty);

            // Assigned last because the setter calls ApplyFilters, which needs _allAlgos,
            // RemoteAlgoList and the dispatcher in place.
            this.ShowDownloadedFilter = false;
        }
        #region Network

        /// <summary>
        /// Downloads the list of current algorithms from the network through Http/Ftp/Network share.
        /// </summary>
        public void UpdateRemoteListNetwork()
        {
            // A request made while a list update is running only sets a status message.
            if (this._isUpdating)
            {
                this.StatusText = "List is already updating";
                return;
            }

            // This replaces the cancel token and, for a recognised location, the remote source on
            // every update.
            this.SetupRemoteAlgo();

            this._updateTask = new Task(this.StartUpdateRemoteList);
            // The continuation is attached before Start, so it runs however the task ends and
            // receives the faulted task on an exception.
            this._updateTask.ContinueWith(this.FinishUpdateRemoteList);
            Logger.Info(string.Format("Beginning update from {0}", this.UpdateLocation));

            // The flag is set before Start, so a quickly finishing continuation cannot have its
            // reset to false overwritten afterwards.
            this._isUpdating = true;
            this._updateTask.Start();
        }

        /// <summary>
        /// Setup the remote algo interface
        /// </summary>
        public void SetupRemoteAlgo()
        {
            this._cancelToken = new CancellationTokenSource();
            Logger.Info(string.Format("Updating from: {0}", this.UpdateLocation));
            if (this.UpdateLocation.StartsWith("http://"))
            {
                this._currentRemoteAlgo = new HttpAlgos(this.UpdateLocation, string.Empty, string.Empty);
            }

            if (this.UpdateLocation.StartsWith("ftp://"))
            {
                this._currentRemoteAlgo = new FtpAlgos(this.UpdateLocation, "anonymous", "AlgoUpdater");
            }

            if (this.UpdateLocation.StartsWith(@"\\"))
            {
                this._currentRemoteAlgo = new NetworkAlgos(this.UpdateLocation);
            }
        }

        /// <summary>
        /// Updates the remote adapter info list.
        /// </summary>
        public void UpdateRemoteAdapterInfoList()
        {
            // Remote and local adapter files are matched by file name only, so a local file with a
            // remote name is never downloaded again, even if its content differs.
            this._remoteAdapterInfoList = this._currentRemoteAlgo.GetAdapterInfos();
            
            FileInfo[] adapterInfos;
            if (Directory.Exists(Path.Combine(this.DirectoryPresenter.AlgoDirectory, "AdapterInfo")))
            {
                var info = new DirectoryInfo(Path.Combine(this.DirectoryPresenter.AlgoDirectory, "AdapterInfo"));
                adapterInfos = info.GetFiles();
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(this.DirectoryPresenter.AlgoDirectory, "AdapterInfo"));
                adapterInfos = new FileInfo[0];
            }

            // Only local .xml names count, and names starting with "_" such as the generated
            // _adapterList.xml are skipped. The string comparisons are case-sensitive.
            var localAdapters = adapterInfos.Select(x => x.Name).Where(x => x.EndsWith(".xml") && !x.StartsWith("_")).ToArray();
            var unsynchedAdapters = this._remoteAdapterInfoList.Except(localAdapters, new KeyComparer<string,string>(x => x)).ToArray();

            this._currentRemoteAlgo.DownloadAdapterInfos(unsynchedAdapters, this.DirectoryPresenter.AlgoDirectory);
        }

        /// <summary>
        /// Starts the downloading of the remote algorithm list
        /// </summary>
        private void StartUpdateRemoteList()
        {
            // Runs on a worker thread. The busy state is cleared in the finally block of
            // FinishUpdateRemoteList, including after a failure.
            UiActions.Execute(UiAction.SetBusyState, true);

            this.StatusText = "Downloading remote algorithm list ...";
            this._remoteDriverList = this._currentRemoteAlgo.GetRemoteAlgos();
            this.StatusText = "Downloading new adapter information";
            this.UpdateRemoteAdapterInfoList();
        }

        /// <summary>
        /// Finishes downloading the remote algorithm list
        /// </summary>
        /// <param name="task">The task which did the work. Contains exceptions.</param>
        private void FinishUpdateRemoteList(Task task)
        {
            try
            {
                // task.Exception is an AggregateException; its first inner exception is rethrown
                // so the catch reports the real message.
                if (task.Exception != null) throw task.Exception.InnerException;
                // The index and lists are cleared only after a successful fetch, so a failed
                // update leaves the previous list shown.
                this._sqliteProvider.RemoveAllDrivers();
                this._allAlgos.Clear();
                this.UiDispatcher.Invoke(new Action(() => this.RemoteAlgoList.Clear()));

                foreach (DriverInfo algo in this._remoteDriverList)
                {
                    // An item counts as downloaded when a local algo has the same DriverId.
                    DriverInfo local = this.AlgoList.FirstOrDefault(x => x.DriverId == algo.DriverId);
                    var item = new DriverInfoListView(algo);

                    if (local != null)
                    {
                        item.IsDownloaded = true;
                        SetItemGreenBackground(item);
                    }

                    // ConvertedAlgoVersion must parse as a Version, for example "8.1". A malformed
                    // one throws into the catch and leaves only the items added so far.
                    var version = new Version(algo.ConvertedAlgoVersion);
                    if (version < this._minVersion )
                    {
                        // Grey is set after green, so an old algo that is already downloaded ends
                        // up grey.
                        SetItemGreyBackground(item);
                    }

                    this._sqliteProvider.IndexDriver(algo);
                    this._allAlgos.Add(item);
                    // The bound collection is changed only through the dispatcher, one Invoke per
                    // item.
                    this.UiDispatcher.Invoke(new Action(() => this.RemoteAlgoList.Add(item)));
                }
            }
            catch (Exception e)
            {
                NotificationHelper.Notify("Error in finishing remote list update", e.Message, -1000);
                Logger.Error("Error in finishing remote list update");
            }
            finally
            {
                this._isUpdating = false;
                UiActions.Execute(UiAction.SetBusyState, false);
                Logger.Info("Updating finished");
                this.StatusText = "Updating finished";
            }
        }


        /// <summary>
        /// Set the item which is displayed as a green algo background
        /// </summary>
        /// <param name="item"></param>
        private void SetItemGreenBackground(DriverInfoListView item)
        {
            // With a dispatcher the brush is created and assigned on the UI thread, and Invoke
            // waits for it. Without one it is assigned on the calling thread.
            if (this.UiDispatcher != null)
            {
                this.UiDispatcher.Invoke(new Action(
                   () =>
                   {
                       item.CustomBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#395539");
                   }));

                return;
            }

            item.CustomBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#395539");
        }

        /// <summary>
        /// Set the item which is displayed as a red algo background
        /// </summary>
        /// <param name="item"></param>
        private void SetItemRedBackground(DriverInfoListView item)
        {
            if (this.UiDispatcher != null)
            {
                this.UiDispatcher.Invoke(new Action(
                () =>
                {
                    item.CustomBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#70383b");
                }));

                return;
            }

            item.CustomBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#70383b");
        }

        /// <summary>
        /// Set the item which is displayed as a gray algo background
        /// </summary>
        /// <param name="item"></param>
        private void SetItemGreyBackground(DriverInfoListView item)
        {
            if (this.UiDispatcher != null)
            {
                this.UiDispatcher.Invoke(new Action(
                 () =>
                 {
                     item.CustomBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#82837f");
                 }));

                return;
            }

            item.CustomBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#82837f");
        }

        /// <summary>
        /// Downloads the remote algorithm list.
        /// </summary>
        /// <returns>Whether or not the downloading process has started.</returns>
        public bool DownloadRemoteNetwork()
        {
            // A download is refused while the list is updating or before any remote list has been
            // fetched.
            if (this._isUpdating)
            {
                this.StatusText = "Please wait until update has finished";
                return false;
            }

            if (this._remoteDriverList.Length == 0)
            {
                this.StatusText = "No Algorithms found. Please press the update button";
                return false;
            }

            this.CurrentFile = string.Empty;
            this.OverallProgress = 0;
            this.FileDownloadProgress = 0;

            // A new token is created for each download, and CancelCurrentOperation cancels the
            // latest one.
            this._cancelToken = new CancellationTokenSource();
            // The token only prevents the task from starting; a download already running is
            // stopped through _currentRemoteAlgo.Cancel. The continuation runs in either case.
            this._downloadTask = new Task(this.DoDownload, this._cancelToken.Token);
            this._downloadTask.ContinueWith(this.FinishDownload);
            this._isDownloading = true;
            this._downloadTask.Start();

            // Polls once a second. Elapsed runs on a thread-pool thread, and each download creates
            // a new timer.
            this._pollTimer = new System.Timers.Timer(1000);
            this._pollTimer.Elapsed += this.MetricsUpdate;
            this._pollTimer.Enabled = true;

            return true;
        }

        public void CancelCurrentOperation()
        {
            // Both the token and the remote source are cancelled, so a download that has already
            // started stops as well.
            if (this._cancelToken != null)
            {
                this._cancelToken.Cancel();
            }

            if (this._currentRemoteAlgo != null)
            {
                DownloadStatusMessage = "Download Canceled.";
                this._currentRemoteAlgo.Cancel();
            }
        }

        /// <summary>
        /// Does the actual downloading of the algorithms.
        /// </summary>
        private void DoDownload()
        {
            // The selection is read from _allAlgos, so checked items hidden by a filter or search
            // are still downloaded.
            ulong[] selected = (from x in this._allAlgos
                where x.IsChecked
                select x.DriverInfo.DriverId).ToArray();
            // Cleared at the start, so a cancel message from an earlier download does not survive
            // into this one.
            DownloadStatusMessage = string.Empty;

            if (selected.Length > 0)
            {
                this._currentRemoteAlgo.DownloadDrivers(selected, this.DirectoryPresenter.AlgoDirectory);
            }
            else
            {
                this.StatusText = "No algorithms selected";
                // FinishDownload ignores its task argument, so an empty task is enough. The
                // continuation from DownloadRemoteNetwork calls FinishDownload again after this
                // method returns.
                this.FinishDownload(new Task(() => { }));
            }
        }

        /// <summary>
        /// Finished a download. Closes the download UI and refreshes the downloaded algos list.
        /// </summary>
        /// <param name="task">The task.</param>
        private void FinishDownload(Task task)
        {
            // The flag is cleared before the UI work, so the next timer tick disables polling.
            this._isDownloading = false;

            this.UiDispatcher.Invoke(new Action(() =>
            {
                this.LoadAlgoList(string.Empty);
                // Both bars are set to 100 whether the download completed or was cancelled.
                this.FileDownloadProgress = 100;
                this.OverallProgress = 100;
                // A message already set, such as the cancel message, is kept; only an empty one
                // becomes the completion text.
                DownloadStatusMessage = string.IsNullOrEmpty(DownloadStatusMessage) ? "Download Complete!" : DownloadStatusMessage;
                UiActions.Execute(UiAction.CloseAlgoUpdaterDownloadProgress, null);
                UiActions.Execute(UiAction.NotifyUserOnCompletion, null);
            }));
        }

        /// <summary>
        /// Updates the notification information.
        /// </summary>
        /// <param name="sender">The timer.</param>
        /// <param name="e">The event args.</param>
        private void MetricsUpdate(object sender, ElapsedEventArgs e)
        {
            if (this._currentRemoteAlgo != null)
            {
                // "{0:0}" rounds to a whole number: 123.6 becomes "124 KB/s".
                this.NetworkSpeed = string.Format("{0:0} KB/s", this._currentRemoteAlgo.NetworkSpeed);
                this.CurrentFile = this._currentRemoteAlgo.CurrentFile;
                // The cast truncates fractions, so 99.9 becomes 99.
                this.FileDownloadProgress = (int)this._currentRemoteAlgo.DownloadProgress;
                this.OverallProgress = (int)this._currentRemoteAlgo.OverallProgress;
            }
            else
            {
                NetworkSpeed = string.Empty;
                CurrentFile = string.Empty;
            }

            // The timer switches itself off once the download has ended or was cancelled, after
            // updating the values one last time.
            if (!this._isDownloading || this._cancelToken.IsCancellationRequested)
            {
                this._pollTimer.Enabled = false;
            }
        }
        #endregion

        #region File

        /// <summary>
        /// Creates the algorithm list XML.
        /// </summary>
        /// <param name="folderLocation">The folder location.</param>
        public void CreateAlgorithmListXml(string folderLocation)
        {
            // A missing folder writes nothing and raises no error.
            if (!Directory.Exists(folderLocation))
            {
                return;
            }

            AlbeRo.Viper.ProgrammerInterface.Service.IArchiveFactory archiveFactory = new SevenZipArchiveFactory();

            var driverExtractor = new DriverExtractor(archiveFactory, new DSAXmlValidator());
            string[] files = Directory.GetFiles(folderLocation);
            var driverNames = new List<DriverInfo>();

            var serializer = new XmlSerializer(typeof(List<DriverInfo>));

            foreach (string file in files)
            {
                // Only .algpkg files are read. DriverLocation keeps just the file name, so entries
                // stay relative to the folder that holds the list.
                if (file.EndsWith(".algpkg"))
                {
                    // Toss off the path, and just serialize a list of Algo names for use on the server.
                    using (var stream = new FileStream(file, FileMode.Open))
                    {
                        // If a package fails here, nothing is written, because the list file is
                        // only created after the loop.
                        DriverInfo info = driverExtractor.GetDriverInfoFromPackage(stream);
                        info.DriverLocation = Path.GetFileName(file);
                        driverNames.Add(info);
                    }
                }
            }

            // FileMode.Create truncates any earlier list.
            using (var stream = new FileStream(Path.Combine(folderLocation, NetworkAlgos.AlgoListFileName), FileMode.Create))
            {
                serializer.Serialize(stream, driverNames);    
            }
        }

        /// <summary>
        /// Creates the adapter information list.
        /// </summary>
        /// <param name="folderLocation">The folder location.</param>
        public void CreateAdapterInfoList(string folderLocation)
        {
            // The file name starts with "_", so the list is excluded from its own contents and
            // from the adapter names compared in UpdateRemoteAdapterInfoList.
            string file = Path.Combine(folderLocation, "_adapterList.xml");

            if (!Directory.Exists(folderLocation))
            {
                return;
            }

            var serializer = new XmlSerializer(typeof(string[]));

            var info = new DirectoryInfo(folderLocation);
            FileInfo[] adapterInfos = info.GetFiles();
            var adapterInfoStrings = (from x in adapterInfos select x.Name).Where(x => !x.StartsWith("_")).Where(x => x.EndsWith(".xml")).ToArray();

            // Deleted first because OpenOrCreate does not truncate; a shorter new list would
            // otherwise keep the old file's trailing bytes.
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            using (var stream = new FileStream(file, FileMode.OpenOrCreate))
            {
                serializer.Serialize(stream, adapterInfoStrings);    
            }
        }
        #endregion

        #region Driver Filtering
        /// <summary>
        /// Searches the remote algorithm list for the query
        /// </summary>
        /// <param name="query">The query.</param>
        public void SearchRemoteAlgorithms(string query)
        {
            IEnumerable<DriverInfo> results;

            // An empty or null query shows every indexed driver.
            if (string.IsNullOrEmpty(query))
            {
                results = this._sqliteProvider.GetAllDrivers();
            }
            else
            {
                results = this._sqliteProvider.SearchDriverIndex(query);
            }

            // The results are enumerated inside this call, on the UI thread.
            this.UiDispatcher.Invoke(new Action(
                () =>
                {
                    this.RemoteAlgoList.Clear();

                    foreach (DriverInfo algo in results)
                    {
                        // Only drivers that also exist in _allAlgos are shown. Search results
                        // replace the list without applying the downloaded filter.
                        DriverInfoListView item = this._allAlgos.FirstOrDefault(x => x.DriverInfo.DriverId == algo.DriverId);

                        if (item != null)
                        {
                            this.RemoteAlgoList.Add(item);
                        }
                    }
                }));
        }

        /// <summary>
        /// Sets the selection of all items to all
        /// </summary>
        /// <param name="selectAll">If true, selects everything</param>
        public void SetAllSelection(bool selectAll)
        {
            // Only visible items change. Items hidden by a filter or search keep their checked
            // state.
            foreach (DriverInfoListView algo in this.RemoteAlgoList)
            {
                DriverInfoListView item = this._allAlgos.FirstOrDefault(x => x.DriverInfo.DriverId == algo.DriverInfo.DriverId);

                if (item != null)
                {
                    item.IsChecked = algo.IsChecked = selectAll;
                }
            }
        }

        /// <summary>
        /// Applies the filters.
        /// </summary>
        public void ApplyFilters()
        {
            // A copy, so the removals below never touch _allAlgos.
            var filtered = (from x in this._allAlgos select x).ToList();

            this.UiDispatcher.Invoke(new Action(() => this.RemoteAlgoList.Clear()));

            if (this.ShowDownloadedFilter)
            {
                foreach (DriverInfoListView item in filtered.Where(x => x.IsDownloaded).ToArray())
                {
                    filtered.Remove(item);
                }
            }

            foreach (DriverInfoListView item in filtered)
            {
                // Each item is added with its own dispatcher call.
                this.UiDispatcher.Invoke(new Action(() => this.RemoteAlgoList.Add(item)));
            }
        }
        #endregion

        /// <summary>
        /// An extension which helps the presenter with viewing remote drivers
        /// </summary>
        public class DriverInfoListView : PresenterBase
        {
            /// <summary>
            /// Whether or not this algo is checked
            /// </summary>
            private ChangeNotifier<bool> isChecked;

            /// <summary>
            /// Backing field for background color of item
            /// </summary>
            private ChangeNotifier<SolidColorBrush> customBackground;

            /// <summary>
            /// Gets or sets a value indicating whether this instance is checked.
            /// </summary>
            public bool IsChecked
            {
                get { return this.isChecked.Value; }
                set { this.isChecked.Value = value; }
            }

            /// <summary>
            /// Gets or sets the custom background.
            /// </summary>
            public SolidColorBrush CustomBackground
            {
                get { return this.customBackground.Value; }
                set { this.customBackground.Value = value; }
            }

            /// <summary>
            /// Gets or sets the driver info.
            /// </summary>
            public DriverInfo DriverInfo { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is downloaded.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is downloaded; otherwise, <c>false</c>.
            /// </value>
            public bool IsDownloaded { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="DriverInfoListView" /> class.
            /// </summary>
            /// <param name="driverInfo">The driver info.</param>
            public DriverInfoListView(DriverInfo driverInfo)
            {
                // The notifiers are created first because the IsChecked setter below dereferences
                // them. DriverInfo and IsDownloaded are plain properties and raise no
                // notification.
                this.isChecked = new ChangeNotifier<bool>(() => this.IsChecked, this.NotifyAction);
                this.customBackground = new ChangeNotifier<SolidColorBrush>(() => this.CustomBackground, this.NotifyAction);

                this.DriverInfo = driverInfo;
                // False equals the notifier's default, so this assignment raises no notification.
                this.IsChecked = false;
            }
        }
    }
}

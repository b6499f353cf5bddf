namespace AlbeRo.Viper.WpfPresenter
{
    #region Using Directives
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.IO;
    using System.Threading;
	using System.Threading.Tasks;
	using System.Linq;
    using System.Reflection;
    using System.Text;
	using System.Windows.Threading;
    using Utils;
    using AlbeRo.Viper.Data.Helpers;
    using AlbeRo.Viper.DriverInterface.Driver;
    using AlbeRo.Viper.DriverManagement;
	using AlbeRo.Viper.DriverManagement.Mapper;
    using AlbeRo.Viper.ProgrammerInterface.Data;
    using AlbeRo.Viper.ProgrammerInterface.Data.Constants;
	using AlbeRo.Viper.ProgrammerInterface.Service;
	using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;
    using AlbeRo.Viper.UI.Service;
	using AlbeRo.Viper.UI.Service.Provider.SQLite;
    using AlbeRo.Viper.WpfPresenter.DesignData;
	#endregion

    /// <summary>
    /// Maintains the state of this specific instance of the application.
    /// </summary>
    [CLSCompliant(false)]
    public class JobCreatorPresenter : JobRunnerPresenter
	{
        #region Private Variables

		private ChangeNotifier<SingleJobPresenter> newJobPresenter;
        private ChangeNotifier<LfmPresenter> lfmPresenter;

        private IDriverListProvider InternalAlgoListProvider;
        private IDriverListService InternalAlgoListService;
        private AlgoListLoader InternalAlgoLoader;

        private BackgroundWorker AlgoLoaderBackgroundWorker;

        private FileSystemWatcher AlgoFileWatcher;
        
        private DriverInfo _currentAlgo;

        private ChangeNotifier<int> _selectedCompression;
        
        #endregion

        #region Construction & Destruction

        /// <summary>
        /// Don't allow the use of this constructor.
        /// </summary>
        private JobCreatorPresenter()
        {
        }


        #endregion
		
		#region Constructors

		/// <summary>
	    /// Create the presenter instance with existing services.
		/// </summary>
		/// <param name="jobDirectory">The directory to look for and save jobs.</param>
		/// <param name="algoDirectory">The directory to look for, but not save, algorithms.</param>
		/// <param name="dispatcher">The UI thread dispatcher.</param>
		/// <param name="showLog">The dialog-showing logic.</param>
	    public JobCreatorPresenter(
            string jobDirectory,
            string algoDirectory,
            Dispatcher dispatcher,
            Action<string> showLog,
            string serviceEndpoint = "net.pipe://localhost/IndexingDefault/Default") : base(jobDirectory, dispatcher, showLog, serviceEndpoint)
		{
			// Save values that will help with binding and observing properties.
		    this.newJobPresenter = new ChangeNotifier<SingleJobPresenter>(() => this.NewJobPresenter, this.NotifyAction);
            // The notifiers must exist before the properties are assigned, because the setters
            // write through them.
            this.lfmPresenter = new ChangeNotifier<LfmPresenter>(() => this.LfmPresenter, this.NotifyAction);

            this._selectedCompression = new ChangeNotifier<int>(() => this.SelectedCompression, this.NotifyAction);

			// Set up the presenter for a single job, so it has the right operator levels.
			this.NewJobPresenter = new SingleJobPresenter(this.InternalJobPackager, this.ConfigurationAccessLevel, dispatcher);
            this.LfmPresenter = new LfmPresenter(this);

			// This must be set before the SqLiteProvider below, which reads it.
			this.AlgorithmIndexDirectory = algoDirectory;
            // On a faulted base, construction stops here. AlgoList, DeviceList, the loader, the
            // worker and the watcher stay null.
            if (this.IsFaultedState)
            {
                return;
            }
            
			// algoDirectory must not be null. The comparison is ordinal and case-sensitive.
			// Setting both the current and the new directory leaves UpdateAlgoIndex with no
			// pending change.
			if (!algoDirectory.Equals(this.DirectoryPresenter.AlgoDirectory))
			{
                this.DirectoryPresenter.AlgoDirectory = this.DirectoryPresenter.NewAlgoDirectory = algoDirectory;
			}

			// Set the default 7-Zip compression level.
			this.ArchiveFactory.CompressionLevel = JobCompressionLevel.High;
			// The enum value cast to int is used as an index into CompressionLevels, which lists
			// the names in Enum.GetValues order (sorted by value). That index is correct only
			// while JobCompressionLevel values run 0, 1, 2… without gaps.
			this.SelectedCompression = (int)this.ArchiveFactory.CompressionLevel;

            // Create the Extractor to hook up the Algorithm index.
            DriverExtractor algoExtractor = new DriverExtractor(this.ArchiveFactory, new AlbeRo.Viper.Security.DSAXmlValidator());
            // Createa Algorithm Indexing Service.
            this.SqLiteProvider = new SqLiteProvider(this.JobIndexDirectory, this.AlgorithmIndexDirectory, this.ProgrammerIndexDirectory);
            this.InternalAlgoListProvider = this.SqLiteProvider;
            this.InternalAlgoListService = new DriverService(algoExtractor, this.InternalAlgoListProvider);
			
			this.AlgoList = new ObservableCollection<DriverInfo>();
            this.DeviceList = new ObservableCollection<DriverInfo>();

			// CreateAlgoService reads DirectoryPresenter.AlgoDirectory, so it must run after that
			// is set above. AlgoList and DeviceList must already exist for UpdateAlgoList.
			this.CreateAlgoService();

            this.StartAlgorithmFileWatcher();

			// This starts after CreateAlgoService and the watcher because the polling loop
			// dereferences the worker and the loader. The loop holds a thread-pool thread until
			// the worker is cancelled.
			Task.Factory.StartNew(new Action(this.CheckAlgoIndex));
		}

		#endregion
		#region Public Properties

	    /// <summary>
	    /// Gets the configured job presenter.
	    /// </summary>
	    public SingleJobPresenter NewJobPresenter
		{
			get { return this.newJobPresenter.Value; }
			private set { this.newJobPresenter.Value = value; }
		}

        /// <summary>
        /// Gets or sets an LFM  presenter.
        /// </summary>
        public LfmPresenter LfmPresenter
        {
            get { return this.lfmPresenter.Value; }
            set { this.lfmPresenter.Value = value; }
        }

		#region UI Properties

		/// <summary>
        /// Gets the title of this tab.
        /// </summary>
        public string MainWindowTitleText
		{
			get
			{
				return "LumenX Job Creator";
			}
		}

        /// <summary>
        /// Gets or sets the collection of supported devices for the loaded <see cref="AlgoList"/>.
        /// </summary>
        public ObservableCollection<DriverInfo> DeviceList { get; protected set; }

        /// <summary>
        /// Gets or sets the collection of loaded algorithms.
        /// </summary>
        public ObservableCollection<DriverInfo> AlgoList { get; protected set; }

        /// <summary>
        /// The selected index of the algorithm list.
        /// </summary>
        public int SelectedCompression
        {
            get { return this._selectedCompression.Value; }
            set
            {
                // value must be a valid index into CompressionLevels, or the getter throws before
                // anything is stored. The factory level is set before the notifier.
                this.ArchiveFactory.CompressionLevel = (JobCompressionLevel) Enum.Parse(typeof(JobCompressionLevel), this.CompressionLevels[value]);
                this._selectedCompression.Value = value;
            }
        }

        public ObservableCollection<string> CompressionLevels
        {
            get
            {
                // A new collection is built on every get.
                var values = Enum.GetValues(typeof(JobCompressionLevel));
                var stringValues = new ObservableCollection<string>();
                foreach(var value in values)
                {
                    stringValues.Add(value.ToString());
                }

                return stringValues;
            }
        }
        #endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Check periodically if the algo list has been updated.
        /// </summary>
        private void CheckAlgoIndex()
        {
            // Set up an algo list polling loop.
            while (!this.AlgoLoaderBackgroundWorker.CancellationPending)
            {
                if (this.InternalAlgoLoader.Poll())
                {
                    this.UpdateAlgoList();
                }

                // Polls every 5 s.
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Create the algorithm list service.
        /// </summary>
        private void CreateAlgoService()
        {
            // Create a driverloader with no last accessed indices.
            this.InternalAlgoLoader = new AlgoListLoader(this.DirectoryPresenter.AlgoDirectory, this.InternalAlgoListService);
            this.AlgoLoaderBackgroundWorker = new BackgroundWorker();
            // DoWork calls the loader directly, so the loader receives the worker as sender and
            // can report progress. A new loader starts with FilesChanged true, so its first load
            // re-indexes.
            this.AlgoLoaderBackgroundWorker.DoWork += this.InternalAlgoLoader.LoadAlgoList;
            this.AlgoLoaderBackgroundWorker.RunWorkerCompleted += this.AlgoLoaderBackgroundWorkerWorkCompleted;
            this.AlgoLoaderBackgroundWorker.WorkerReportsProgress = true;
            this.AlgoLoaderBackgroundWorker.WorkerSupportsCancellation = true;
        }

        private static AutoResetEvent fileWatcherEvent;
        private void StartAlgorithmFileWatcher()
        {
            // The event is static and shared by all instances, and it starts signalled so the
            // first change event can proceed. Creating another presenter replaces it.
            fileWatcherEvent = new AutoResetEvent(true);

            // The constructor throws if the algorithm directory does not exist. Only Created and
            // Deleted are watched, with no file filter, so renames and content changes do not
            // trigger a re-index.
            FileSystemWatcher watcher = new FileSystemWatcher(this.DirectoryPresenter.AlgoDirectory);
            FileSystemEventHandler handler = (sender, args) =>
            {
                try
                {
                    // This serialises change events so that only one re-index runs at a time.
                    // Later events wait here in turn.
                    fileWatcherEvent.WaitOne();
                    this.InternalAlgoLoader.FilesChanged = true;
                    this.InternalAlgoLoader.LoadAlgoList(null, null);
                    // This runs on a watcher thread while the event is held. UpdateAlgoList then
                    // blocks on Dispatcher.Invoke until the UI thread has applied the changes.
                    UpdateAlgoList();
                }
                catch (Exception)
                {
                    Logger.Error("Error indexing file");
                }
                finally
                {
                    // The event is released in finally, so an indexing error does not block later
                    // change events.
                    fileWatcherEvent.Set();
                }
            };
            watcher.Deleted += handler;
            watcher.Created += handler;
            watcher.EnableRaisingEvents = true;
            this.AlgoFileWatcher = watcher;
        }

        /// <summary>
        /// Takes the values loaded into memory by the background worker and
        /// enumerates them into the UI-bindable lists.
        /// </summary>
        protected void UpdateAlgoList()
        {
            // The bound collections are read and changed only on the UI thread. Dispatcher.Invoke
            // is synchronous, so the caller waits.
            if (this.UiDispatcher != null && !this.UiDispatcher.CheckAccess())
            {
                // The bound lists are compared and changed on the UI thread only.
                this.UiDispatcher.Invoke(new Action(this.UpdateAlgoList));
                return;
            }

            Logger.Debug("Algo list updated!");

            DriverInfo[] newAlgos, deletedAlgos, newDevices, deletedDevices;
            // If nothing has been loaded yet, no deletions are made, and the current contents are
            // passed as the new items.
            if (this.InternalAlgoLoader.LoadedAlgos == null)
            {
                newAlgos = this.AlgoList.ToArray();
                deletedAlgos = new DriverInfo[0];
                newDevices = this.DeviceList.ToArray();
                deletedDevices = new DriverInfo[0];
            }
            else
            {
	            // Except keys on DriverId and yields distinct keys. Split part-name copies share
	            // the DriverId of their original, so only the first entry with a given DriverId
	            // counts as new.
	            newAlgos = this.InternalAlgoLoader.LoadedAlgos.Except(this.AlgoList, new KeyComparer<DriverInfo, ulong>(x => x.DriverId)).ToArray();
	            newDevices = this.InternalAlgoLoader.LoadedAlgos.Except(this.DeviceList, new KeyComparer<DriverInfo, ulong>(x => x.DriverId)).ToArray();

	            deletedAlgos = this.AlgoList.Except(this.InternalAlgoLoader.LoadedAlgos, new KeyComparer<DriverInfo, ulong>(x => x.DriverId)).ToArray();
	            deletedDevices = this.DeviceList.Except(this.InternalAlgoLoader.LoadedAlgos, new KeyComparer<DriverInfo, ulong>(x => x.DriverId)).ToArray();
            }

            Action updateAction;
            // Only the list chosen by the loader's DeviceList flag is changed. The diff for the
            // other list is computed but not applied.
            if (this.InternalAlgoLoader.DeviceList)
            {
                updateAction = () =>
                    {
                        foreach (DriverInfo item in deletedDevices)
                        {
                            this.DeviceList.Remove(item);
                        }

                        this.DeviceList.AddMultiple(newDevices);
                    };
            }
            else
            {
                updateAction = () =>
                    {
                        foreach (DriverInfo item in deletedAlgos)
                        {
                            this.AlgoList.Remove(item);
                        }

                        this.AlgoList.AddMultiple(newAlgos);
                    };
            }

            // At this point the code is already on the UI thread (or there is no dispatcher), so
            // Invoke runs the action inline.
            if (this.UiDispatcher != null)
            {
                this.UiDispatcher.Invoke(updateAction);
            }
            else
            {
                updateAction();
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Loads an algorithm list for the given filter text.
        /// </summary>
        /// <param name="filterText">
        /// The filter text, to search for specific algorithms.  Generally, <c>null</c>,
        /// so all supported algorithms are displayed.
        /// </param>
        public void LoadAlgoList(string filterText)
        {
            // IsBusy is cleared only in AlgoLoaderBackgroundWorkerWorkCompleted, and it also
            // guards RunWorkerAsync, which would throw if the worker were still running.
            if (this.IsBusy)
            {
                this.StatusText = "Error: already loading or filtering algorithm list, please try again in a few seconds.";
                Logger.Debug(this.StatusText);
                System.Console.Beep();
                return;
            }

            this.IsBusy = true;

            // The list is emptied before the worker runs, and the completed handler refills it
            // with AddOnce.
            this.AlgoList.Clear();
            this.StatusText = "Updating algo list using directory: " + this.InternalAlgoLoader.AlgoDir;
            Logger.Debug(this.StatusText);
            
            // This flag tells both the loader and the completed handler which list is being
            // filled.
            this.InternalAlgoLoader.DeviceList = false;

            this.AlgoLoaderBackgroundWorker.RunWorkerAsync(filterText);
        }

        /// <summary>
        /// Loads the device list based on the algorithms in the algo directory.
        /// </summary>
        /// <param name="filterText">
        /// The filter text, to search for specific algorithms.  Generally, <c>null</c>,
        /// so all supported algorithms are displayed.
        /// </param>
        public bool LoadDeviceList(string filterText)
        {
            if (this.IsBusy)
            {
                this.StatusText = "Error: already loading or filtering device list, please try again in a few seconds.";
                Logger.Debug(this.StatusText);
                System.Console.Beep();
                return false;
            }

            // Check if there are algo information files in the directory.
            string adapterInfoDirPath = Path.Combine(this.DirectoryPresenter.AlgoDirectory, "AdapterInfo");
            var dirInfo = new DirectoryInfo(adapterInfoDirPath);
            // At least one AdapterInfo\*.xml file is required. IsBusy is not set when this check
            // fails.
            if (!dirInfo.Exists || dirInfo.GetFiles("*.xml").Length == 0)
            {
                this.StatusText = "Missing AdapterInfos; please use AlgoUpdater in the Settings window to download.";
                this.NotificationPresenter.AddNewNotification("Missing AdapterInfos", this.StatusText, -1, Environment.MachineName);
                Logger.Debug(this.StatusText);
                System.Console.Beep();

                return false;
            }

            this.IsBusy = true;

            this.DeviceList.Clear();

            this.StatusText = "Updating device list based on algos in directory: " + this.InternalAlgoLoader.AlgoDir;
            Logger.Debug(this.StatusText);

            this.InternalAlgoLoader.DeviceList = true;
            
            this.AlgoLoaderBackgroundWorker.RunWorkerAsync(filterText);
            return true;
        }

		/// <summary>
		/// Response to the complete algorithm list.
		/// </summary>
		public void AlgoLoaderBackgroundWorkerWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
            // On error, IsBusy is cleared and the list stays empty.
            if (e.Error != null)
            {
                this.StatusText = "Error indexing algorithms.";
                Logger.DebugException(this.StatusText, e.Error);
                this.IsBusy = false;
                return;
            }

            // RunWorkerCompleted is raised on the thread that started the worker, so LoadedAlgos
            // (a deferred query) is enumerated here.
            foreach (var algo in this.InternalAlgoLoader.LoadedAlgos ?? Enumerable.Empty<DriverInfo>())
		    {
		        if (this.InternalAlgoLoader.DeviceList)
		        {
		            this.DeviceList.AddOnce(algo);
		        }
                else
		        {
                    this.AlgoList.AddOnce(algo);
		        }
		    }
            // The status reflects only whether top-level *.algpkg files exist, not how many
            // entries were loaded.
            var algorithmFiles = Directory.Exists(this.InternalAlgoLoader.AlgoDir) ? Directory.GetFiles(this.InternalAlgoLoader.AlgoDir, "*" + ".algpkg", SearchOption.TopDirectoryOnly) : new string[0];
            if (algorithmFiles.Any())
			{
                if (InternalAlgoLoader.DeviceList)
			    {
                    this.StatusText = "Device list updated using directory: " + this.InternalAlgoLoader.AlgoDir;
                }
			    else
			    {
                    this.StatusText = "Algorithm list updated using directory: " + this.InternalAlgoLoader.AlgoDir;
                }
			}
			else
			{
                this.StatusText = "Warning: there are no algorithms in the current algorithm directory, go to Settings -> Settings for more information.";
			    System.Console.Beep();
			}

            Logger.Debug(this.StatusText);
			this.IsBusy = false;
		}

		/// <summary>
		/// If the selected item is an algorithm.
		/// </summary>
		/// <param name="selectedAlgo">The selected object.</param>
		/// <returns><c>True</c> if the selection is valid, <c>false</c> otherwise.</returns>
		public bool SelectAlgoByItem(object selectedAlgo)
		{
		    if (selectedAlgo != null)
		    {
		    }

		    return false;
		}

		/// <summary>
		/// Select the algorithm by its index.
		/// </summary>
		/// <param name="index">The selected index.</param>
		/// <returns><c>True</c> if the selection is valid, <c>false</c> otherwise.</returns>
		public bool SelectAlgoByIndex(int index)
		{
			return false;
		}

        /// <summary>
        /// Select a device.
        /// </summary>
        /// <param name="selectedDevice">The selected device.</param>
        /// <returns><c>True</c> if the selection is valid, <c>false</c> otherwise.</returns>
        public bool SelectDeviceByItem(object selectedDevice = null)
        {
            // The selection only sets the device filter for the next load. Anything that is not a
            // DriverInfo clears both fields, which switches the filter off.
            if (selectedDevice != null && selectedDevice is DriverInfo)
            {

                var deviceDriver = selectedDevice as DriverInfo;

                InternalAlgoLoader.DeviceFilterDevicePackage = deviceDriver.DevicePackage;
                InternalAlgoLoader.DeviceFilterPartname = deviceDriver.DeviceMenuName;

            }
            else
            {
                InternalAlgoLoader.DeviceFilterDevicePackage = String.Empty;
                InternalAlgoLoader.DeviceFilterPartname = String.Empty;
            }
            return selectedDevice is DriverInfo;
        }

        /// <summary>
        /// Select a device by its index.
        /// </summary>
        /// <param name="index">The selected index.</param>
        /// <returns><c>True</c> if the selection is valid, <c>false</c> otherwise.</returns>
        public bool SelectDeviceByIndex(int index)
        {
            if (index <= -1)
            {
                return this.SelectDeviceByItem(null);
            }

            // An index past the end of DeviceList throws.
            return this.SelectDeviceByItem(this.DeviceList[index]);
        }

        /// <summary>
        /// Clears the loaded algo index.
        /// </summary>
        public void ClearAlgoIndex()
        {
            this.AlgoList.Clear();
            this.DeviceList.Clear();
        }

        /// <summary>
        /// Update the algorithm index due to operator change.
        /// </summary>
        /// <returns><c>True</c> if the index was updated correctly, <c>false</c> if
        /// an error occurred with the new index directory.</returns>
        public bool UpdateAlgoIndex()
        {
            string error = this.CheckNewDirectoryForError(this.DirectoryPresenter.NewAlgoDirectory);
            if (string.IsNullOrEmpty(error))
            {
                this.DirectoryPresenter.AlgoDirectory = this.DirectoryPresenter.NewAlgoDirectory;
                this.InternalAlgoLoader.AlgoDir = this.DirectoryPresenter.AlgoDirectory;
                // Setting Path throws if the directory does not exist. FilesChanged is set
                // afterwards so that the next load re-indexes the new directory.
                this.AlgoFileWatcher.Path = this.DirectoryPresenter.AlgoDirectory;
                this.InternalAlgoLoader.FilesChanged = true;

                this.ClearAlgoIndex();
                // This returns false if LoadDeviceList refuses (busy, or no AdapterInfo files),
                // even though the directory has already been switched.
                if (this.LoadDeviceList(string.Empty))
                {
                    return true;
                }
            }
            else
            {
                this.StatusText = error;
                Logger.Debug(this.StatusText);
            }

            return false;
        }

        /// <summary>
        /// Either brings up the new job dialog in edit mode or displays an error if
        /// not edit mode cannot be applied
        /// </summary>
        /// <returns>True if it is possible to edit the job, false otherwise</returns>
        public bool EditSelectedJob()
        {
            IProgrammingJob selectedJob = this.SelectedJobPresenter.GetSelectedJob();
            
            // Editing needs a job no newer than this runtime that is not in ReadyToPerform. The
            // final else is reached only on a version mismatch.
            if (selectedJob.MinRuntimeVersion <= Version && selectedJob.ArchiveMode != JobArchiveMode.ReadyToPerform)
            {
                IProgrammingJob newJob = null;
                try
                {
                    newJob = this.InternalJobLoader.LoadFullJob(selectedJob.JobId);
                }
                catch (Exception e)
                {
                    Logger.DebugException("Could not load full job.", e);
                }

                if (newJob != null)
                {
                    this.NewJobPresenter.SetNewProgrammingJob(newJob);
                    this.NewJobPresenter.SetForEdit(false);
                    return true;
                }
                else
                {
                    this.StatusText = "Error attempting to load job into memory. Please try again.";
                    Logger.Warn(this.StatusText);
                }
            }
            else if (selectedJob.ArchiveMode == JobArchiveMode.ReadyToPerform)
            {
                this.StatusText = "Cannot edit archived job that is in the Ready state.";
                Logger.Warn(this.StatusText);
            }
            else
            {
				this.StatusText =
                    "This Job (V" + selectedJob.MinRuntimeVersion + ") is not compatible with the current version of JR/JC (V" + this.Version + "). Please update your version of JR/JC (or recreate the job at this older version).";
                Logger.Warn(this.StatusText);
            }

            return false;
        }

        #region Debug Tools

        /// <summary>
        /// Display a job with known properties.
        /// </summary>
        public void DbgEditMockJob(bool readOnly)
        {
            MockJobPresenter job = new MockJobPresenter();
            this.NewJobPresenter.SetNewProgrammingJob(job.GetSelectedJob());
            
            if (readOnly)
            {
                this.NewJobPresenter.SetIsReadOnlyFlag();                
            }
        }

        public void DbgPerformanceMockJob(bool readOnly)
        {
            MockJobPresenter job = new MockJobPresenter();
            this.ConfigurationAccessLevel.CurrentAccessLevel = ConfigurationAccessLevel.Performance;
            this.NewJobPresenter.SetNewProgrammingJob(job.GetSelectedJob());

            if (readOnly)
            {
                this.NewJobPresenter.SetIsReadOnlyFlag();
            }
        }

        /// <summary>
        /// Get a display-able string of all located algorithms.
        /// </summary>
        /// <returns>The located algorithms.</returns>
        public string DbgTestAlgoDb()
        {
            IEnumerable<DriverInfo> allAlgos = this.InternalAlgoListService.GetAllDrivers();

            StringBuilder builder = new StringBuilder();
            foreach (DriverInfo algo in allAlgos)
            {
                builder.AppendLine(algo.ToString());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Test long paragraph text.
        /// </summary>
        public void DbgTestButtonOnAlgoEdit()
        {
            this.NewJobPresenter.OperatorNotes = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Aenean nisi nisl, interdum vitae augue vel, varius pellentesque diam. Suspendisse potenti. Cras orci dolor, mollis eget risus sed, pellentesque convallis magna. Etiam accumsan ut sem ut posuere. Nam non dolor in ligula fermentum mattis. Nullam iaculis convallis nulla ultrices aliquet. Curabitur egestas quis diam vel ultrices. Vivamus vel luctus turpis. In sodales elit et vulputate convallis. Pellentesque auctor bibendum porttitor. Curabitur laoreet magna nec leo pretium aliquam. Aliquam erat volutpat. Quisque ac sapien viverra, fringilla neque volutpat, ultricies nibh.";
        }

        /// <summary>
        /// Cancel algorithm loading from the Debug tab.
        /// </summary>
        public void DbgCancelAlgoLoading()
	    {
			this.AlgoLoaderBackgroundWorker.CancelAsync();
		    this.JobLoaderBackgroundWorker.CancelAsync();
	    }

        #endregion

        #region NEWJOB
        /// <summary>
        /// Make a duplicate of the selected job
        /// </summary>
        /// <param name="index">The index do the selected algorithm</param>
        public void DuplicateJob(int index)
        {
            if (index > -1)
            {
                this.DuplicateJob(this.JobList[index]);
            }
            else
            {
                this.DuplicateJob(null);
            }
        }
        
        /// <summary>
        /// Make a duplicate of selected job
        /// </summary>
        public void DuplicateJob(object selectedJob = null)
        {
            if (selectedJob != null && selectedJob is JobInfo)
            {
                IProgrammingJob job = this.InternalJobService.GetJob((selectedJob as JobInfo).JobId);
                int copyNumber = 1;

                // This finds the first free "Name Copy (n)" by exact name match, starting at 1.
                // Example: with "Pump Copy (1)" and "Pump Copy (2)" present, the copy is named
                // "Pump Copy (3)".
                while(this.JobList.FirstOrDefault(x => x.JobName == string.Format("{0} Copy ({1})", job.Name, copyNumber)) != null)
                {
                    copyNumber++;
                }
                
                
                job.Name = string.Format("{0} Copy ({1})", job.Name, copyNumber);
                job.ArchiveMode = JobArchiveMode.Disabled;
                job.FirmwareMismatchMode = (int)VersionMismatchMode.MatchLatest;
                job.HardwareMismatchMode = (int)VersionMismatchMode.MatchLatest;
                // Because VersionControls is emptied, SaveJobToDisk copies no firmware packages
                // into the duplicate.
                job.VersionControls = new Collection<VersionControl>();

                this.NewJobPresenter.SetNewProgrammingJob(job);
                this.NewJobPresenter.SetForEdit(true);
                // IsDuplicate makes SaveJobToDisk refuse the source path and keep the original
                // file in place.
                this.NewJobPresenter.IsDuplicate = true;    
            }

            return;
        }

        /// <summary>
        /// Returns false if unable to save the job to disk; syncs gui with model
        /// </summary>
        /// <returns>False on an error, otherwise true</returns>
        public bool SaveJobToDisk()
        {
            string adapterInfoDirectory = Path.Combine(this.DirectoryPresenter.AlgoDirectory, "AdapterInfo");
            var adapterInfoDirInfo = new DirectoryInfo(adapterInfoDirectory);
            if (!adapterInfoDirInfo.Exists)
            {
                this.StatusText = "Save failed! Missing adapter information; please use AlgoUpdater in the Settings window to download.";
                Logger.Warn(this.StatusText);
                return false;
            }

            this.NewJobPresenter.ValidateJob();
            if (this.NewJobPresenter.HasErrors && !this.NewJobPresenter.IsValidated)
            {
                this.StatusText = "Save failed! Fix validation errors shown and try again please.";
                Logger.Warn(this.StatusText);
                return false;
            }

            // The pattern is a prefix match. Adapter "12" also matches "123.xml".
            if (adapterInfoDirInfo.GetFiles(this.NewJobPresenter.AdapterId + "*.xml").Length == 0)
            {
                this.StatusText = string.Format("Save failed! Missing information about adapter {0}; please use AlgoUpdater in the Settings window to download.", this.NewJobPresenter.AdapterId);
                Logger.Warn(this.StatusText);
                return false;
            }

            // Only a rooted job directory is created. A relative one fails with the text from
            // CheckNewDirectoryForError.
            if (!Directory.Exists(this.DirectoryPresenter.JobDirectory))
            {
                try
                {
                    if (Path.IsPathRooted(this.DirectoryPresenter.JobDirectory))
                    {
                        Directory.CreateDirectory(this.DirectoryPresenter.JobDirectory);
                    }
                    else
                    {
                        this.StatusText = this.CheckNewDirectoryForError(this.DirectoryPresenter.JobDirectory);
                        Logger.Warn(this.StatusText);
                        return false;
                    }
                }
                catch (Exception)
                {
                    this.StatusText = this.CheckNewDirectoryForError(this.DirectoryPresenter.JobDirectory);
                    Logger.Warn(this.StatusText);
                    return false;
                }
            }

            string error = this.CheckFileNameForError(this.NewJobPresenter.JobName);
            if (!string.IsNullOrEmpty(error))
            {
                this.StatusText = error;
                Logger.Warn(this.StatusText);
                return false;
            }

            // Example: JobDirectory "C:\Jobs" and JobName "Pump" give "C:\Jobs\Pump.jobpkg".
            string path = Path.Combine(this.DirectoryPresenter.JobDirectory, this.NewJobPresenter.JobName + ".jobpkg");
            // This copies the edited properties into the job before it is read back below.
            this.NewJobPresenter.SetProgrammingJobFromProperties();

            ProgrammingJob job = this.NewJobPresenter.GetSelectedJob() as ProgrammingJob;
            if (job == null)
            {
                Logger.Debug("Unable to cast job from presenter to ProgrammingJob object.");
                this.StatusText = "Unable to save job; please close, restart application, and try again.";
                return false;
            }

            // If the runtime type of Driver has no public instance AdapterId property, GetProperty
            // returns null and SetValue throws.
            PropertyInfo pi = job.Driver.GetType().GetProperty("AdapterId",
                                                              BindingFlags.Public |
                                                              BindingFlags.Instance);
            pi.SetValue(job.Driver, this.NewJobPresenter.AdapterId, null);

            // The comparison is culture-invariant and case-insensitive. A duplicate may not be
            // saved over the package it was copied from.
            if (this.NewJobPresenter.IsDuplicate && path.Equals(job.FilePath, StringComparison.InvariantCultureIgnoreCase))
            {
                this.StatusText = string.Format("Save failed! {0} already exists. Use a different name or edit the existing job.", Path.GetFileName(path));
                Logger.Warn(this.StatusText);
                return false;
            }

            // Re-saving to the job's own path is allowed. Any other existing file at the target
            // path is refused.
            if (!path.Equals(job.FilePath, StringComparison.InvariantCultureIgnoreCase) && File.Exists(path))
            {
                this.StatusText = string.Format("Save failed! {0} already exists. Please use a different name.", Path.GetFileName(path));
                Logger.Warn(this.StatusText);
                return false;
            }

            // Check compatible algo version from job.
            var jobMinCreatorVersion = job.Driver.AlgoVersioning.MinJobCreatorVersion.FullVersion();
            if (this.Version < jobMinCreatorVersion)
            {
                this.StatusText = string.Format("Save failed! Algorithm requires a newer version of JobCreator to package a job.  Please update your JobCreator to V{0} or newer.", jobMinCreatorVersion);
                Logger.Warn(this.StatusText);
                return false;
            }

            job.Modified = DateTime.Now;
            // Every save gives the job a new JobId. The reload after indexing below uses this id.
            job.JobId = Guid.NewGuid().ToString();
            job.Version = this.Version;
            job.MinRuntimeVersion = "1.0.0.15".FullVersion();

			bool cleanFilesCreate = false;

            // If the job already has a package, it is rebuilt from the driver inside that package.
            // Otherwise it is built from the algorithm file chosen in CreateNewJob.
            if (!string.IsNullOrEmpty(job.FilePath))            // archive
            {
                // If the job and path are equal, the operator is re-saving a job.
                string tempJobPath = job.FilePath;
                job.TotalDataSize = 0; // We need to recalculate the total data size, since this could be a resave.

                // Don't save the job directly to the user-selected (or original) path.  First move it to
                // temp.
                string tempFile = Utils.TempFileManager.GetTempFileName();
                using (FileStream fs = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
						// First, we need to get the driver out of the existing job package.
						using (var extractor = this.ArchiveFactory.ExtractArchive(tempJobPath))
						{
							// The driver comes from the existing package, not from the algorithm
							// folder.
							extractor.ExtractFile("driver.algpkg", "locked", ms);
						}

                        this.InternalJobPackager.SavePackage(job, ms, fs, DirectoryPresenter.AlgoDirectory);
                    }
                }

                // Now copy the references files to that same location.
                using (var extractor = this.ArchiveFactory.ExtractArchive(tempJobPath))
                {
                    // Add serial number files
                    var serialNumberEntries = extractor.FileEntries.Where(e => e.Filename.StartsWith("PSV-SN-"));
                    foreach (var serialNumberEntry in serialNumberEntries)
                    {
                        using (var archiveFactory = new SevenZipArchiveFactory().CreateArchive())
                        {
                            using (var stream = new MemoryStream())
                            {
                                extractor.ExtractFile(serialNumberEntry.Filename, stream);
                                archiveFactory.AddFileToExistingArchive(tempFile, serialNumberEntry.Filename, stream);
                            }
                        }
                    }

                    // Copy the firmware update package.
                    var firmwareVersionControl = job.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.ProgrammerFirmware);
                    if (firmwareVersionControl != null)
                    { 
                        string firmwarePackageName = ProgrammerUpdatePresenter.GetUpdatePackageFileName(firmwareVersionControl);
                        ArchiveEntry firmwarePackageEntry = extractor.FileEntries.SingleOrDefault(e => e.Filename.EndsWith(firmwarePackageName));
                        if (firmwarePackageEntry != null)
                        {
                            using (var archiveFactory = new SevenZipArchiveFactory().CreateArchive())
                            {
                                using (var stream = new MemoryStream())
                                {
                                    extractor.ExtractFile(firmwarePackageEntry.Filename, stream);
                                    archiveFactory.AddFileToExistingArchive(tempFile, firmwarePackageEntry.Filename, stream);
                                }
                            }
                        }
                    }
                    
                    // Copy the system firmware update package.
                    var systemFirmwareVersionControl = job.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.SystemFirmware);
                    if (systemFirmwareVersionControl != null) 
                    {
                        string systemPackageName = ProgrammerUpdatePresenter.GetUpdatePackageFileName(systemFirmwareVersionControl);
                        ArchiveEntry systemPackageEntry = extractor.FileEntries.SingleOrDefault(e => e.Filename.EndsWith(systemPackageName));
                        if (systemPackageEntry != null)
                        {
                            using (var archiveFactory = new SevenZipArchiveFactory().CreateArchive())
                            {
                                using (var stream = new MemoryStream())
                                {
                                    extractor.ExtractFile(systemPackageEntry.Filename, stream);
                                    archiveFactory.AddFileToExistingArchive(tempFile, systemPackageEntry.Filename, stream);
                                }
                            }
                        }
                    }
                }

                // Make sure the jobs are closed before proceeding.
                for (int counter = 0; counter < 5; counter++)
                {
                    if (!tempJobPath.IsFileLocked())
                    {
                        break;
                    }
                    
                    // Wait half a second between retries.
                    Thread.Sleep(500);
                    if (counter == 4)
                    {
                        Logger.Warn(tempJobPath + " is still locked after waiting for archive to close.");
						cleanFilesCreate = true;
                    }
                }

                // Re-saving is done, now back up the old file and move the new one to it.
                if (!this.NewJobPresenter.IsDuplicate)
                {
                    for (int counter = 0; counter < 5; counter++)
                    {
                        if (!tempJobPath.IsFileLocked())
                        {
                            string backupFilePath = Utils.TempFileManager.GetTempFileName();
                            File.Move(tempJobPath, backupFilePath);
                            break;
                        }

                        // Wait half a second between retries.
                        Thread.Sleep(500);

                        Logger.Warn(tempJobPath + " is still locked; cannot backup.");
                    }
                }

				// This refuses to overwrite. If the old file could not be moved, re-saving to the
				// same path ends here.
				if (File.Exists(path))
				{
					StatusText = string.Format("Save failed! {0} exists before saving; is the file in use?", Path.GetFileName(path));
					Logger.Warn(StatusText);
					cleanFilesCreate = true;
				}
				else
				{
					File.Move(tempFile, path);
					Utils.TempFileManager.CleanTempDirectory();
				}
            }
            else																// algorithm
            {
				job.FilePath = path;
                // Save the algorithm to the file system.

                using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // This requires CreateNewJob to have set _currentAlgo. FileMode.OpenOrCreate
                    // does not truncate, and the check above ensures no file exists at path here.
                    this.InternalJobPackager.SavePackage(job, new MemoryStream(File.ReadAllBytes(this._currentAlgo.DriverLocation)), fs, DirectoryPresenter.AlgoDirectory);
                }
            }

		    if (!cleanFilesCreate)
		    {
		        this.StatusText = "Saved job: " + this.NewJobPresenter.JobName;
		        Logger.Info(this.StatusText);

                // Index the job.
                this.InternalJobService.IndexJob(path);

                // Make sure description isn't stale.
                job = this.InternalJobService.GetJob(job.JobId) as ProgrammingJob;

                this.NewJobPresenter.SetNewProgrammingJob(job);
		    }
		    else
		    {
        		// Set all the extracted jobs to be removed for next time.
	            var ranges = this.NewJobPresenter.Regions.SelectMany(region => region.Ranges);
				foreach (var range in ranges)
                {
                    range.JobDataLocation = null;
                }
		    }

            this.NewJobPresenter.SetForEdit(false);

            var validationErrors = this.NewJobPresenter.ValidationErrors;
            // This returns true only with no validation errors and no failed file step. Otherwise
            // HasErrors is set.
            if (validationErrors.Count <= 0 && !cleanFilesCreate)
            {
                return true;
            }

            this.NewJobPresenter.HasErrors = true;
            this.NewJobPresenter.ValidationErrors = validationErrors;
            return false;
        }

        /// <summary>
        /// Makes the selected job have the same properties as the one in the configurable area by saving it to disk
        /// then synch to disk job (that is the same)
        /// </summary>
        public void SetSelectedJobFromMemory()
        {
            ProgrammingJob currentJob = this.NewJobPresenter.GetSelectedJob() as ProgrammingJob;
            this.NewJobPresenter.SetProgrammingJobFromProperties();
            this.SelectedJobPresenter.SetNewProgrammingJob(currentJob);
        }

        /// <summary>
        /// Checks if an algo falls within the accepted version by index search
        /// </summary>
        /// <param name="index">the index of the list to be checked</param>
        /// <returns>If it falls within the minimum operating version</returns>
        public bool CheckAlgoVersion(int index)
        {
            if (index <= -1)
            {
                return this.CheckAlgoVersion(null);
            }
            return this.CheckAlgoVersion(this.AlgoList[index]);
        }

		/// <summary>
        /// Checks if an algo falls within the accepted version by item obj
		/// </summary>
        /// <param name="selectedAlgorithm">the item of the list to be checked</param>
		/// <returns>If it falls within the accepted version</returns>
        public bool CheckAlgoVersion(object selectedAlgorithm = null)
		{
            if (selectedAlgorithm != null && selectedAlgorithm is DriverInfo)
			{
                IDriver algo = this.InternalAlgoListService.GetDriver((selectedAlgorithm as DriverInfo).DriverId.ToString());

                var minVersion = algo.AlgoVersioning.MinJobCreatorVersion.FullVersion();
                if (this.Version < minVersion)
                {
                    var errMsg = string.Format("Algorithm version {0} not supported.", algo.AlgoVersioning.MinJobCreatorVersion);
                    this.StatusText = errMsg;

                    var viperException = new ViperExceptions.ViperException(PresenterErrorCodes.UnsupportedAlgorithm, string.Format("{0} Minimum version required: {1}", errMsg, minVersion));
                    this.NotificationPresenter.AddNewNotification(viperException);
                    return false;
                }

				return true;
			}

			return false;
		}

        /// <summary>
        /// By index search initiates the new job configuration
        /// </summary>
        /// <param name="index"></param>
        public void CreateNewJob(int index)
        {
            if (index > -1)
            {
                this.CreateNewJob(this.AlgoList[index]);
            }
            else
            {
                this.CreateNewJob(null);
            }
        }
        
        /// <summary>
        /// By item obj initiates the new job configuration
        /// </summary>
        /// <param name="selectedItem">The object to be converted to the appropriate algo</param>
        public void CreateNewJob(object selectedItem = null)
        {
            if (selectedItem != null && selectedItem is DriverInfo)
            {
                DriverInfo basicAlgo = selectedItem as DriverInfo;
                // Split part-name copies share their original's DriverId, so this loads the
                // multi-part driver. DriverLocation is kept from the list entry because
                // SaveJobToDisk reads that file.
                IDriver algo = this.InternalAlgoListService.GetDriver(basicAlgo.DriverId.ToString());
                this._currentAlgo = algo.ToDriverInfo();
                this._currentAlgo.DriverLocation = basicAlgo.DriverLocation;
				
                // For a split copy, the loaded driver's DeviceMenuName is replaced with the chosen
                // part name, so the new job targets that part.
                if (basicAlgo.PartNameDuplicate && algo.DeviceMenuName != basicAlgo.DeviceMenuName)
                {
                    PropertyInfo pi = algo.GetType().GetProperty("DeviceMenuName",
                                                                       BindingFlags.Public |
                                                                       BindingFlags.Instance);
                    pi.SetValue(algo, basicAlgo.DeviceMenuName, null);
                }
                
                this.NewJobPresenter.SetSelectedJobNew(algo, this.ConfigurationAccessLevel);
                this.NewJobPresenter.SetForEdit(true);
            }
        }

        /// <summary>
        /// By index search sets the LFM algorithm
        /// </summary>
        /// <param name="index"></param>
        public void SetLFMInfo(int index)
        {
            if (index > -1)
            {
                this.SetLFMInfo(this.AlgoList[index]);
            }
            else
            {
                this.SetLFMInfo(null);
            }
        }
        
        /// <summary>
        /// By item obj sets the LFM algorithm
        /// </summary>
        /// <param name="selectedItem">The object to be converted to the appropriate algo</param>
        public void SetLFMInfo(object selectedItem = null)
        {
            if (selectedItem != null && selectedItem is DriverInfo)
            {
                // NOTE: This might not be the serial programming algorithm, but there's nothing stopping us
                // from implementing LFM read or program for serial devices.
                DriverInfo basicAlgo = selectedItem as DriverInfo;
                IDriver algo = this.InternalAlgoListService.GetDriver(basicAlgo.DriverId.ToString());
                this.LfmPresenter.SetLfmAlgorithm(algo, basicAlgo.DriverLocation);
            }
        }
        
        /// <summary>
        /// Reads from the Master device with the single selected programmer
        /// </summary>
        public void LFM_ReadFromMasterDevice()
        {
			var selectedProgrammers = this.ProgrammerListPresenter.GetSelectedProgrammerList();
			// Exactly one programmer must be selected.
			if (selectedProgrammers.Count == 0 || selectedProgrammers.Count > 1)
			{
				string errMessage = "Please select only ONE programmer";
				this.StatusText = errMessage;
				Logger.Info(errMessage);
			}
			else
			{
				this.LfmPresenter.StartRead(selectedProgrammers[0]);
			}
		}

        #endregion

        #region Fileserach

        /// <summary>
        /// Delete job by selected index
        /// </summary>
        /// <param name="index"></param>
        public void RemoveJobByIndex(int index, string filterText = null)
        {
            if (index > -1)
            {
                this.RemoveJobByItem(this.JobList[index], filterText);
            }
            else
            {
                this.RemoveJobByItem(null, filterText);
            }
        }
        
        /// <summary>
        /// Delete job by selected item
        /// </summary>
        /// <param name="selectedJob"></param>
        public void RemoveJobByItem(object selectedJob, string filterText = null)
        {
            if (selectedJob == null || !(selectedJob is JobInfo))
            {
                this.StatusText = "Please select a job to delete.";
                return;
            }

            JobInfo job = selectedJob as JobInfo;

            try
            {
                // The file goes to the Recycle Bin. With OnlyErrorDialogs, a failure can show a
                // dialog, and cancelling it throws into the catch below. JobList changes only
                // after the delete succeeds.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(job.JobLocation, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                this.JobList.Remove(job);
                this.StatusText = string.Format("'{0}' deleted.", job.JobName);
            }
            catch (Exception ex)
            {
                this.StatusText = "Error deleting job; check logs";
                Logger.DebugException(this.StatusText, ex);
            }
        }

        /// <summary>
        /// Gets the algo info as a string to be stored into clipboard
        /// </summary>
        /// <param name="algoInfo">The given element to parse</param>
        /// <returns>The string representation of the clipboard</returns>
        public string GetAlgoInfoForClipboard(object algoInfo)
        {
            DriverInfo algo = algoInfo as DriverInfo;
            if (algo != null)
            {
                return algo.ToString();
            }
            return string.Empty;
        }

        
        #endregion

        /// <summary>
        /// Launch AlgoUpdater
        /// </summary>
        /// <param name="url">The url to download updates</param>
        public void LaunchAlgoUpdater(string url)
		{
            // When AlgoUpdater is installed, it is started through its ClickOnce shortcut. If that
            // shortcut is missing, nothing is launched. Otherwise the url is opened with the
            // shell's default handler.
            if (Utils.Windows.CheckInstalled(@"AlgoUpdater"))
		    {
                string algoUpdaterShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), @"AlbeRo", @"AlgoUpdater.appref-ms");
                if (File.Exists(algoUpdaterShortcut))
                {
                    System.Diagnostics.Process.Start(algoUpdaterShortcut);
                }
			}
			else
			{
				System.Diagnostics.Process.Start(url);
			}
			
		}

        #endregion

        #region Overriden JobRunnerPresenter Methods

        /// <summary>
        /// General call to update the job index, but also sets the algorithm list.
        /// </summary>
        /// <param name="filterText">The filter to use when searching again indexed files.</param>
        /// <returns><c>True</c> if the directory is valid and the index was updated, <c>false</c> if
        /// the directory is invalid.</returns>
        public override bool UpdateJobIndex(string filterText)
        {
        	// The algorithm services are rebuilt only if the base index update succeeded.
        	if (!base.UpdateJobIndex(filterText))
        	{
        		return false;
        	}
            // Recreate the Algorithm indexer
            var algoExtractor = new DriverExtractor(this.ArchiveFactory, new AlbeRo.Viper.Security.DSAXmlValidator());
            this.SqLiteProvider = new SqLiteProvider(this.JobIndexDirectory, this.AlgorithmIndexDirectory, this.ProgrammerIndexDirectory);
            this.InternalAlgoListProvider = this.SqLiteProvider;
            this.InternalAlgoListService = new DriverService(algoExtractor, this.InternalAlgoListProvider);
            // This replaces the loader and the worker and resets the device filter. The watcher
            // and the polling loop read these through this, so they use the new ones. A worker
            // that is still running is not stopped.
            this.CreateAlgoService();
            return true;
        }

        #endregion

        /// <summary>
        /// Represent an object that will load the algorithm list.
        /// </summary>
        private class AlgoListLoader
        {
            private static string _filter;

            private string _algoDir;
            private string _deviceFilterPartname;
            private string _deviceFilterDevicePackage;

            private bool isIndexing;
            private IEnumerable<DriverInfo> loadedAlgos;

            private IDriverListService algoSvc;

            private bool _filesChanged = true;

            /// <summary>
            /// Setup a loader for algorithms
            /// </summary>
            /// <param name="algoDir">The directory to load algorithms from.</param>
            /// <param name="algoService">The service to use to load the algorithms</param>
            public AlgoListLoader(string algoDir, IDriverListService algoService)
            {
                this._filesChanged = true;

                this.AlgoDir = algoDir;
                this.algoSvc = algoService;
                this.DeviceFilterDevicePackage = String.Empty;
                this.DeviceFilterPartname = String.Empty;
                this.isIndexing = false;
            }

            /// <summary>
            /// Gets or sets the algo dir this list loads from.
            /// </summary>
            public string AlgoDir
            {
                get
                {
                    return this._algoDir;
                }

                set
                {
                    this._algoDir = value;
                }
            }

            /// <summary>
            /// Gets or sets the part name used to filter the devices.
            /// </summary>
            public string DeviceFilterPartname
            {
                get
                {
                    return this._deviceFilterPartname;
                }

                set
                {
                    this._deviceFilterPartname = value;
                }
            }

            /// <summary>
            /// Gets or sets the device package used to filter the devices.
            /// </summary>
            public string DeviceFilterDevicePackage
            {
                get
                {
                    return this._deviceFilterDevicePackage;
                }

                set
                {
                    this._deviceFilterDevicePackage = value;
                }
            }

            /// <summary>
            /// Gets the handle to the list of algorithms loaded on the last load.
            /// </summary>
            public IEnumerable<DriverInfo> LoadedAlgos
            {
                get
                {
                    return this.loadedAlgos;
                }

                private set
                {
                    this.loadedAlgos = value;
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether we we're looking to populate a list of devices
            /// rather than drivers
            /// </summary>
            public bool DeviceList { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the files in this directory have changed.
            /// </summary>
            public bool FilesChanged
            {
                get { return this._filesChanged; }
                set { this._filesChanged = value; }
            }

            /// <summary>
            /// Load the algorithm list.
            /// </summary>
            /// <param name="sender">The sender of this event.</param>
            /// <param name="e">The rrguments for this event.</param>
            public void LoadAlgoList(object sender, DoWorkEventArgs e)
            {
                // The isIndexing flag makes an overlapping call return at once without loading.
                // The worker, the file watcher and Poll can all call this, so the caller that
                // arrives second keeps the previous LoadedAlgos.
                lock (this)
                {
                    if (this.isIndexing)
                    {
                        return;
                    }
                    else
                    {
                        this.isIndexing = true;
                    }
                }

                try
                {
                    if (sender is BackgroundWorker)
                    {
                        // Progress is reported only while the worker is busy. Calls with a null
                        // sender leave UIProgress set to the delegate from the last worker run.
                        Action<string, int> uiUpdater = (uiString, progress) =>
                            {
                                BackgroundWorker worker = sender as BackgroundWorker;
                                if (worker != null && worker.IsBusy)
                                {
                                    try
                                    {
                                        worker.ReportProgress(progress, uiString);
                                    }
                                    catch (Exception)
                                    {
                                        Logger.Error("Error updating Algorithm indexing progress");
                                    }
                                }
                            };
                        this.algoSvc.UIProgress = uiUpdater;
                    }

                    if (e != null)
                    {
                        // _filter is static, so all loader instances share it. Calls with null
                        // arguments (from the file watcher and Poll) keep the filter from the last
                        // worker run, so a refresh repeats the last search.
                        _filter = e.Argument as string;
                    }

                    if (!string.IsNullOrEmpty(_filter))
                    {
                        _filter = _filter.Trim();
                    }

                    // Update the index if there were file changes.
                    var pathsToIndex = new[] { this.AlgoDir };
                    // Re-indexing happens only when files have changed. The flag is cleared only
                    // after IndexDrivers returns, so if indexing throws, the next load tries
                    // again.
                    if (this._filesChanged)
                    {
                        this.algoSvc.IndexDrivers(pathsToIndex);
                        this._filesChanged = false;
                    }

                    IEnumerable<DriverInfo> returnSearch = string.IsNullOrEmpty(_filter) ? this.algoSvc.GetAllDrivers() : this.algoSvc.SearchDriverIndex(_filter);
                    List<DriverInfo> activeAlgoSearch = new List<DriverInfo>(returnSearch);

                    // This would be a nice LINQ but it breaks with deferred execution
                    foreach (DriverInfo algo in returnSearch.ToArray())
                    {
                        if (algo.PartNames.Count > 1)
                        {
                            foreach (string partName in algo.PartNames)
                            {
                                DriverInfo newAlgo = DriverInfo.DeepCopy(algo);
                                newAlgo.PartNameDuplicate = true;
                                newAlgo.PartNames = new List<string>();
                                newAlgo.PartNames.Add(partName);
                                newAlgo.DeviceMenuName = partName;
                                // Each split copy is inserted at the original's current position,
                                // which puts the copies ahead of the original and in part-name
                                // order. Example: [X] with PartNames [A, B] becomes [X-A, X-B, X].
                                // The multi-part original stays in the list.
                                activeAlgoSearch.Insert(activeAlgoSearch.IndexOf(algo), newAlgo);
                            }
                        }
                    }
                    returnSearch = activeAlgoSearch;

                    if (this.DeviceList)
                    {
                        // This keeps one entry per (DevicePackage, DeviceMenuName, AdapterId), and
                        // the first in list order wins. Because split copies come before their
                        // original, a copy is kept over the original when their keys match.
                        returnSearch =
                            returnSearch.GroupBy(
                                g =>
                                new {g.DevicePackage, g.DeviceMenuName, g.AdapterId}).Select(
                                    g => g.First());
                    }

                    // The device filter applies only when both the part name and the package are
                    // non-empty. Clearing either one turns it off.
                    if (this.DeviceFilterPartname != string.Empty && this.DeviceFilterDevicePackage != String.Empty)
                    {
                        returnSearch = returnSearch.Where(x => x.DeviceMenuName == this.DeviceFilterPartname && x.DevicePackage == DeviceFilterDevicePackage);
                    }
                
                    // LoadedAlgos holds a deferred query, not a list. Each enumeration re-runs the
                    // grouping and filtering, and the Where reads the device filter fields at that
                    // moment rather than at load time.
                    this.LoadedAlgos = returnSearch;
                }
                finally
                {
                    // This is cleared in finally so that a failed load does not make every later
                    // load return early.
                    this.isIndexing = false;
                }
            }

            /// <summary>
            /// This method loads a full algo.
            /// </summary>
            /// <param name="algoId">The known algo id.</param>
            /// <returns>The loaded algo.</returns>
            public IDriver LoadFullAlgo(string algoId)
            {
                return this.algoSvc.GetDriver(algoId);
            }

            /// <summary>
            /// Poll for new algo information.
            /// </summary>
            /// <returns><c>True</c> if the list was updated, <c>false</c> otherwise.</returns>
            public bool Poll()
            {
                // This returns true whenever the service reports a change, even when LoadAlgoList
                // returned early because another load was running.
                if (this.algoSvc.HasAlgosChanged())
                {
                    this.LoadAlgoList(null, null);

                    return true;
                }

                return false;
            }
        }
    }
}

/*
 * Lets a user choose memory regions and an adapter id from a loaded driver, then reads those
 * regions from a device in a remote programmer into data files, with live progress shown in a WPF
 * view. SetLfmAlgorithm must run first: it builds the region presenters and the adapter id choices
 * that StartRead, DoRead and the validation indexer rely on. StartRead connects to the programmer
 * over WCF, checks the socket and free disk space, then runs DoRead on a task whose continuation
 * is FinishRead on success or HandleReadErrors on a fault. DoRead starts
 * BackgroundProgressUpdater, which polls the size of the file being written. Cleanup stops that
 * updater and clears _worker, which is the guard against overlapping reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Programmer;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.HostTools;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using ViperExceptions;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Presenter for LFM-specific views
    /// </summary>
    public class LfmPresenter : PresenterBase, IDataErrorInfo
    {
        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #region Notified Properties

        private ChangeNotifier<List<LfmRegionPresenter>> lfmRegions;
        private ChangeNotifier<string> algorithmLocation;
        private ChangeNotifier<string> outputLocation;
        private ChangeNotifier<ProgrammerInfoV1> programmerInfo;
        /// <summary>
        /// Backing value for AdapterId; the getter overwrites it from SelectedAdapterId on every
        /// read.
        /// </summary>
        private uint _adapterId;
        /// <summary>
        /// Raw adapter ids from the driver, possibly with duplicates; AdapterIdStrings holds the
        /// distinct strings shown in the list.
        /// </summary>
        private List<uint> _adapterIds;

        private readonly ChangeNotifier<List<string>> _adapterIdStrings;

        private readonly ChangeNotifier<string> _adapterIdSettingError;

        private readonly ChangeNotifier<string> _selectedAdapterId;

        /// <summary>
        /// LFM memory regions determined from algorithm file loaded
        /// </summary>
        public List<LfmRegionPresenter> LfmRegions
        {
            get { return lfmRegions.Value; }
            set { lfmRegions.Value = value; }
        }

        /// <summary>
        /// location of algorithm file for an LFM region, specified by user
        /// </summary>
        public string AlgorithmLocation
        {
            get { return algorithmLocation.Value; }
            set { algorithmLocation.Value = value; }
        }

        /// <summary>
        /// location of where to write device data, specified by user
        /// </summary>
        public string OutputLocation
        {
            get { return outputLocation.Value; }
            set { outputLocation.Value = value; }
        }

        /// <summary>
        /// ipaddress of programmer and information on socket placement
        /// </summary>
        public ProgrammerInfoV1 ProgrammerInfo
        {
            get { return programmerInfo.Value; }
            set { programmerInfo.Value = value; }
        }

        /// <summary>
        /// gets the selected adapterId, otherwise zero
        /// </summary>
        public uint AdapterId
        {
            get
            {
                // The result is always derived from the selected list string, so a null, empty or
                // non-numeric selection yields 0; for example "7" gives 7 and "" gives 0.
                if (!uint.TryParse(SelectedAdapterId, out _adapterId))
                {
                    _adapterId = 0;
                }

                return _adapterId;
            }

            set
            {
                _adapterId = value;
            }
        }

        /// <summary>
        /// contains a list of unique adapterIds from algorithm
        /// </summary>
        public List<uint> AdapterIds
        {
            get
            {
                return _adapterIds;
            }
            set
            {
                // A null value throws at the Count check below, so callers always pass a list,
                // even an empty one.
                _adapterIds = value;
                List<string> uniqueAdapters = new List<string>();
                // With more than one raw id, a blank first entry is added so the list can show "no
                // choice yet"; [3, 4] becomes ["", "3", "4"], while [5] becomes just ["5"].
                if (_adapterIds.Count > 1)
                {
                    uniqueAdapters.Add(string.Empty);
                }

                // must have unique ids
                foreach (uint adapterId in _adapterIds.Where(a => !uniqueAdapters.Contains(a.ToString())))
                {
                    // The Where filter is evaluated lazily against uniqueAdapters as it grows, so
                    // a repeated id is skipped; [5, 5] gives ["", "5"], because the blank is added
                    // on the raw count of two.
                    uniqueAdapters.Add(adapterId.ToString());
                }

                // Replacing the whole list raises change notification, so the bound list box
                // reloads its items.
                AdapterIdStrings = uniqueAdapters;
            }
        }

        /// <summary>
        /// a list of string adapterIds in listbox
        /// </summary>
        public List<string> AdapterIdStrings
        {
            get { return _adapterIdStrings.Value; }
            set { _adapterIdStrings.Value = value; }
        }

        /// <summary>
        /// an error setting the value of the adapterId, error checking in validation
        /// </summary>
        public string AdapterIdSettingError
        {
            get { return _adapterIdSettingError.Value; }
            private set { _adapterIdSettingError.Value = value; }
        }

        /// <summary>
        /// the selected adapterId string, used for listbox
        /// </summary>
        public string SelectedAdapterId
        {
            get { return _selectedAdapterId.Value; }
            set { _selectedAdapterId.Value = value; }
        }

        /// <summary>
        /// a percent of finished reading to display on a progressbar
        /// </summary>
        public double Progress
        {
            get { return progress.Value; }
            set { progress.Value = value; }
        }
        /// <summary>
        /// an estimate of the speed of transport from programmer to server
        /// </summary>
        public string NetworkSpeed
        {
            get { return networkSpeed.Value; }
            set { networkSpeed.Value = value; }
        }
        /// <summary>
        /// text display for bytes read of total bytes
        /// </summary>
        public string ProgressStatus
        {
            get { return progressStatus.Value; }
            set { progressStatus.Value = value; }
        }
        /// <summary>
        /// text display for estimated time remaining 
        /// </summary>
        public string TimeRemaining
        {
            get { return timeRemaining.Value; }
            set { timeRemaining.Value = value; }
        }
        /// <summary>
        /// information display during read
        /// </summary>
        public bool ProgressPanelVisibility
        {
            get { return progressPanelVisibility.Value; }
            set { progressPanelVisibility.Value = value; }
        }
        /// <summary>
        /// holds progress of read 
        /// </summary>
        private ChangeNotifier<double> progress;

        private ChangeNotifier<string> networkSpeed;

        private ChangeNotifier<string> progressStatus;

        private ChangeNotifier<string> timeRemaining;

        private ChangeNotifier<bool> progressPanelVisibility;
        #endregion

        /// <summary>
        /// Getter to only retrieve the number of regions that are selected
        /// </summary>
        public int NumberOfSelectedRegions
        {
            get
            {
                if (LfmRegions == null)
                {
                    return 0;
                }
                // Counts only regions with IsSelected set; this is the set DoRead reads and
                // BackgroundProgressUpdater totals.
                return LfmRegions.Where(x => x.IsSelected).Count();
            }
        }
        /// <summary>
        /// to be notified so we can run or not run
        /// holds run state for enabling/disabling run button
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning.Value; }
            set
            {
                // The running flag is pushed to each region presenter and to the view through a UI
                // action, so region edits and the run button follow one state.
                isRunning.Value = value;
                if (LfmRegions != null)
                {
                    foreach (var region in LfmRegions)
                    {
                        region.IsRunning = value;
                    }
                }
                UiActions.Execute(UiAction.SetLfmBusyState, value);
            }
        }


        public bool ErrorOccurred
        {
            get { return errorOccurred.Value; }
            private set 
            { 
                // Any assignment, including false at the start of a read, also resets Progress to
                // 0.
                errorOccurred.Value = value;
                Progress = 0;
            }   
        }

        ChangeNotifier<bool> isRunning;

        /// <summary>
        /// Owning presenter; supplies StatusText, NotificationPresenter and UiDispatcher, which are
        /// used from the background tasks.
        /// </summary>
        private JobCreatorPresenter _presenter;

        #region Local variables

        private IDriver _currentDriver;
        /// <summary>
        /// Only appended to, in DisplaySimpleViewer, once for each data file handed to the viewer.
        /// </summary>
        private List<string> listOfImageFiles;

        /// <summary>
        /// task for LFM write of device data
        /// </summary>
        private Task _worker;
        private Task _progressWorker;
        /// <summary>
        /// Cancelled by Cleanup to end the BackgroundProgressUpdater loop; the loop checks it once
        /// per one-second poll.
        /// </summary>
        private CancellationTokenSource _progressCancellation;

        /// <summary>
        /// Replaced on each StartRead by ConnectToProgrammer; CheckForDevice, FinishRead and the
        /// progress updater all call into it, so none may run before a connection exists.
        /// </summary>
        private IProgrammerService _programmerService;
        private ChangeNotifier<bool> errorOccurred;

        #endregion

        /// <summary>
        /// Paths of the files written by the last read, filled region by region in DoRead and
        /// opened in DisplaySimpleViewer.
        /// </summary>
        private List<string> dataFileNames;

        #region construction

        /// <summary>
        /// Each notifier gets an expression naming its property and NotifyAction, so a property
        /// setter raises change notification for the view.
        /// </summary>
        private LfmPresenter()
        {
            this.listOfImageFiles = new List<string>();

            this.lfmRegions = new ChangeNotifier<List<LfmRegionPresenter>>(() => LfmRegions, NotifyAction);
            this.algorithmLocation = new ChangeNotifier<string>(() => AlgorithmLocation, NotifyAction);
            this.outputLocation = new ChangeNotifier<string>(() => OutputLocation, NotifyAction);
            this.programmerInfo = new ChangeNotifier<ProgrammerInfoV1>(() => ProgrammerInfo, NotifyAction);
            this.progress = new ChangeNotifier<double>(() => Progress, NotifyAction);
            this.progressStatus = new ChangeNotifier<string>(() => ProgressStatus, NotifyAction);
            this.networkSpeed = new ChangeNotifier<string>(() => NetworkSpeed, NotifyAction);
            this.timeRemaining = new ChangeNotifier<string>(() => TimeRemaining, NotifyAction);
            this.progressPanelVisibility = new ChangeNotifier<bool>(() => ProgressPanelVisibility, NotifyAction);
            this.isRunning = new ChangeNotifier<bool>(() => IsRunning, NotifyAction);
            this.errorOccurred = new ChangeNotifier<bool>(() => ErrorOccurred, NotifyAction);

            this._adapterIdSettingError = new ChangeNotifier<string>(() => AdapterIdSettingError, this.NotifyAction);
            this._adapterIdStrings = new ChangeNotifier<List<string>>(() => AdapterIdStrings, this.NotifyAction);
            this._selectedAdapterId = new ChangeNotifier<string>(() => SelectedAdapterId, this.NotifyAction);

            // Defaults are set only after all notifiers exist, because the AdapterIds setter
            // writes AdapterIdStrings through its notifier.
            this.AdapterId = 0;
            this.AdapterIds = new List<uint>();
            // Default output folder; StartRead creates it if it is missing.
            this.OutputLocation = @"C:\tmp";
            this.ProgressPanelVisibility = false;

            this.dataFileNames = new List<string>();
        }

        public LfmPresenter(JobCreatorPresenter presenter)
            : this()
        {
            // The owning presenter must be non-null, since read, finish and error handling
            // dereference it without a check.
            this._presenter = presenter;
        }

        /// <summary>
        /// sets the IDriver for an LFM algorithm file for use
        /// 
        /// </summary>
        public void SetLfmAlgorithm(IDriver algorithm, string algorithmLocation)
        {
            // Clearing the selection lets the null test after the matching loop tell whether the
            // driver's own id was found among the choices.
            this.SelectedAdapterId = null;
            this.ProgressPanelVisibility = false;
            
            // A fresh list drops any regions and selections from an earlier driver.
            LfmRegions = new List<LfmRegionPresenter>();
            
            AlgorithmLocation = algorithmLocation;
            _currentDriver = algorithm;

            // set members for ui notification
            for (int i = 0; i < algorithm.MemoryRegions.Count; ++i)
            {
                // The loop index becomes the region's memory region index, which DoRead later
                // passes to the reader to pick that region.
                LfmRegions.Add(new LfmRegionPresenter(algorithm.MemoryRegions[i], i, 0, false));
            }

            // default select is single region
            if (LfmRegions.Count == 1)
            {
                // With exactly one region it is preselected, so the user can start a read without
                // ticking anything.
                LfmRegions[0].IsSelected = true;
            }
                
            // set adapter ids, there can be a single adapterid for all regions or unique adapterid
            if (_currentDriver is AlbeRo.Viper.DriverInterface.Driver.IDriverV2)
            {
                // A V2 driver can report several adapter ids, one shared or one per region; other
                // drivers report only the single AdapterId.
                var driverV2 = _currentDriver as AlbeRo.Viper.DriverInterface.Driver.IDriverV2;

                // note Driver will always have at least one adapterid
                AdapterIds = new List<uint>(driverV2.AdapterIds);
            }
            else
            {
                // only one adapterId exists
                AdapterIds = new List<uint>() { _currentDriver.AdapterId };
            }

            // pick an adapterId, select the last "valid" adapterId if there is only one adapterId, else show listbox for choices
            uint thisAdapterId;
            // Preselects the entry equal to the driver's current id; with ids [3, 4] and driver id
            // 4 the choices are ["", "3", "4"] and "4" is selected.
            foreach (var adapter in this.AdapterIdStrings)
            {
                // set initial adapter Id to "driverid"
                if (uint.TryParse(adapter, out thisAdapterId) && thisAdapterId == _currentDriver.AdapterId)
                {
                    this.SelectedAdapterId = adapter;
                    break;
                }
            }

            // If nothing matched and there is only one raw id, that single entry is chosen;
            // otherwise the blank entry stays selected, which makes the indexer report an error
            // until the user picks an id.
            if (this.SelectedAdapterId == null && this.AdapterIds.Count == 1)
            {
                this.SelectedAdapterId = this._adapterIdStrings.Value[0];
            }
            else if (this.SelectedAdapterId == null)
            {
                this.SelectedAdapterId = string.Empty;
            }

            // make sure adapterId is updated
            AdapterId = _currentDriver.AdapterId;
        }

        #endregion
        
        /// <summary>
        /// Starts a task for lfm read to device, may read more than one memoryregion, resulting in more than one data file
        /// </summary>
        /// <param name="programmerInfo">ip address and socket used for lfm</param>
        public void StartRead(ProgrammerInfoV1 programmerInfo)
        {
            // A read is still in progress until Cleanup nulls _worker, so this call is ignored
            // rather than queued.
            if (_worker != null)
            {
                Logger.Info("Another read has already been started");
                return;
            }

            // Resets Progress to 0 through the ErrorOccurred setter, shows the progress panel and
            // marks the view busy before any check can fail.
            ErrorOccurred = false;
            ProgressPanelVisibility = true;
            ProgrammerInfo = programmerInfo;
            IsRunning = true;

            // The connection is made before the checks below, because CheckForDevice and the later
            // status queries use _programmerService.
            ConnectToProgrammer(ProgrammerInfo.IpAddress);

            if (_currentDriver == null)
            {
                Logger.Error("Driver not set for LFM");
                this.ErrorOccurred = true;
                this.IsRunning = false;
                return;
            }

            // Don't allow broadcast adapterId during read
            if (this.AdapterId < 1)
            {
                Logger.Error("AdapterId not set; check logs.");
                this.ErrorOccurred = true;
                this.IsRunning = false;
                return;
            }

            // Blocks on socket 1, prompting until the installed adapter matches AdapterId and a
            // device is present; false means the user cancelled a prompt.
            if (!this.CheckForDevice(1))
            {
                Logger.Info("User cancelled read operation");
                this.IsRunning = false;
                return;
            }

            // change adapter id to chosen zero value can only read one adapter
            var adapterIdInfo = _currentDriver.GetType().GetProperty("AdapterId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            adapterIdInfo.SetValue(_currentDriver, AdapterId, null);

            Utils.Windows.LocalDebug("INFO: LFM_ReadFromMasterDevice Algo = {0} ", AlgorithmLocation);

            foreach (var t in _currentDriver.MemoryRegions)
            {
                Utils.Windows.LocalDebug("ORIGINAL REGION: Name = {0} \tOffset= {1}  \tLength = {2}",
                                               t.Name,
                                               t.MemoryMapOffset,
                                               t.ByteLength);
            }
            Utils.Windows.LocalDebug("INFO:  BEGIN lfmInfo after user input ------------");
            Utils.Windows.LocalDebug("INFO: {0}", AlgorithmLocation);
            Utils.Windows.LocalDebug("INFO: {0}", OutputLocation);
            Utils.Windows.LocalDebug("INFO: {0}", ProgrammerInfo.IpAddress);

            // The output folder is created on demand so the free-space query and the reader have
            // an existing path.
            if (!Directory.Exists(OutputLocation))
            {
                Directory.CreateDirectory(OutputLocation);
            }

            long totalBytes = 0;
            // This total counts every region, selected or not, while the progress updater counts
            // only the selected ones.
            foreach (var t in LfmRegions)
            {
                totalBytes += t.ByteLengthActual;
                Utils.Windows.LocalDebug("MODIFIED REGION: Name={0} \tStartAddress={1} \tByteLength={2} \tSelected={3}", t.Name, t.StartAddress, t.ByteLength, t.IsSelected);
            }

            // make sure there is enough space for output
            ulong fbytes;
            Utils.Windows.DriveFreeBytes(OutputLocation, out fbytes);
            // Free space must be strictly larger than the total; with 1000 bytes needed and 1000
            // free, the read is refused.
            if (fbytes <= (ulong)(totalBytes))
            {
                this._presenter.NotificationPresenter.AddNewNotification(new ViperExceptions.ViperException(PresenterErrorCodes.NotEnoughSpace, string.Format("Disk space required: {0} bytes\r\nDisk space available: {1} bytes", totalBytes, fbytes)));
                // Cleanup clears the running state; ErrorOccurred is then set so the panel shows
                // the failure with zero progress.
                Cleanup();
                ErrorOccurred = true;
                return;
            }

            Utils.Windows.LocalDebug("INFO:  END   lfmInfo after user input -------------");
            
            // The task is created unstarted so both continuations are attached before it can
            // finish; exactly one of them runs, depending on whether DoRead completes or throws.
            _worker = new Task(DoRead);
            _worker.ContinueWith(FinishRead, TaskContinuationOptions.OnlyOnRanToCompletion);
            _worker.ContinueWith(HandleReadErrors, TaskContinuationOptions.OnlyOnFaulted);
            _worker.Start();
        }

        /// <summary>
        /// Validation for adapterId and output location
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // IDataErrorInfo contract: null or empty means the named property is valid; names
                // other than these two are never reported.
                string error = null;
                switch (columnName)
                {
                    case "OutputLocation":
                        if (string.IsNullOrEmpty(OutputLocation) || !System.IO.Directory.Exists(OutputLocation))
                            error = "Output location not found";

                        break;
                    case "SelectedAdapterId":
                        // must have unique adapterId or have a selection if the list is populated
                        if (AdapterIds.Count == 0 || (AdapterIds.Count > 0 && string.IsNullOrEmpty(SelectedAdapterId)))
                        {
                            error = AdapterIdSettingError = "Please select specific adapter!";
                        }
                        else
                        {
                            error = AdapterIdSettingError = string.Empty;
                        }

                        break;
                }

                return error;
            }
        }

        public string Error
        {
            // No object-level error is reported; validation is per property through the indexer.
            get { return null; }
        }


        #region Read

        /// <summary>
        /// Task for doing actual reads, can be more than one memory regions to read causing more than one data file to be produced
        /// </summary>
        private void DoRead()
        {
            // Runs on the worker task, not on the UI thread.
            _presenter.StatusText = "Starting read";

            // start progress "worker" to update ui information as it becomes available
            _progressCancellation = new CancellationTokenSource();
            _progressWorker = Task.Factory.StartNew(BackgroundProgressUpdater);

            // for each selected region, start a reading task, append filenames for later display
            long startAddress;
            long byteLength;
            int regionId;
            // A new list on each read, so the viewer opens only this read's files.
            dataFileNames = new List<string>();
            foreach (var region in LfmRegions)
            {
                if (region.IsSelected)
                {
                    // The region's actual address and length are passed, not the displayed
                    // StartAddress and ByteLength that are logged below.
                    startAddress = region.StartAddressActual;
                    byteLength = region.ByteLengthActual;
                    regionId = region.MemoryRegionIndex;

                    Utils.Windows.LocalDebug("INFO: Start Reading Task for : Name={0} \tStartAddress={1} \tByteLength={2} \tSelected={3}", region.Name, region.StartAddress, region.ByteLength, region.IsSelected);

                    // Regions are read one after another, each call returning the file names it
                    // wrote; an exception here faults the task and routes to HandleReadErrors
                    // instead of FinishRead.
                    var regionFileNames = ReadDevice.ReadDeviceUsingAlgoFile(AlgorithmLocation, ProgrammerInfo.IpAddress, OutputLocation, regionId, startAddress, byteLength, this._currentDriver.AdapterId);
                    dataFileNames.AddRange(regionFileNames);
                    foreach (var f in regionFileNames)
                    {
                        Utils.Windows.LocalDebug("INFO: Output File = {0}", f);
                    }
                }
            }   
        }

        /// <summary>
        /// called if read success, display output of data files
        /// </summary>
        private void FinishRead(Task task)
        {
            // Stops the progress poller first so its final status update finishes before the
            // programmer is queried again.
            this.Cleanup();

            // Errors the programmer recorded during the read are pulled once more;
            // FilterAndDisplayErrors sets ErrorOccurred for any that are not socket or power
            // related.
            ProgrammerStatusV1 status = _programmerService.GetProgrammerStatus(false, true);

            if (status.Errors.Length > 0)
            {
                this.FilterAndDisplayErrors(status.Errors);
                // A second Cleanup after errors set ErrorOccurred is what blanks the time, speed
                // and status texts, because the first call ran while ErrorOccurred was still
                // false.
                this.Cleanup();
            }

            if (!ErrorOccurred)
            {
                // In remove mode CheckForDevice returns true only once socket 1 is empty; a
                // cancelled prompt returns false, so this loop asks again every second until the
                // device is removed.
                while (!CheckForDevice(1, true))
                {
                    Thread.Sleep(1000);
                }

                _presenter.StatusText = "Read finished";
                DisplaySimpleViewer();
            }
            else
            {
                _presenter.StatusText = "An error occurred during read";
            }
        }

        /// <summary>
        /// handles errors from read
        /// </summary>
        private void HandleReadErrors(Task task)
        {
            try
            {
                // Wait rethrows the fault wrapped in an AggregateException, so its message is
                // generic and the inner exception chain below carries the real errors.
                task.Wait();
            }
            catch (Exception ex)
            {
                _presenter.StatusText = "Error occurred during read";
                ErrorOccurred = true;
                Logger.Error("Error occurred in LFM read task: {0}\r\n{1}", ex.Message, ex.StackTrace);
                for (var innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
                {
                    Logger.Error("inner exception: {0}", innerException);
                }
            }

            // Runs whether or not Wait threw, so the poller stops and the busy state is always
            // cleared after a fault.
            Cleanup();
        }

        /// <summary>
        /// Cleanup read, background task updates progress, status, network speed, timeremaining information during read
        /// </summary>
        private void Cleanup()
        {
            // Cancel the program monitor task
            if (_progressCancellation != null)
            {
                // Cancelling only flags the token; the poller notices after its current one-second
                // sleep.
                _progressCancellation.Cancel();
            }

            if (_progressWorker != null)
            {
                // Blocks until the poller's loop and its final status update finish, so nothing it
                // writes can overwrite the texts cleared below.
                _progressWorker.Wait();
            }

            // On error the progress texts are blanked, while Progress keeps the value it reached,
            // which the ErrorOccurred setter had reset to 0.
            if (ErrorOccurred)
            {
                TimeRemaining = string.Empty;
                NetworkSpeed = string.Empty;
                ProgressStatus = string.Empty;
            }

            // Clearing _worker lets StartRead accept the next read; IsRunning false re-enables the
            // run controls.
            _worker = null;
            _progressWorker = null;
            IsRunning = false;
        }

        /// <summary>
        /// Show Memory Viewer
        /// </summary>
        private void DisplaySimpleViewer()
        {
            // Nothing is opened if the read reported an error, even when some files were written.
            if (dataFileNames != null && !ErrorOccurred)
            {
                string fileNames = string.Join(",", dataFileNames);
                Utils.Windows.LocalDebug("Done: CSV=  {0}", fileNames);

                DirectoryInfo outputDirectory = new DirectoryInfo(OutputLocation);
                FileInfo[] outputFiles = outputDirectory.GetFiles();
                foreach (FileInfo outputFile in outputFiles)
                {
                    // Files whose name starts with "TmpFile" are deleted from the output folder; a
                    // file that cannot be deleted is only logged and left in place.
                    if (outputFile.Name.StartsWith("TmpFile"))
                    {
                        try
                        {
                            File.Delete(outputFile.FullName);
                        }
                        catch (Exception)
                        {
                            Utils.Windows.LocalDebug("ERROR: Error deleting file: {0}", outputFile.FullName);
                        }
                    }
                }

                // 100 MiB, that is 104,857,600 bytes; a data file at or below this size is opened
                // directly.
                int splitLength = 1024 * 1024 * 100;

                foreach (string dataFile in dataFileNames)
                {
                    listOfImageFiles.Add(dataFile);
                    try
                    {
                        var fileInfo = new FileInfo(dataFile);

                        // A 50 MiB file is opened as is; a 300 MiB file is split and only the
                        // first piece is shown.
                        if (fileInfo.Length <= splitLength)
                        {
                            Utils.Windows.LocalDebug("INFO: Launching SimpleViewer with {0}", dataFile);
                            Process.Start(@"SimpleMemoryViewer.exe", "\"" + dataFile + "\"");
                        }
                        else
                        {
                            Thread.Sleep(5000);

                            // Pieces of at most splitLength bytes are written to the output
                            // folder; a null or empty result means nothing is opened and only a
                            // log line is written.
                            List<string> splitFiles = ReadDevice.SplitFile(dataFile, splitLength,
                                                                           OutputLocation, 1);
                            if (splitFiles != null && splitFiles.Count > 0)
                            {
                                Utils.Windows.LocalDebug("INFO: Launching SimpleViewer with {0}", splitFiles[0]);
                                Process.Start(@"SimpleMemoryViewer.exe", "\"" + splitFiles[0] + "\"");
                            }
                            else
                            {
                                Utils.Windows.LocalDebug("ERROR: LFM_ReadFromMasterDevice: SplitFile. No output file");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure, including the viewer executable not being found by
                        // Process.Start, is logged and the loop moves on to the next data file.
                        Utils.Windows.LocalDebug(
                                "WARN: SimpleMemoryViewer.exe, HexControlLibrary.dll and Ionic.Zip.dll needs to be in PATH to display {0}",
                                dataFile);
                    }
                }
            }
        }

        #endregion

        #region Background Workers

        /// <summary>
        /// Creates a background task to collect information on untill cancelled or finished
        /// </summary>
        private void BackgroundProgressUpdater()
        {
            Stopwatch totalStopwatch = new Stopwatch();
            long totalBytes = 0;
            long bytesCompleted = 0;
            string previousFile = string.Empty;

            // Sets the starting point for this read; the loop exits early if Progress reaches
            // exactly 100.
            Progress = 0;

            // count the total bytes
            foreach (var region in LfmRegions)
            {
                // Only selected regions are totalled, matching what DoRead actually reads.
                if (region.IsSelected)
                {
                    totalBytes += region.ByteLengthActual;
                }
            }

            totalStopwatch.Start();

            long fileBytes = 0;
            // Polls once per second until Cleanup cancels or progress hits exactly 100.
            while (!_progressCancellation.IsCancellationRequested && this.Progress != 100)
            {
                Thread.Sleep(1000);

                if (string.IsNullOrEmpty(ReadDevice.CurrentFile))
                {
                    // Timing restarts while no file has started, so the speed reflects transfer
                    // time only and not setup.
                    totalStopwatch.Restart();
                }
                else
                {
                    if (ReadDevice.CurrentFile != previousFile)
                    {
                        // On a file switch, the last size measured for the previous file is added
                        // to the completed count; bytes written after that final poll are not
                        // counted.
                        bytesCompleted += fileBytes;
                        previousFile = ReadDevice.CurrentFile;
                    }

                    if (File.Exists(ReadDevice.CurrentFile))
                    {
                        FileInfo fileInfo = new FileInfo(ReadDevice.CurrentFile);

                        fileBytes = fileInfo.Length;

                        long totalBytesRead = fileBytes + bytesCompleted;

                        // catch values of 0 since lfm does contain any logic that allows you to only read the first MemoryRegion. you must read the entire file
                        if (totalBytes == 0)
                        {
                            Progress = 0;
                        }
                        else
                        {
                            // For example, 50 bytes read of 200 gives 25.
                            Progress = (totalBytesRead / (double)totalBytes) * 100;
                        }

                        ProgressStatus = string.Format("{0} / {1}", totalBytesRead.ToFileSize(), totalBytes.ToFileSize());

                        // Elapsed time is truncated to whole seconds by integer division: 6 MB
                        // read in 2500 ms counts as 2 s, or 3 MB/s; at exactly 0 ms the bytes read
                        // are used as the rate.
                        long networkSpeedBps = totalStopwatch.ElapsedMilliseconds == 0 ? totalBytesRead : totalBytesRead / (totalStopwatch.ElapsedMilliseconds / 1000);

                        NetworkSpeed = string.Format("{0}/s", networkSpeedBps.ToFileSize());
                        // Integer division of longs, so the result is whole seconds: 150 bytes
                        // left at 3 bytes per second gives 50; a zero rate is treated as 1.
                        double remainingTimeInSeconds = (totalBytes - totalBytesRead) / (networkSpeedBps == 0 ? 1 : networkSpeedBps);

                        TimeRemaining = HumanReadableTime(TimeSpan.FromMilliseconds(remainingTimeInSeconds * 1000));

                        // The programmer's error list is checked on every poll so failures reach
                        // the user while the read is still running.
                        ProgrammerStatusV1 status = _programmerService.GetProgrammerStatus(false, true);

                        if (status.Errors.Length > 0)
                        {
                            this.FilterAndDisplayErrors(status.Errors);
                        }
                    }
                }
            }

            totalStopwatch.Stop();

            // only update to 100 if no error occurred, so you can see what percentage it was at
            if (!ErrorOccurred)
            {
                Progress = 100;
            }

            ProgressStatus = string.Format("{0} / {1}", totalBytes.ToFileSize(), totalBytes.ToFileSize());
            NetworkSpeed = "0MB/s";
            TimeRemaining = HumanReadableTime(TimeSpan.FromMilliseconds(0));

            // One final error check after the loop ends, since a read can fail between the last
            // poll and cancellation.
            ProgrammerStatusV1 status2 = _programmerService.GetProgrammerStatus(false, true);

            if (status2.Errors.Length > 0)
            {
                this.FilterAndDisplayErrors(status2.Errors);
            }
        }

        /// <summary>
        /// Checks the socket for proper adapterId and user prompt for changing device as necessary during lfm read
        /// </summary>
        /// <param name="socket">chosen socket</param>
        /// <param name="invert">determines if running a read</param>
        private bool CheckForDevice(int socket, bool invert = false)
        {
            while (true)
            {
                // An empty socket list is passed to the check, and status is then reread on each
                // pass so the user's changes are seen.
                this._programmerService.RunEmptySocketCheck(new int[0]);
                var status = _programmerService.GetProgrammerStatus(false, true);

                bool result;
                if (!invert)
                {
                    // The socket number indexes DutStatus directly; a wrong adapter leads to an
                    // OK/Cancel prompt to install the expected one.
                    if (status.DutStatus[socket].AdapterId != AdapterId)
                    {
                        
                        result =
                            (bool)
                            UiActions.Execute(UiAction.ShowOkCancelDialog,
                                              String.Format(
                                                  "Please install AdapterId {0} in Socket {1} (currently contains AdapterId {2})",
                                                  AdapterId, socket, status.DutStatus[socket].AdapterId));

                        
                    }
                    else
                    {
                        // The right adapter with a device installed is the only success case for a
                        // normal check.
                        if (status.DutStatus[socket].DutState == DutState.Installed)
                        {
                            return true;
                        }

                        result = (bool)UiActions.Execute(UiAction.ShowOkCancelDialog,
                                                                  string.Format("Please put a device in socket {0}", socket));
                    }
                }
                else
                {
                    // In remove mode success is an empty socket; any other state prompts for
                    // removal.
                    if (status.DutStatus[socket].DutState == DutState.Empty)
                    {
                        return true;
                    }

                    result = (bool)UiActions.Execute(UiAction.ShowOkCancelDialog,
                                                                 string.Format("Please remove the device from socket {0}", socket));
                }

                // Cancel ends the wait with false; OK sleeps one second and checks the socket
                // again.
                if (!result)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            return false;
        }
        #endregion

        #region Programmer Service Calls

        /// <summary>
        /// Opens a connection to the indicated programmer
        /// </summary>
        private void ConnectToProgrammer(string ipAddress)
        {
            // Builds an HTTP endpoint on port 8080 at the given address; a new client and service
            // proxy replace any earlier one on each call.
            string url = string.Format("http://{0}:8080/Programmer", ipAddress);
            var endpoint = new EndpointAddress(url);
            IProgrammerClient client = new WcfProgrammerClient();
            _programmerService = client.Connect(endpoint);
        }

        /// <summary>
        /// Filters out errors that signal improper socket population
        /// </summary>
        private void FilterAndDisplayErrors(IEnumerable<ViperFault> faults)
        {
            // Empty-socket, external-power and IC-removed codes are dropped; the filter is lazy
            // and evaluated twice, once for the count and once in the loop.
            var errors = faults.Where(error =>
                error.ErrorCode != ViperException.GetErrorCodeValue(ErrorCodes.SocketNotPopulated) &&
                error.ErrorCode != ViperException.GetErrorCodeValue(ErrorCodes.InsufficientExternalPowerError) &&
                error.ErrorCode != ViperException.GetErrorCodeValue(ErrorCodes.IcWasRemovedDuringOperation));

            if (errors.Count() > 0)
            {
                // Only ever sets the flag; a later error-free poll does not clear it.
                ErrorOccurred = true;
            }

            foreach (ViperFault fault in errors)
            {
                // Called from background tasks, so notifications are marshalled onto the UI
                // dispatcher when one exists; Invoke waits for each to be added.
                if (_presenter.UiDispatcher != null)
                {
                    // The loop variable is copied so the lambda captures this iteration's fault.
                    var tmpFault = fault;
                    _presenter.UiDispatcher.Invoke(
                        new Action(
                        () => _presenter.NotificationPresenter.AddNewNotification(ViperFault.FromViperFault(tmpFault))));
                }
                else
                {
                    _presenter.NotificationPresenter.AddNewNotification(ViperFault.FromViperFault(fault));
                }
            }
        }
        #endregion

        /// <summary>
        /// Convert a time to human-readable format (e.g. 10 days 3 hours 36 minutes 13 seconds)
        /// </summary>
        /// <param name="time">time to convert</param>
        /// <returns>human readable time</returns>
        private static string HumanReadableTime(TimeSpan time)
        {
            // Days, hours and minutes appear only when non-zero, and seconds always appear; 3790 s
            // gives "1 hour 3 minutes 10 seconds", and zero gives "0 seconds".
            List<string> components = new List<string>();
            if (time.Days != 0)
            {
                components.Add(string.Format("{0} day{1}", time.Days, time.Days != 1 ? "s" : string.Empty));
            }

            if (time.Hours != 0)
            {
                components.Add(string.Format("{0} hour{1}", time.Hours, time.Hours != 1 ? "s" : string.Empty));
            }

            if (time.Minutes != 0)
            {
                components.Add(string.Format("{0} minute{1}", time.Minutes, time.Minutes != 1 ? "s" : string.Empty));
            }

            // Fractions of a second are dropped, because only the whole Seconds component is used.
            components.Add(string.Format("{0} second{1}", time.Seconds, time.Seconds != 1 ? "s" : string.Empty));

            return string.Join(" ", components);
        }


    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;

namespace AlbeRo.Viper.WpfPresenter.JobProgress
{
    /// <summary>
    /// Metrics of a job run on one programmer: download (cache) and programming progress, times, speeds,
    /// one row per socket and one per operation.
    /// </summary>
    [CLSCompliant(false)]
    public class ProgrammerMetricsPresenter : PresenterBase
    {
        #region Members

        /// <summary>
        /// The job is used only to look up operation names. It may be null, in which case
        /// GetOperationName always returns its fallback text.
        /// </summary>
        private readonly IProgrammingJob job;
        private ChangeNotifier<string> name;
        private ChangeNotifier<string> status;
        private ChangeNotifier<long> totalBytes;
        private ChangeNotifier<bool> showOverallSpeed;
        private ChangeNotifier<bool> downloadComplete;
        private ChangeNotifier<bool> programmingComplete;
        private ChangeNotifier<double> cachePercentComplete;
        private ChangeNotifier<DateTime> cacheStartTime;
        private ChangeNotifier<DateTime> cacheEndTime;
        private ChangeNotifier<string> cacheDataProcessed;
        private ChangeNotifier<TimeSpan> cacheDuration;
        private ChangeNotifier<string> networkSpeed;
        private ChangeNotifier<string> cacheOverallSpeed;
        private ChangeNotifier<DateTime> startTime;
        private ChangeNotifier<DateTime> endTime;
        private ChangeNotifier<string> dataProcessed;
        private ChangeNotifier<TimeSpan> duration;
        private ChangeNotifier<double> percentComplete;
        private ChangeNotifier<string> overallSpeed;
        private ChangeNotifier<OperationMetricsPresenter> preRegion;
        private ChangeNotifier<OperationMetricsPresenter> postRegion;
        private ChangeNotifier<string> speed;
        private ChangeNotifier<string> errorMessages;
        private ObservableCollection<OperationMetricsPresenter> operations;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Creates the metrics of the given job on the given programmer, with one idle row per socket.
        /// </summary>
        public ProgrammerMetricsPresenter(ProgrammerInfoV1 programmer, IProgrammingJob job)
        {
            this.Programmer = programmer;
            this.job = job;

            // All notifiers must exist before the assignments below, since each setter writes
            // through its notifier.
            this.name = new ChangeNotifier<string>(() => this.Name, this.NotifyAction);
            this.status = new ChangeNotifier<string>(() => this.Status, this.NotifyAction);
            this.totalBytes = new ChangeNotifier<long>(() => this.TotalBytes, this.NotifyAction);
            this.showOverallSpeed = new ChangeNotifier<bool>(() => this.ShowOverallSpeed, this.NotifyAction);
            this.downloadComplete = new ChangeNotifier<bool>(() => this.DownloadComplete, this.NotifyAction);
            this.programmingComplete = new ChangeNotifier<bool>(() => this.ProgrammingComplete, this.NotifyAction);
            this.cachePercentComplete = new ChangeNotifier<double>(() => this.CachePercentComplete, this.NotifyAction);
            this.cacheStartTime = new ChangeNotifier<DateTime>(() => this.CacheStartTime, this.NotifyAction);
            this.cacheEndTime = new ChangeNotifier<DateTime>(() => this.CacheEndTime, this.NotifyAction);
            this.cacheDataProcessed = new ChangeNotifier<string>(() => this.CacheDataProcessed, this.NotifyAction);
            this.cacheDuration = new ChangeNotifier<TimeSpan>(() => this.CacheDuration, this.NotifyAction);
            this.networkSpeed = new ChangeNotifier<string>(() => this.NetworkSpeed, this.NotifyAction);
            this.cacheOverallSpeed = new ChangeNotifier<string>(() => this.CacheOverallSpeed, this.NotifyAction);
            this.startTime = new ChangeNotifier<DateTime>(() => this.StartTime, this.NotifyAction);
            this.endTime = new ChangeNotifier<DateTime>(() => this.EndTime, this.NotifyAction);
            this.dataProcessed = new ChangeNotifier<string>(() => this.DataProcessed, this.NotifyAction);
            this.duration = new ChangeNotifier<TimeSpan>(() => this.Duration, this.NotifyAction);
            this.percentComplete = new ChangeNotifier<double>(() => this.PercentComplete, this.NotifyAction);
            this.overallSpeed = new ChangeNotifier<string>(() => this.OverallSpeed, this.NotifyAction);
            this.preRegion = new ChangeNotifier<OperationMetricsPresenter>(() => this.PreRegion, this.NotifyAction);
            this.postRegion = new ChangeNotifier<OperationMetricsPresenter>(() => this.PostRegion, this.NotifyAction);
            this.speed = new ChangeNotifier<string>(() => this.Speed, this.NotifyAction);
            this.errorMessages = new ChangeNotifier<string>(() => this.ErrorMessages, this.NotifyAction);

            // A null programmer is accepted: the name is then empty and Programmer stays null.
            this.Name = programmer == null ? string.Empty : programmer.DisplayName;
            // The text values start empty rather than null, so they read as blank before the first
            // status update.
            this.Status = string.Empty;
            this.CacheDataProcessed = string.Empty;
            this.NetworkSpeed = string.Empty;
            this.CacheOverallSpeed = string.Empty;
            this.DataProcessed = string.Empty;
            this.OverallSpeed = string.Empty;
            this.Speed = string.Empty;
            this.ErrorMessages = string.Empty;
            // PreRegion and PostRegion are separate rows kept outside Operations. Their Id stays 0
            // because only the Operations setter numbers rows.
            this.PreRegion = new OperationMetricsPresenter { Name = "PreRegion" };
            this.PostRegion = new OperationMetricsPresenter { Name = "PostRegion" };
            // This goes through the Operations setter, so the collection is never null after
            // construction.
            this.Operations = new ObservableCollection<OperationMetricsPresenter>();

            // Socket 0 of a status is the controller; the sockets are 1 .. MAX_ADAPTERS - 1.
            var duts = new ObservableCollection<DutMetricsPresenter>();
            // Ids run from 1 to MAX_ADAPTERS - 1, so one fewer row than MAX_ADAPTERS is made. For
            // example, a value of 9 gives rows 1 to 8.
            for (int id = 1; id < ProgrammerStatusV1.MAX_ADAPTERS; id++)
            {
                duts.Add(new DutMetricsPresenter(id));
            }

            // Duts is assigned only here; its setter is private.
            this.Duts = duts;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The programmer the metrics are of.
        /// </summary>
        public ProgrammerInfoV1 Programmer { get; private set; }

        /// <summary>
        /// Displayed name of the programmer.
        /// </summary>
        public string Name
        {
            get { return this.name.Value; }
            set { this.name.Value = value; }
        }

        /// <summary>
        /// Job status of the programmer ("Running", "Done", "Error"...).
        /// </summary>
        public string Status
        {
            get { return this.status.Value; }
            set { this.status.Value = value; }
        }

        /// <summary>
        /// Bytes the job programs.
        /// </summary>
        public long TotalBytes
        {
            get { return this.totalBytes.Value; }
            set { this.totalBytes.Value = value; }
        }

        /// <summary>
        /// Number of polls in a row that returned no status.
        /// </summary>
        public int NullStatusReturnsCount { get; set; }

        /// <summary>
        /// Whether the overall speed is shown.
        /// </summary>
        public bool ShowOverallSpeed
        {
            get { return this.showOverallSpeed.Value; }
            set { this.showOverallSpeed.Value = value; }
        }

        /// <summary>
        /// Whether the job's data has been downloaded into the programmer's cache.
        /// </summary>
        public bool DownloadComplete
        {
            get { return this.downloadComplete.Value; }
            set { this.downloadComplete.Value = value; }
        }

        /// <summary>
        /// Whether the programmer has finished programming.
        /// </summary>
        public bool ProgrammingComplete
        {
            get { return this.programmingComplete.Value; }
            set { this.programmingComplete.Value = value; }
        }

        /// <summary>
        /// Whether the poller asks for the cache (download) status.
        /// </summary>
        public bool QueryCacheStatus { get; set; }

        /// <summary>
        /// Whether the poller asks for the socket (programming) status.
        /// </summary>
        public bool QueryDutStatus { get; set; }

        /// <summary>
        /// Download progress.
        /// </summary>
        public double CachePercentComplete
        {
            get { return this.cachePercentComplete.Value; }
            set { this.cachePercentComplete.Value = value; }
        }

        /// <summary>
        /// When the download started.
        /// </summary>
        public DateTime CacheStartTime
        {
            get { return this.cacheStartTime.Value; }
            set { this.cacheStartTime.Value = value; }
        }

        /// <summary>
        /// When the download ended.
        /// </summary>
        public DateTime CacheEndTime
        {
            get { return this.cacheEndTime.Value; }
            set { this.cacheEndTime.Value = value; }
        }

        /// <summary>
        /// Bytes downloaded, for display.
        /// </summary>
        public string CacheDataProcessed
        {
            get { return this.cacheDataProcessed.Value; }
            set { this.cacheDataProcessed.Value = value; }
        }

        /// <summary>
        /// How long the download took.
        /// </summary>
        public TimeSpan CacheDuration
        {
            get { return this.cacheDuration.Value; }
            set { this.cacheDuration.Value = value; }
        }

        /// <summary>
        /// Network speed of the download, for display.
        /// </summary>
        public string NetworkSpeed
        {
            get { return this.networkSpeed.Value; }
            set { this.networkSpeed.Value = value; }
        }

        /// <summary>
        /// Overall download speed, for display.
        /// </summary>
        public string CacheOverallSpeed
        {
            get { return this.cacheOverallSpeed.Value; }
            set { this.cacheOverallSpeed.Value = value; }
        }

        /// <summary>
        /// When programming started.
        /// </summary>
        public DateTime StartTime
        {
            get { return this.startTime.Value; }
            set { this.startTime.Value = value; }
        }

        /// <summary>
        /// When programming ended.
        /// </summary>
        public DateTime EndTime
        {
            get { return this.endTime.Value; }
            set { this.endTime.Value = value; }
        }

        /// <summary>
        /// Bytes programmed, for display.
        /// </summary>
        public string DataProcessed
        {
            get { return this.dataProcessed.Value; }
            set { this.dataProcessed.Value = value; }
        }

        /// <summary>
        /// How long programming took.
        /// </summary>
        public TimeSpan Duration
        {
            get { return this.duration.Value; }
            set { this.duration.Value = value; }
        }

        /// <summary>
        /// Programming progress.
        /// </summary>
        public double PercentComplete
        {
            get { return this.percentComplete.Value; }
            set { this.percentComplete.Value = value; }
        }

        /// <summary>
        /// Overall programming speed, for display.
        /// </summary>
        public string OverallSpeed
        {
            get { return this.overallSpeed.Value; }
            set { this.overallSpeed.Value = value; }
        }

        /// <summary>
        /// One row per socket of the programmer.
        /// </summary>
        public IList<DutMetricsPresenter> Duts { get; private set; }

        /// <summary>
        /// Time of the operations run before the regions.
        /// </summary>
        public OperationMetricsPresenter PreRegion
        {
            get { return this.preRegion.Value; }
            set { this.preRegion.Value = value; }
        }

        /// <summary>
        /// Time of the operations run after the regions.
        /// </summary>
        public OperationMetricsPresenter PostRegion
        {
            get { return this.postRegion.Value; }
            set { this.postRegion.Value = value; }
        }

        /// <summary>
        /// Speed of the region operations, for display.
        /// </summary>
        public string Speed
        {
            get { return this.speed.Value; }
            set { this.speed.Value = value; }
        }

        /// <summary>
        /// One row per operation run; the rows are numbered from 1 in list order.
        /// </summary>
        public ObservableCollection<OperationMetricsPresenter> Operations
        {
            get { return this.operations; }
            set
            {
                // Null is replaced by an empty collection, so the getter never returns null.
                this.operations = value ?? new ObservableCollection<OperationMetricsPresenter>();
                // Only rows with Id 0 are numbered, by 1-based list position, and rows with an Id
                // keep it. For example, Ids [0, 5, 0] become [1, 5, 3]. Rows added to the
                // collection later are not numbered, because numbering happens only on assignment.
                for (int i = 0; i < this.operations.Count; i++)
                {
                    if (this.operations[i].Id == 0)
                    {
                        this.operations[i].Id = i + 1;
                    }
                }

                // Raised by hand because the collection is a plain field, not a ChangeNotifier. It
                // is raised even when the same instance is assigned again.
                this.OnPropertyChanged("Operations");
            }
        }

        /// <summary>
        /// Failed and overcurrent sockets, one line each.
        /// </summary>
        public string ErrorMessages
        {
            get { return this.errorMessages.Value; }
            set { this.errorMessages.Value = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Name of an operation of the job's driver, or "Region r Operation o" when the driver doesn't have it.
        /// </summary>
        public string GetOperationName(int regionIndex, int operationIndex)
        {
            // Built first so every early return gives the same text. For example, region 2 and
            // operation 0 give "Region 2 Operation 0". Both indexes are 0-based, since they index
            // the driver lists directly.
            var fallback = string.Format("Region {0} Operation {1}", regionIndex, operationIndex);
            // A missing job, driver or region list gives the fallback instead of throwing.
            if (this.job == null || this.job.Driver == null || this.job.Driver.MemoryRegions == null)
            {
                return fallback;
            }

            var regions = this.job.Driver.MemoryRegions;
            // A negative or out-of-range region index, or a null region entry, gives the fallback.
            if (regionIndex < 0 || regionIndex >= regions.Count || regions[regionIndex] == null)
            {
                return fallback;
            }

            var regionOperations = regions[regionIndex].Operations;
            // The same rule applies to the operation index and entries within the region.
            if (regionOperations == null || operationIndex < 0 || operationIndex >= regionOperations.Count || regionOperations[operationIndex] == null)
            {
                return fallback;
            }

            var name = regionOperations[operationIndex].Name;
            // A null or empty name in the driver also gives the fallback.
            return string.IsNullOrEmpty(name) ? fallback : name;
        }

        #endregion Methods
    }
}

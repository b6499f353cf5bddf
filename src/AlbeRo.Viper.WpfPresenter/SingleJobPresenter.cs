/*
 * Presents one programming job to a WPF view. It copies the job's fields and its driver's regions,
 * ranges and settings into change-notifying properties and child presenters, and writes edits back
 * into the job. SetNewProgrammingJob or SetSelectedJobNew picks the job and runs
 * SetPropertiesFromProgrammingJob, which fills the properties, builds region and setting
 * presenters, chooses an adapter and clears the dirty state. SetProgrammingJobFromProperties
 * pushes presenter values back, and ValidateJob calls it before checking the job, the adapter and
 * the image ranges. When a dispatcher is given, the settings collection and its grouping are
 * handed over on the UI thread.
 */
namespace AlbeRo.Viper.WpfPresenter
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Threading;
    using AlbeRo.Logger;
    using AlbeRo.Viper.Data.Helpers;
    using AlbeRo.Viper.DriverInterface.Driver;
    using AlbeRo.Viper.DriverManagement;
    using AlbeRo.Viper.ProgrammerInterface.Data;
    using PluginsInterface;
    using PluginsInterface.Options;

    /// <summary>
    /// Implements IDataErrorInfo so that WPF bindings with validation can ask, by property name,
    /// for an error text; SelectedAdapterId is the only property the indexer checks.
    /// </summary>
    [CLSCompliant(false)]
    public class SingleJobPresenter : PresenterBase, IDataErrorInfo
    {
        // =================================================================
        // Fields

        private readonly JobPackager jobPackager;

        /// <summary>
        /// Assembler to help discover inputs associated with job's driver interface.
        /// </summary>
        private DriverAssembler assembler;

        /// <summary>
        /// Represents the user's access level.
        /// </summary>
        private AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccessLevel accessLevel;

        /// <summary>
        /// Index into AccessLevelStrings chosen in the view; setting it through AccessLevelSelected
        /// reruns FilterSettings.
        /// </summary>
        private ChangeNotifier<int> accessLevelSelected;
        /// <summary>
        /// Dispatcher of the UI thread; when it is null, the loaded settings collection is assigned
        /// on whatever thread runs the load.
        /// </summary>
        private Dispatcher uiDispatcher;
        private ChangeNotifier<string> jobId;
        private ChangeNotifier<string> jobName;
        private ChangeNotifier<string> keywords;
        private ChangeNotifier<string> deviceMenuName;
        private ChangeNotifier<string> fullPartName;
        private ChangeNotifier<string> manufacturer;
        /// <summary>
        /// Recomputed from SelectedAdapterId on every read of AdapterId, so a value stored here by
        /// the setter only lasts until the next read.
        /// </summary>
        private uint _adapterId;
        /// <summary>
        /// Adapter numbers the driver offers; the view sees them as text through AdapterIdStrings.
        /// </summary>
        private List<uint> _adapterIds;
        private readonly ChangeNotifier<List<string>> _adapterIdStrings;
        private readonly ChangeNotifier<string> _adapterIdSettingError;
        private readonly ChangeNotifier<string> _selectedAdapterId;
        private ChangeNotifier<string> devicePackage;
        private ChangeNotifier<DateTime> modified;
        private ChangeNotifier<string> modifiedText;
        private ChangeNotifier<string> description;
        private ChangeNotifier<string> filePath;
        private ChangeNotifier<string> fullDriverIdentifier;
        private ChangeNotifier<string> driverWithVersion;
        private ChangeNotifier<string> operatorNotes;
        private ChangeNotifier<string> deviceNotes;
        private ChangeNotifier<string> keyDeviceNotes;
        private ChangeNotifier<string> keyDeviceSettings;
        /// <summary>
        /// Count of settings with errors, kept by UpdateSettingsSummary together with the
        /// DeviceSettingsError text.
        /// </summary>
        private ChangeNotifier<int> numDeviceSettingsError;
        private ChangeNotifier<string> deviceSettingsError;
        private ChangeNotifier<bool> hasErrors;
        private readonly ChangeNotifier<string> _jobType;
        private readonly ChangeNotifier<string> _jobState;
        
        /// <summary>
        /// Job-level settings only; region-scoped settings live in each region presenter's own
        /// Settings.
        /// </summary>
        private ObservableCollection<SingleDriverInputPresenter> settings;
        private ObservableCollection<SingleMemoryRegionPresenter> regions;
        private ObservableCollection<SingleDriverValidationErrorPresenter> validationErrors;
        /// <summary>
        /// Marked for MEF's ImportMany, which collects IJobSavePlugin exports when the constructor
        /// passes this instance to Plugins.LoadPlugins.
        /// </summary>
        [ImportMany(typeof(IJobSavePlugin))]
        private ObservableCollection<IJobSavePlugin> _jobOptions { get; set; }
        /// <summary>
        /// Keys of the access level dictionary, read in the constructor; AccessLevelSelected
        /// indexes into this list.
        /// </summary>
        public ObservableCollection<string> AccessLevelStrings { get; set; }
        public int AccessLevelSelected
        {
            get { return accessLevelSelected.Value; }
            set
            {
                accessLevelSelected.Value = value;
                // Filtering runs on each set, even when the index is unchanged; an index outside
                // AccessLevelStrings throws when FilterSettings reads the list.
                FilterSettings(value);
            }
        }

        /// <summary>
        /// Used by ValidateJob to log each validation error it collects.
        /// </summary>
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // =================================================================
        // Properties

        protected AlbeRo.Viper.ProgrammerInterface.Data.IProgrammingJob SelectedJob { get; set; }

        /// <summary>
        /// Inputs the assembler found on the current driver during the last load.
        /// </summary>
        private List<DriverInput> DriverInputs { get; set; }

        public bool IsJobSelected { get { return SelectedJob != null; } }

        // Used for browse view
        public bool IsDuplicate { get; set; }

        // Gets and Sets selected job's properties
        // Convenience properties
        public string JobId
        {
            get
            {
                return jobId.Value;
            }

            private set
            {
                jobId.Value = value;
            }
        }

        public string JobName
        {
            get
            {
                return jobName.Value;
            }

            set
            {
                jobName.Value = value;
            }
        }

        public string Keywords
        {
            get
            {
                return keywords.Value;
            }

            set
            {
                keywords.Value = value;
            }
        }

        public string DeviceMenuName
        {
            get
            {
                return deviceMenuName.Value;
            }

            private set
            {
                deviceMenuName.Value = value;
            }
        }

        public string FullPartName
        {
            get
            {
                return fullPartName.Value;
            }

            private set
            {
                fullPartName.Value = value;
            }
        }

        public string Manufacturer
        {
            get
            {
                return manufacturer.Value;
            }

            private set
            {
                manufacturer.Value = value;
            }
        }

        public uint AdapterId 
        {
            get
            {
                // Example: SelectedAdapterId "2" gives 2, while null, empty or any text that is
                // not a whole number gives 0, which ValidateJob treats as no adapter chosen.
                if (!uint.TryParse(SelectedAdapterId, out _adapterId))
                {
                    _adapterId = 0;
                }
                return _adapterId;
            }
            set { _adapterId = value; }
        }

        public List<uint> AdapterIds
        {
            get
            {
                return _adapterIds;
            }
            set
            {
                _adapterIds = value;
                var tmp = new List<string>();
                // With more than one adapter an empty first entry is added, so the list starts
                // without a real choice. Example: ids 1, 2, 2 give "", "1", "2", while a single id
                // 3 gives just "3".
                if (_adapterIds.Count > 1)
                {
                    tmp.Add(string.Empty);
                }
                // The Where is evaluated lazily as the loop runs, so it sees entries added to tmp
                // and each duplicate id appears only once.
                foreach (var id in _adapterIds.Where(a => !tmp.Contains(a.ToString())))
                {
                    tmp.Add(id.ToString());
                }
                AdapterIdStrings = tmp;
            }
        }

        public List<string> AdapterIdStrings
        {
            get { return _adapterIdStrings.Value; }
            set { _adapterIdStrings.Value = value; }
        }

        public string AdapterIdSettingError
        {
            get { return _adapterIdSettingError.Value; }
            private set { _adapterIdSettingError.Value = value; }
        }

        public string SelectedAdapterId
        {
            get { return _selectedAdapterId.Value; }
            set { _selectedAdapterId.Value = value; }
        }

        public string DevicePackage
        {
            get
            {
                return devicePackage.Value;
            }

            private set
            {
                devicePackage.Value = value;
            }
        }

        public DateTime Modified
        {
            get
            {
                return modified.Value;
            }

            private set
            {
                modified.Value = value;
                // The text form uses the invariant culture, so it reads the same (month/day/year
                // with 24-hour time) whatever the user's regional settings are.
                ModifiedText = modified.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        public string ModifiedText
        {
            get
            {
                return modifiedText.Value;
            }

            private set
            {
                modifiedText.Value = value;
            }
        }

        public string Description
        {
            get
            {
                return description.Value;
            }

            set
            {
                description.Value = value;
            }
        }

        public string FilePath
        {
            get
            {
                return filePath.Value;
            }

            set
            {
                filePath.Value = value;
            }
        }

        public string FullDriverIdentifier
        {
            get
            {
                return fullDriverIdentifier.Value;
            }

            private set
            {
                fullDriverIdentifier.Value = value;
            }
        }

        public string DriverWithVersion
        {
            get
            {
                return driverWithVersion.Value;
            }

            private set
            {
                driverWithVersion.Value = value;
            }
        }

        public string OperatorNotes
        {
            get
            {
                return operatorNotes.Value;
            }

            set
            {
                operatorNotes.Value = value;
            }
        }


        public string DeviceNotes
        {
            get
            {
                return deviceNotes.Value;
            }

            private set
            {
                deviceNotes.Value = value;
                // Setting device notes also rebuilds the short KeyDeviceNotes excerpt.
                UpdateKeyDeviceNotes();
            }
        }

        public string KeyDeviceNotes
        {
            get
            {
                return keyDeviceNotes.Value;
            }

            private set
            {
                keyDeviceNotes.Value = value;
            }
        }

        public string KeyDeviceSettings
        {
            get
            {
                return keyDeviceSettings.Value;
            }

            private set
            {
                keyDeviceSettings.Value = value;
            }
        }

        public int NumDeviceSettingsError
        {
            get
            {
                return numDeviceSettingsError.Value;
            }

            private set
            {
                numDeviceSettingsError.Value = value;
            }
        }

        public string DeviceSettingsError
        {
            get
            {
                return deviceSettingsError.Value;
            }

            private set
            {
                deviceSettingsError.Value = value;
            }
        }

        public bool HasErrors
        {
            get
            {
                return hasErrors.Value;
            }
            set
            {
                hasErrors.Value = value;
            }
        }

        public ObservableCollection<PluginMenuOption> JobOptions
        {
            get
            {
                // A new collection is built on every read by joining each loaded plugin's Options
                // in plugin order, so changes made to the returned collection are not kept.
                var jobOptions = new ObservableCollection<PluginMenuOption>();
                foreach (var options in _jobOptions.Select(x => x.Options))
                {
                    jobOptions.AddMultiple(options);
                }
                return jobOptions;
            }
        }

        /// <summary>
        /// Rebuilds JobOptions just to count its entries.
        /// </summary>
        public bool IsJobOptionsVisible { get { return JobOptions.Count > 0; } }

        public string JobType
        {
            get { return _jobType.Value; }
            set { _jobType.Value = value; }
        }

        public string JobState
        {
            get { return _jobState.Value; }
            set { _jobState.Value = value; }
        }

        /// <summary>
        /// Casts the selected job's ArchiveMode onto the Archive Mode of
        /// this PopupWindowModel.
        /// </summary>
        public ArchiveMode ArchiveMode
        {
            get
            {
                if (SelectedJob == null)
                {
                    // With no job selected, the mode reads as Active.
                    return ArchiveMode.Active;
                }
                // SelectedJob.ArchiveMode is an int; its ToString gives a numeric string such as
                // "2", which Enum.Parse maps to the member with that value, or keeps as an unnamed
                // value when no member has it.
                return (ArchiveMode)Enum.Parse(typeof(ArchiveMode), SelectedJob.ArchiveMode.ToString());
            }
        }

        /// <summary>
        /// Useful for telling if this job is an ARC format job.
        /// </summary>
        public bool IsArchivedJobReady
        {
            get
            {
                if (SelectedJob == null)
                {
                    return false;
                }

                // Only the ArchivedWithDevice mode counts; DriverArchived jobs return false.
                return (SelectedJob.ArchiveMode == (int)ArchiveMode.ArchivedWithDevice);
            }
        }

        /// <summary>
        /// ObservableCollection of device settings.
        /// </summary>
        public ObservableCollection<SingleDriverInputPresenter> Settings
        {
            get
            {
                return settings;
            }

            set
            {
                settings = value;
                // These collections are plain fields rather than ChangeNotifiers, so replacing one
                // raises the change notice by hand.
                OnPropertyChanged("Settings");
            }
        }

        public ObservableCollection<SingleMemoryRegionPresenter> Regions
        {
            get
            {
                return regions;
            }

            set
            {
                regions = value;
                OnPropertyChanged("Regions");
            }
        }

        public ObservableCollection<SingleDriverValidationErrorPresenter> ValidationErrors
        {
            get
            {
                return validationErrors;
            }

            set
            {
                validationErrors = value;
                OnPropertyChanged("ValidationErrors");
            }
        }

        // =================================================================
        // Constructors
        protected SingleJobPresenter()
        {
            // Each ChangeNotifier gets an expression naming the property it backs, plus
            // NotifyAction. All of them are created before any property setter below runs, because
            // those setters write through them.
            jobId = new ChangeNotifier<string>(() => this.JobId, this.NotifyAction);
            jobName = new ChangeNotifier<string>(() => this.JobName, this.NotifyAction);
            keywords = new ChangeNotifier<string>(() => this.Keywords, this.NotifyAction);
            deviceMenuName = new ChangeNotifier<string>(() => this.DeviceMenuName, NotifyAction);
            fullPartName = new ChangeNotifier<string>(() => this.FullPartName, NotifyAction);
            manufacturer = new ChangeNotifier<string>(() => this.Manufacturer, NotifyAction);
            devicePackage = new ChangeNotifier<string>(() => this.DevicePackage, NotifyAction);
            modified = new ChangeNotifier<DateTime>(() => this.Modified, NotifyAction);
            modifiedText = new ChangeNotifier<string>(() => this.ModifiedText, NotifyAction);
            description = new ChangeNotifier<string>(() => this.Description, this.NotifyAction);
            filePath = new ChangeNotifier<string>(() => this.FilePath, this.NotifyAction);
            fullDriverIdentifier = new ChangeNotifier<string>(() => this.FullDriverIdentifier, this.NotifyAction);
            driverWithVersion = new ChangeNotifier<string>(() => this.DriverWithVersion, this.NotifyAction);
            operatorNotes = new ChangeNotifier<string>(() => this.OperatorNotes, this.NotifyAction);
            deviceNotes = new ChangeNotifier<string>(() => this.DeviceNotes, this.NotifyAction);
            keyDeviceNotes = new ChangeNotifier<string>(() => this.KeyDeviceNotes, this.NotifyAction);
            keyDeviceSettings = new ChangeNotifier<string>(() => this.KeyDeviceSettings, this.NotifyAction);
            numDeviceSettingsError = new ChangeNotifier<int>(() => this.NumDeviceSettingsError, this.NotifyAction);
            deviceSettingsError = new ChangeNotifier<string>(() => this.DeviceSettingsError, this.NotifyAction);
            hasErrors = new ChangeNotifier<bool>(() => this.HasErrors, NotifyAction);
            _jobType = new ChangeNotifier<string>(() => this.JobType, NotifyAction);
            _jobState = new ChangeNotifier<string>(() => this.JobState, NotifyAction);
            accessLevelSelected = new ChangeNotifier<int>(() => AccessLevelSelected, NotifyAction);
            _adapterIdSettingError = new ChangeNotifier<string>(()=>this.AdapterIdSettingError, NotifyAction);
            _selectedAdapterId = new ChangeNotifier<string>(() => this.SelectedAdapterId, NotifyAction);
            _adapterIdStrings = new ChangeNotifier<List<string>>(()=>this.AdapterIdStrings, NotifyAction);
            assembler = new DriverAssembler();
            settings = new ObservableCollection<SingleDriverInputPresenter>();
            regions = new ObservableCollection<SingleMemoryRegionPresenter>();
            validationErrors = new ObservableCollection<SingleDriverValidationErrorPresenter>();
            // Stays false until ValidateJob decides the job passes.
            IsValidated = false;
            IsDuplicate = false;
            accessLevel = ConfigurationAccessLevel;
            AccessLevelStrings = new ObservableCollection<string>(accessLevel.AccessLevelDictionary.Keys);
            // Selecting index 0 runs FilterSettings over the still-empty Settings, so at least one
            // access level key must exist here.
            AccessLevelSelected = 0;
            // The getter re-derives the value from SelectedAdapterId, which is still null here, so
            // AdapterId reads 0 either way.
            AdapterId = 0;    // default to detecting adapter!
            // Setting AdapterIds also fills AdapterIdStrings, here with an empty list.
            AdapterIds = new List<uint>();
            
            //MEF: Extensibility
            PluginsInterface.Plugins.LoadPlugins(this);
        }

        /// <summary>
        /// The dispatcher may be null; then settings are assigned without marshalling to the UI
        /// thread.
        /// </summary>
        public SingleJobPresenter(
            JobPackager jobPackager,
            ConfigurationAccessLevel access,
            Dispatcher dispatcher = null)
            : this()
        {        
            // jobPackager is only assigned here, so SaveOperatorNotes needs an instance built
            // through this constructor.
            this.jobPackager = jobPackager;
            this.accessLevel = access;
            this.uiDispatcher = dispatcher;
        }

        // =================================================================
        // Methods

        /// <summary>
        /// Makes the given job the selected job and loads its properties.
        /// </summary>
        public void SetNewProgrammingJob(IProgrammingJob programmingJob)
        {
            SelectedJob = programmingJob;
            // When uiDispatcher is set, loading waits for the UI thread to take over the settings
            // before it returns.
            SetPropertiesFromProgrammingJob();
        }

        /// <summary>
        /// Returns the currently selected job.
        /// </summary>
        public IProgrammingJob GetSelectedJob()
        {
            return SelectedJob;
        }

        public void SetSelectedJobNew(IDriver driver, ConfigurationAccessLevel access)
        {
            // A fresh job gets a new GUID as its id and empty text fields. The access level is
            // stored before loading because the load filters the driver's inputs by it.
            SelectedJob = new ProgrammingJob(driver);
            SelectedJob.Name = "New Job";
            SelectedJob.JobId = Guid.NewGuid().ToString();
            SelectedJob.Description = string.Empty;
            SelectedJob.FilePath = string.Empty;
            SelectedJob.Keywords = string.Empty;
            SelectedJob.Notes = string.Empty;
            accessLevel = access;
            SetPropertiesFromProgrammingJob();            
        }

        /// <summary>
        /// Calls for database/file save of operator notes.
        /// </summary>
        public void SaveOperatorNotes()
        {
            // Reads the backing field, so the text typed in the view is saved without pushing the
            // job's other fields.
            SelectedJob.Notes = operatorNotes.Value;
            jobPackager.SaveJobNotes(SelectedJob);
        }

        /// <summary>
        /// Pull presenter values into model referenced by SelectedJob
        /// </summary>
        public void SetProgrammingJobFromProperties()
        {
            // Id, text fields and Modified are copied over. Modified goes back as it was loaded,
            // because only the load sets it here.
            SelectedJob.JobId = JobId;
            SelectedJob.Name = JobName;
            SelectedJob.Keywords = Keywords;
            SelectedJob.Modified = Modified;
            SelectedJob.FilePath = FilePath;
            SelectedJob.Description = Description;
            SelectedJob.Notes = operatorNotes.Value;

            // Update Ranges (they may have been moved up or down in their
            //                 containing lists in various ways)
            SelectedJob.Ranges.Clear();
            // Ranges are rebuilt from the presenters in view order. The region's position becomes
            // MemoryRegionIndex, and the range's position within that region becomes each
            // sub-range's MemoryRangeIndex. Example: the second range under Regions[1] gets region
            // 1 and, for its sub-ranges, range index 1.
            for (int i = 0; i < Regions.Count; ++i)
            {
                foreach (var presenter in Regions[i].Ranges)
                {
                    // ApplyToModel runs first so the range object carries the presenter's edits
                    // before its indexes are set and it is added to the job.
                    presenter.ApplyToModel();
                    presenter.GetMemoryRange().MemoryRegionIndex = i;

                    // IndexOf returns the first match, so the position is right as long as a
                    // presenter appears once in its region.
                    int index = Regions[i].Ranges.IndexOf(presenter);
                    for (int j = 0; j < presenter.GetMemoryRange().SubRangeIndexes.Count; j++)
                    {
                        presenter.GetMemoryRange().SubRangeIndexes[j].MemoryRegionIndex = i;
                        presenter.GetMemoryRange().SubRangeIndexes[j].MemoryRangeIndex = index;
                    }

                    SelectedJob.Ranges.Add(presenter.GetMemoryRange());
                }
            }

            // Update any inputs who were dirty
            foreach (var presenter in Settings.Concat(Regions.SelectMany(region => region.Settings)))
            {
                if (presenter.IsDirty)
                {
                    presenter.SetDriverInputFromPresenter(SelectedJob.Driver);
                }
            }
        }

        public void ValidateJob()
        {
            // Old errors are cleared up front, so a passing validation leaves an empty list.
            ValidationErrors = new ObservableCollection<SingleDriverValidationErrorPresenter>();
            HasErrors = false;
            // Presenter values are pushed into the job first, so Validate sees the user's edits.
            SetProgrammingJobFromProperties();
            Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
            bool hasError = SelectedJob.Validate(errors);
            // An empty entry or no selection reads as 0 and fails here; the message lists the
            // offered ids, for example "1,2".
            if (AdapterId < 1)
            {
                AdapterIdSettingError = "Please select an adapter.";
                errors.Add(new DriverValidationError(0, "Choose an available adapter; " + string.Join(",", AdapterIds)));
                hasError = true;
            }
            // Inform user if no images were added to the job before it is handed off to Device Programmer.
            if (SelectedJob.Ranges.Count == 0)
            {
                // An empty Ranges list after the rebuild above means no region holds any range
                // presenter.
                errors.Add(new DriverValidationError(0, "No Image has been added to this job, please add at least " +
                                                        "one image."));
                hasError = true;
            }
            if (errors.Count > 0)
            {
                HasErrors = true;
                IsValidated = false;
                // If errors were collected but neither Validate nor the local checks set hasError,
                // the entries are still shown and logged while the job counts as validated.
                if (!hasError)
                {
                    IsValidated = true;
                }
                List<SingleDriverValidationErrorPresenter> tmp = new List<SingleDriverValidationErrorPresenter>();
                foreach (DriverValidationError error in errors)
                {
                    // Each error is logged and wrapped in a presenter for the view.
                    Logger.Error(error.ToString());
                    tmp.Add(new SingleDriverValidationErrorPresenter(error));                                    
                    ValidationErrors = new ObservableCollection<SingleDriverValidationErrorPresenter>(tmp);
                }
            }
            else
            {
                IsValidated = true;
            }
        }

        /// <summary>
        /// For "Browse" action, enables or disables user's ability to make edits
        /// to their selected job.
        /// </summary>
        /// <param name="allowFullEdit">Allow user to edit job?</param>
        public void SetForEdit(bool allowFullEdit = false)
        {
            IsEnabled = allowFullEdit;

            // Regions, their ranges and the ranges' operations are all switched on.
            foreach (var region in Regions)
            {
                region.IsEnabled = true;

                foreach (var range in region.Ranges)
                {
                    range.IsEnabled = true;

                    foreach (var operation in range.Operations)
                    {
                        operation.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Whether the view shows the job's description read-only.
        /// </summary>
        public bool IsDescriptionReadOnly
        {
            get { return isDescriptionReadOnly; }
            private set { isDescriptionReadOnly = value; OnPropertyChanged("IsDescriptionReadOnly"); }
        }

        private bool isDescriptionReadOnly;

        /// <summary>
        /// Shows the job read-only: no edits to the job, its regions, ranges and operations.
        /// </summary>
        public void SetIsReadOnlyFlag()
        {
            // Disables editing down the whole tree of regions, ranges and operations. The next
            // load rebuilds the regions and resets IsReadOnly, so call this again after each load.
            IsReadOnly = true;
            IsEnabled = false;

            foreach (var region in Regions)
            {
                region.IsEnabled = false;

                foreach (var range in region.Ranges)
                {
                    range.IsEnabled = false;

                    foreach (var operation in range.Operations)
                    {
                        operation.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the job's description read-only.
        /// </summary>
        public void SetIsDescriptionReadOnlyFlag()
        {
            // Like IsReadOnly, this flag is reset to false by each load.
            IsDescriptionReadOnly = true;
        }

        /// <summary>
        /// Filter non-encrypted device settings not allowed by
        /// current access level.
        /// </summary>
        /// <param name="index">Signal into AccessLevelDictionary</param>
        private void FilterSettings(int index)
        {
            // The index picks a key from AccessLevelStrings, and the dictionary maps that key to
            // the allowed access kinds; a key missing from the dictionary throws
            // KeyNotFoundException.
            List<AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess> list = accessLevel.AccessLevelDictionary[AccessLevelStrings[index]];
            foreach (SingleDriverInputPresenter presenter in Settings)
            {
                // Only job-level settings are shown or hidden here; region settings keep their
                // visibility.
                presenter.IsVisible = list.Contains(presenter.CurrentAccessLevel);
            }         
        }
        
        // =================================================================
        /// <summary>
        /// Sets this presenter's properties from its selected job's properties.
        /// </summary>
        private void SetPropertiesFromProgrammingJob()
        {
            // Both read-only flags are reset, so callers who want a read-only view must set them
            // again after the load.
            IsReadOnly = false;
            IsDescriptionReadOnly = false;
            JobId = SelectedJob.JobId;
            // Clearing the selection first lets the adapter matching further down tell whether it
            // found the driver's adapter.
            SelectedAdapterId = null;

            JobName = SelectedJob.Name;
            Keywords = SelectedJob.Keywords;
            Modified = SelectedJob.Modified;
            FilePath = SelectedJob.FilePath;
            Description = SelectedJob.Description;
            DeviceMenuName = SelectedJob.Driver.DeviceMenuName;
            Manufacturer = SelectedJob.Driver.Manufacturer.Name;
            DevicePackage = SelectedJob.Driver.DevicePackage;

            StringBuilder driverWithVersionString = new StringBuilder();
            var driverId = new AlbeRo.Viper.DriverInterface.Driver.DriverIdComponents(SelectedJob.Driver.DriverId);
            // Example: feature "F" with formatted version "1.2" gives "F Version: 1.2".
            driverWithVersionString.AppendFormat("{0} Version: {1}", SelectedJob.Driver.DriverFeature, driverId.FormattedVersion);
            DriverWithVersion = driverWithVersionString.ToString();

            OperatorNotes = SelectedJob.Notes;

            // The setter also rebuilds KeyDeviceNotes from these notes.
            DeviceNotes = SelectedJob.Driver.FootNotes;

            IsDuplicate = false;

            // Mode 0 is a normal job with no state text. The driver-archived value shows its own
            // description, and any other nonzero value shows the archived-with-device description.
            if (SelectedJob.ArchiveMode == 0)
            {
                JobState = string.Empty;
            }
            else if (SelectedJob.ArchiveMode == (int)AlbeRo.Viper.DriverInterface.Driver.ArchiveMode.DriverArchived)
            {
                JobState = EnumExtensions.GetDescription(ArchiveMode.DriverArchived);
            }
            else
            {
                JobState = EnumExtensions.GetDescription(ArchiveMode.ArchivedWithDevice);
            }

            // Any nonzero archive mode makes this an archive job.
            JobType = (SelectedJob.ArchiveMode == 0) ? string.Empty : "Archive Job";

            UpdateFullDriverIdentifier();
            // Runs after Manufacturer, DeviceMenuName and DevicePackage are set above, because it
            // joins those three.
            UpdateFullPartName();

            // Drivers implementing IDriverV2 offer a list of adapters; others offer their single
            // AdapterId.
            if (SelectedJob.Driver is IDriverV2)
            {
                AdapterIds = new List<uint>((SelectedJob.Driver as IDriverV2).AdapterIds);
            }
            else
            {
                AdapterIds = new List<uint>() { SelectedJob.Driver.AdapterId };
            }

            // The driver's current adapter is selected if it is among the offered ids; the empty
            // entry fails to parse and is skipped.
            foreach (var id in AdapterIdStrings)
            {
                uint parsedId;
                if(uint.TryParse(id, out parsedId) && parsedId == SelectedJob.Driver.AdapterId)
                {
                    SelectedAdapterId = id;
                    break;
                }
            }
            // With one id, its string is taken; otherwise the empty entry stays selected so the
            // user must choose. Example: ids 1 and 2 with driver adapter 5 leave the selection
            // empty, and ValidateJob then reports that no adapter is chosen.
            if (SelectedAdapterId == null && AdapterIds.Count == 1)
            {
                SelectedAdapterId = _adapterIdStrings.Value[0];
            }
            else if (SelectedAdapterId == null)
            {
                SelectedAdapterId = string.Empty;
            }
            // This stored value is replaced on the next read of AdapterId, which reparses
            // SelectedAdapterId.
            AdapterId = SelectedJob.Driver.AdapterId;

            ObservableCollection<SingleMemoryRegionPresenter> tmpRegions = new ObservableCollection<SingleMemoryRegionPresenter>();
            
            // Create and load new regions
            if (SelectedJob.Driver.MemoryRegions.Count == 0)
            {
                // A driver with no regions yet is initialized so that the region list can be
                // built.
                SelectedJob.Driver.InitOnce();
            }
            // One region presenter per driver region, in driver order, so list positions match the
            // MemoryRegionIndex values saved in ranges.
            foreach (IMemoryRegion mergedRegion in SelectedJob.Driver.MemoryRegions)
            {
                tmpRegions.Add(new SingleMemoryRegionPresenter(mergedRegion));
            }

            // MAPPING JOB TO OBJECT MODEL
            //------------------------------
            foreach (MemoryRange range in SelectedJob.Ranges)
            {
                // Each saved range is attached to the region at its MemoryRegionIndex; an index
                // beyond the driver's regions throws ArgumentOutOfRangeException.
                SingleMemoryRangePresenter presenter = new SingleMemoryRangePresenter(tmpRegions[range.MemoryRegionIndex], range);
                tmpRegions[range.MemoryRegionIndex].Ranges.Add(presenter);
            }

            // Regions is replaced in one assignment, so the view gets a single change notice.
            Regions = tmpRegions;

            ObservableCollection<SingleDriverInputPresenter> settings = new ObservableCollection<SingleDriverInputPresenter>();
            // Workaround for multithreaded CollectionView grouping.
            // If we don't add at least one entry before handoff to the 
            // "from driver" path, then all additions occur in the
            // multithreaded portion, which triggers a NotSupportedException.
            var tmpInput = new DriverInput();
            // The placeholder presenter exists only during the handoff and is removed once
            // Settings is assigned.
            tmpInput.Name = "!";
            tmpInput.DataType = typeof(bool);
            tmpInput.Group = string.Empty;
            SingleDriverInputPresenter tmpPresenter = new SingleDriverInputPresenter(tmpInput);
            settings.Add(tmpPresenter);

            #region Discover settings in job's driver interface
            // Only inputs whose access kind is in the current access level are kept. Region inputs
            // go to the region at their Index and are dropped if that index is out of range; all
            // others go to the job-level list.
            DriverInputs = assembler.GetInputsFromDriver(SelectedJob.Driver);
            foreach (DriverInput input in DriverInputs)
            {
                if (accessLevel.CurrentAccessLevel.Contains(input.Access))
                {
                    switch (input.InputType)
                    {
                        case InputType.Region:
                            if (input.Index >= 0 && input.Index < Regions.Count)
                            {
                                Regions[input.Index].Settings.Add(new SingleDriverInputPresenter(input));
                            }
                            break;
                        default:
                            settings.Add(new SingleDriverInputPresenter(input));
                            break;
                    }
                }
            }
            #endregion
            
            // Add any operation that match the operation chain not linked to
            // a setting to ensure that it is not tied to any setting.
            CheckForChildlessIRuns(SelectedJob.Driver.PreRegionOperations, settings);
            // Post-region operations are checked the same way, against the same settings list.
            CheckForChildlessIRuns(SelectedJob.Driver.PostRegionOperations, settings);

            // With a dispatcher, grouping and assignment happen on the UI thread through a
            // blocking Invoke. Without one, the list is assigned as is and no grouping is set
            // here.
            if (uiDispatcher != null)
            {
                // Transfer setting over to the thread of the UI
                uiDispatcher.Invoke((Action)(() =>
                {
                    CollectionView tmpView = (CollectionView)CollectionViewSource.GetDefaultView(settings);

                    // Setup the grouping based on these two properties
                    // The format should still match because the "!" setting added earlier
                    tmpView.GroupDescriptions.Add(new PropertyGroupDescription("Parent"));
                    // Settings are grouped first by Parent and then by Group within each parent.
                    tmpView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

                    Settings = settings;

                    // The refresh groups the view while the placeholder is still present; it is
                    // removed right after.
                    tmpView.Refresh();

                    // Remove the temporary setting created earlier
                    Settings.Remove(tmpPresenter);
                }));
            }
            else
            {
                Settings = settings;
                Settings.Remove(tmpPresenter);
            }

            // Summaries are computed after Settings is assigned, because they read it.
            UpdateSettingsSummary();

            foreach (var region in Regions)
            {
                region.UpdateSettingsSummary();
            }

            UpdateKeyDeviceNotes();
            ValidationErrors = new ObservableCollection<SingleDriverValidationErrorPresenter>();
            HasErrors = false;
            // The dirty flag is cleared both before and after NotifyAll, so the load ends with the
            // presenter not dirty whatever the notifications trigger.
            ClearIsDirtyFlag();
            NotifyAll();
            ClearIsDirtyFlag();
        }

        #region IDataErrorInfoMembers

        /// <summary>
        /// Provide a way to do Data Validation in our View Model
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string error = null;
                switch (columnName)
                {
                    case "SelectedAdapterId":
                        // This is an error when adapters exist but none is picked. The text is
                        // also copied to AdapterIdSettingError for display, and any other property
                        // name returns null, meaning no error.
                        if (AdapterIds.Count > 0 && String.IsNullOrEmpty(SelectedAdapterId))
                        {
                            AdapterIdSettingError = error = "Please select specific adapter!";
                        }
                        else
                        {
                            AdapterIdSettingError = error = string.Empty;
                        }
                        
                        break;
                    default:
                        break;
                }
                return error;
            }
        }

        public string Error
        {
            get 
            {
                // No object-level error is reported; all checks go through the indexer.
                return string.Empty;
            }
        }

        #endregion
       
        /// <summary>
        /// Ensure that an IRun is associated with a setting for the data grid view.
        /// </summary>
        /// <param name="operations">List of IRuns from IOPeration interface</param>
        /// <param name="settings">ObservableCollection of settings presenters</param>
        private void CheckForChildlessIRuns(IList<IRun> operations, ObservableCollection<SingleDriverInputPresenter> settings)
        {
            // Each IRun is cast to IOperation to read its Name, so an operation that does not
            // implement IOperation throws InvalidCastException.
            foreach (IRun operation in operations)
            {
                #region Check if a setting that shouldn't has a parent and clear it
                // If no setting other than the operation's own names the operation as its Parent,
                // that own setting has its Parent cleared. Example: an operation "Erase" with no
                // other setting under "Erase" ends up with its setting's Parent empty, so it is
                // not grouped under a header of its own.
                if (settings.FirstOrDefault(x => x.Operation != operation && x.Parent == ((IOperation)operation).Name) == null)
                {
                    var child = settings.FirstOrDefault(x => x.Operation == operation);
                    if (child != null)
                    {
                        child.Parent = string.Empty;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Joins the three part fields set by the load into one display name.
        /// </summary>
        private void UpdateFullPartName()
        {
            StringBuilder tmpFullPartName = new StringBuilder();
            // Example: "M", "D", "P" give "M D P"; an empty or null part leaves its spaces in
            // place.
            tmpFullPartName.AppendFormat("{0} {1} {2}", Manufacturer, DeviceMenuName, DevicePackage);
            FullPartName = tmpFullPartName.ToString();
        }

        private void UpdateFullDriverIdentifier()
        {
            // Falls back to empty text when there is no job or no driver.
            if (SelectedJob != null && SelectedJob.Driver != null)
            {
                FullDriverIdentifier = SelectedJob.Driver.GetFullDriverIdentifier();
            }
            else
            {
                FullDriverIdentifier = string.Empty;
            }
        }

        /// <summary>
        /// Update summary of non-default settings.
        /// </summary>
        public void UpdateSettingsSummary()
        {
            // Hidden settings are not counted. Example: four settings with one hidden give "3
            // settings, ".
            int numSettings = Settings.Select(x => x).Count(x => x.Presentation != ConfigurationPresentation.Hidden);
            if (numSettings > 0)
            {
                StringBuilder summary = new StringBuilder(); //Kind of unnecessary, but maintained to follow the programming paradigm in use.
 
                summary.AppendFormat("{0} settings, ", numSettings);
                KeyDeviceSettings = summary.ToString();
            }
            else
            {
                KeyDeviceSettings = "none";
            }
            if (numSettings > 0)
            {
                // Errors are counted over all settings, hidden ones included. With no visible
                // settings this branch is skipped and only the error text is cleared.
                int errors = 0;
                foreach (SingleDriverInputPresenter input in Settings)
                {
                    if (input.HasError)
                    {
                        errors += 1;
                    }
                }

                StringBuilder errorString = new StringBuilder();
                errorString.AppendFormat("{0} errors", errors);
                NumDeviceSettingsError = errors;
                DeviceSettingsError = errorString.ToString();
            }
            else
            {
                DeviceSettingsError = string.Empty;
            }
        }

        /// <summary>
        /// Called from the DeviceNotes setter and again near the end of each load.
        /// </summary>
        private void UpdateKeyDeviceNotes()
        {
            // Grab notes from iNotes
            
            // Find the first index to start grabbing notes
            int matchIndex1 = DeviceNotes.IndexOf("important:", StringComparison.CurrentCultureIgnoreCase);
            int matchIndex2 = DeviceNotes.IndexOf("warning:", StringComparison.CurrentCultureIgnoreCase);
            int finalIndex;

            // An "important:" marker wins over "warning:", both matched ignoring case. The excerpt
            // starts at the marker and runs at most 120 characters; with neither marker, it takes
            // the first 120 characters.
            if (matchIndex1 >= 0)
            {
                finalIndex = Math.Min(120, DeviceNotes.Length - matchIndex1);
                KeyDeviceNotes = DeviceNotes.Substring(matchIndex1, finalIndex);
            }
            else if (matchIndex2 >= 0)
            {
                finalIndex = Math.Min(120, DeviceNotes.Length - matchIndex2);
                KeyDeviceNotes = DeviceNotes.Substring(matchIndex2, finalIndex);
            }
            else
            {
                finalIndex = Math.Min(120, DeviceNotes.Length);
                KeyDeviceNotes = DeviceNotes.Substring(0, finalIndex);
            }

            // Cut off overflows at the first carriage return or newline character.
            char[] delimiterChars = { '\r', '\n' };
            // Only the excerpt's first line is kept. Example: notes "Read this. Warning: hot
            // part\r\nMore" have no "important:", so the excerpt starts at "Warning:" and ends at
            // the line break, giving "Warning: hot part".
            string[] tokens = KeyDeviceNotes.Split(delimiterChars);

            KeyDeviceNotes = tokens[0];
        }
    }
}

/*
 * Records on a programming job which component versions it expects (cache module, firmware, FPGA,
 * interposer, mainboard and system) and how mismatches are handled, then later checks networked
 * programmers against those expectations before a run. An instance is built from a job-creator or
 * job-runner presenter and loads the job's stored values into change-notifying properties. WPF
 * validates user input through the IDataErrorInfo indexer, which reads version XML out of update
 * package archives. SaveArchiveJobDetails writes the values back, bundles the packages into the
 * job archive and saves through the creator. The static path, entered through
 * ValidateVersionControlJob, shares _runner, ActiveProgrammers and _programmerData. It queries
 * each programmer over WCF, records mismatches, asks the user when one is fatal, pushes system,
 * firmware and FPGA updates, then queries the programmers again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;
using AlbeRo.Logger;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Versioning;
using Utils;
using ViperExceptions;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Implementing IDataErrorInfo means WPF binding asks the indexer about each bound property
    /// name; a non-null string marks that field as in error, and null clears it.
    /// </summary>
    public class VersionControlPresenter : PresenterBase, IDataErrorInfo
    {
        /// <summary>
        ///     The logger for this instance.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        /// <summary>
        /// Static per-programmer cache of info, versions, license features and mismatch results.
        /// ValidateVersionControlJob replaces it with an empty list on every call and fills it
        /// through UpdateProgrammerDataCaches; entries are keyed by IP address.
        /// </summary>
        private static List<ProgrammerDataCache> _programmerData;
        /// <summary>
        /// Set only when the instance is built from a JobCreatorPresenter and stays null for a
        /// runner. UpdateArchiveStatus uses that null to lock the view, and SaveArchiveJobDetails
        /// depends on it being set.
        /// </summary>
        private readonly JobCreatorPresenter _creator;

        /// <summary>
        /// A snapshot taken with ToList at construction, so programmers added to or removed from
        /// the source presenter afterwards are not seen here.
        /// </summary>
        private readonly List<SingleProgrammerPresenter> _programmerList;

        /// <summary>
        /// The job whose VersionControls, archive mode and mismatch modes are read in the
        /// constructor and written back in SaveArchiveJobDetails; the same object is handed to the
        /// creator for saving.
        /// </summary>
        private readonly IProgrammingJob _selectedJob;

        /// <summary>
        /// Folder scanned for Firmware*.updpkg and System*.updpkg files. It is also where a package
        /// browsed from elsewhere is copied before being bundled, and where a hand-typed package
        /// name is looked up.
        /// </summary>
        private readonly string _updatesDirectory;

        /// <summary>
        /// Static and shared between instances and the static validation path. A runner-built
        /// instance overwrites it, while ValidateVersionControlJob only fills it when it is still
        /// null.
        /// </summary>
        private static JobRunnerPresenter _runner;

        /// <summary>
        ///     VersionControlPresenter constructor.
        /// </summary>
        /// <param name="presenter">Must be a JobCreatorPresenter or a JobRunnerPresenter.</param>
        public VersionControlPresenter(PresenterBase presenter)
        {
            // Each notifier is given an expression naming its own property plus the shared
            // NotifyAction callback. They are all created before anything else because every
            // property setter used later in the constructor writes through them and would hit a
            // null field otherwise.
            _archiveJobName = new ChangeNotifier<string>(() => ArchiveJobName, NotifyAction);
            _archiveJobDescription = new ChangeNotifier<string>(() => ArchiveJobDescription, NotifyAction);
            _cacheModuleVersion = new ChangeNotifier<string>(() => CacheModuleVersion, NotifyAction);
            _canSave = new ChangeNotifier<bool>(() => CanSave, NotifyAction);
            _displayProgressBar = new ChangeNotifier<bool>(() => DisplayProgressBar, NotifyAction);
            _firmwarePackageName = new ChangeNotifier<string>(() => FirmwarePackageName, NotifyAction);
            _firmwareVersion = new ChangeNotifier<string>(() => FirmwareVersion, NotifyAction);
            _fpgaId = new ChangeNotifier<string>(() => FpgaId, NotifyAction);
            _interposerVersion = new ChangeNotifier<string>(() => InterposerVersion, NotifyAction);
            _isEnabled = new ChangeNotifier<bool>(() => Enabled, NotifyAction);
            _mainboardVersion = new ChangeNotifier<string>(() => MainboardVersion, NotifyAction);
            _selectedArchiveMode = new ChangeNotifier<int>(() => SelectedArchiveMode, NotifyAction);
            _selectedFirmwareMode = new ChangeNotifier<int>(() => SelectedFirmwareMode, NotifyAction);
            _selectedFirmwareOption = new ChangeNotifier<string>(() => SelectedFirmwareOption, NotifyAction);
            _selectedHardwareMode = new ChangeNotifier<int>(() => SelectedHardwareMode, NotifyAction);
            _selectedHardwareOption = new ChangeNotifier<string>(() => SelectedHardwareOption, NotifyAction);
            _selectedProgrammer = new ChangeNotifier<int>(() => SelectedProgrammer, NotifyAction);
            _statusText = new ChangeNotifier<string>(() => StatusText, NotifyAction);
            _systemPackageName = new ChangeNotifier<string>(() => SystemPackageName, NotifyAction);
            _systemVersion = new ChangeNotifier<string>(() => SystemVersion, NotifyAction);

            // Both branches copy the same three things from their source presenter: the programmer
            // list, the selected job and the updates directory.
            if (presenter is JobCreatorPresenter)
            {
                _creator = presenter as JobCreatorPresenter;
                _programmerList = _creator.ProgrammerListPresenter.ProgrammerList.ToList();
                _selectedJob = _creator.SelectedJobPresenter.GetSelectedJob();
                _updatesDirectory = _creator.DirectoryPresenter.UpdatesDirectory;
            }
            else if (presenter is JobRunnerPresenter)
            {
                _runner = presenter as JobRunnerPresenter;
                _programmerList = _runner.ProgrammerListPresenter.ProgrammerList.ToList();
                _selectedJob = _runner.SelectedJobPresenter.GetSelectedJob();
                _updatesDirectory = _runner.DirectoryPresenter.UpdatesDirectory;
            }
            else
            {
                // Any other presenter type is rejected before a field is used, so every
                // constructed instance has a job, a programmer list and a directory.
                throw new ArgumentException("Version Control is only compatible with Job Creator or Job Runner presenter objects.");
            }

            // Only the name and description are taken from the job here; the version fields follow
            // from its VersionControls entries.
            ArchiveJobName = _selectedJob.Name;
            ArchiveJobDescription = _selectedJob.Description;

            // SingleOrDefault returns null when the job has no entry for the component, which
            // becomes an empty string. It throws InvalidOperationException if the job holds two
            // entries with the same Id.
            var selectedVersion = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.CacheModule);
            CacheModuleVersion = selectedVersion == null ? string.Empty : selectedVersion.VersionStr;
            selectedVersion = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.Firmware);
            FirmwareVersion = selectedVersion == null ? string.Empty : selectedVersion.VersionStr;
            selectedVersion = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.Fpga);
            // FPGA differs from the other components: with no stored entry it falls back to the
            // FPGA id of the job driver's algorithm instead of an empty string.
            FpgaId = selectedVersion == null ? _selectedJob.Driver.AlgoVersioning.FpgaId : selectedVersion.VersionStr;
            selectedVersion = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.Interposer);
            InterposerVersion = selectedVersion == null ? string.Empty : selectedVersion.VersionStr;
            selectedVersion = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.Mainboard);
            MainboardVersion = selectedVersion == null ? string.Empty : selectedVersion.VersionStr;
            selectedVersion = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == VersioningComponents.System);
            SystemVersion = selectedVersion == null ? string.Empty : selectedVersion.VersionStr;
            // These setters also set the option text by indexing FirmwareOptionStrings and
            // HardwareOptionStrings. A stored mode must therefore lie between 0 and the enum's
            // value count minus one, or ArgumentOutOfRangeException is thrown.
            SelectedFirmwareMode = _selectedJob.FirmwareMismatchMode;
            SelectedHardwareMode = _selectedJob.HardwareMismatchMode;

            // A package file name is derived only when a version is stored. Assigning the path
            // adds that name to the package list if needed and sets the displayed package name.
            if (!string.IsNullOrEmpty(FirmwareVersion))
                FirmwarePackagePath = ProgrammerUpdatePresenter.GetUpdatePackageFileName("Firmware", FirmwareVersion);
            if (!string.IsNullOrEmpty(SystemVersion))
                SystemPackagePath = ProgrammerUpdatePresenter.GetUpdatePackageFileName("System", SystemVersion);

            // Maps the stored archive mode to UI flags: 0 gives enabled and read-only, 1 gives
            // enabled and editable, and 2 gives disabled and read-only. Any other value leaves
            // Enabled and IsReadOnly as they were.
            switch (_selectedJob.ArchiveMode)
            {
                case 0:
                    Enabled = true;
                    IsReadOnly = true;
                    break;
                case 1:
                    Enabled = true;
                    IsReadOnly = false;
                    break;
                case 2:
                    Enabled = false;
                    IsReadOnly = true;
                    break;
            }
            // The mode itself is assigned after the flags, so the indexer's mode-0 short cut
            // reflects the stored job from here on.
            SelectedArchiveMode = _selectedJob.ArchiveMode;
        }

        /// <summary>
        ///     User settable ArchiveJobDescription
        /// </summary>
        public string ArchiveJobDescription
        {
            get { return _archiveJobDescription.Value; }
            set { _archiveJobDescription.Value = value; }
        }

        /// <summary>
        ///     User settable ArchiveJobName
        /// </summary>
        public string ArchiveJobName
        {
            get { return _archiveJobName.Value; }
            set { _archiveJobName.Value = value; }
        }

        /// <summary>
        ///     Gets or sets the version of the cache module as entered by the user.
        /// </summary>
        public string CacheModuleVersion
        {
            get { return _cacheModuleVersion.Value; }
            set { _cacheModuleVersion.Value = value; }
        }

        /// <summary>
        /// The private setter writes through the notifier and also raises CanSave by name. Only
        /// UpdateArchiveStatus changes it.
        /// </summary>
        public bool CanSave
        {
            get { return _canSave.Value; }
            private set
            {
                _canSave.Value = value;
                OnPropertyChanged("CanSave");
            }
        }

        public bool DisplayProgressBar
        {
            get { return _displayProgressBar.Value; }
            set { _displayProgressBar.Value = value; }
        }

        /// <summary>
        /// Written in the constructor and in UpdateArchiveStatus; the private setter raises Enabled
        /// by name after updating the notifier.
        /// </summary>
        public bool Enabled
        {
            get { return _isEnabled.Value; }
            private set
            {
                _isEnabled.Value = value;
                OnPropertyChanged("Enabled");
            }
        }

        public string FirmwarePackageName
        {
            get { return _firmwarePackageName.Value; }
            set { _firmwarePackageName.Value = value; }
        }

        /// <summary>
        /// Stores the full path, then adds its file name to the package list if the name is missing
        /// and sets FirmwarePackageName. Example: "D:\pkgs\Firmware_2.1.updpkg" yields
        /// "Firmware_2.1.updpkg". Null or empty gives an empty name and leaves the list unchanged.
        /// </summary>
        public string FirmwarePackagePath
        {
            get { return _firmwarePackagePath; }
            set
            {
                _firmwarePackagePath = value;
                var fileName = Path.GetFileName(value);
                // Reading FirmwarePackageStrings first forces the lazy directory scan, which
                // guarantees the backing field is non-null before Add is called on it.
                if (!string.IsNullOrEmpty(fileName) && !FirmwarePackageStrings.Contains(fileName))
                {
                    _firmwarePackageStrings.Add(fileName);
                    OnPropertyChanged("FirmwarePackageStrings");
                }
                FirmwarePackageName = string.IsNullOrEmpty(fileName) ? string.Empty : fileName;
            }
        }

        /// <summary>
        /// On first read, scans _updatesDirectory for files matching "Firmware*.updpkg" and keeps
        /// their names. After that, names only arrive through the FirmwarePackagePath setter.
        /// DirectoryInfo.GetFiles throws if the directory does not exist.
        /// </summary>
        public List<string> FirmwarePackageStrings
        {
            get
            {
                if (_firmwarePackageStrings == null)
                {
                    _firmwarePackageStrings = new List<string>();
                    var di = new DirectoryInfo(_updatesDirectory);
                    var searchFor = "Firmware" + "*" + ".updpkg";
                    var files = di.GetFiles(searchFor);
                    foreach (var fi in files)
                    {
                        _firmwarePackageStrings.AddOnce(fi.Name);
                    }
                }
                // Returns a new sorted copy on every read, so binding to the result or changing it
                // never alters the cached list.
                return new List<string>(_firmwarePackageStrings.OrderBy(s => s));
            }
        }

        public string FirmwareVersion
        {
            get { return _firmwareVersion.Value; }
            set
            {
                _firmwareVersion.Value = value;
                OnPropertyChanged("FirmwareVersion");
            }
        }

        public string FpgaId
        {
            get { return _fpgaId.Value; }
            set { _fpgaId.Value = value; }
        }

        public string InterposerVersion
        {
            get { return _interposerVersion.Value; }
            set { _interposerVersion.Value = value; }
        }

        public string MainboardVersion
        {
            get { return _mainboardVersion.Value; }
            set { _mainboardVersion.Value = value; }
        }

        /// <summary>
        ///     Sets in the job file the mode to save :  0=Enabled; 1=ReadOnly; 2=Disabled.
        /// </summary>
        public int SelectedArchiveMode
        {
            get { return _selectedArchiveMode.Value; }
            set { _selectedArchiveMode.Value = value; }
        }

        /// <summary>
        /// Built once per instance from the ArchiveMode enum, skipping ArchiveMode.None. Distinct
        /// drops enum members that share a value. Each entry is the member's description, or its
        /// name when the description is empty, in the value order returned by Enum.GetValues.
        /// </summary>
        public ObservableCollection<string> ArchiveOptionStrings
        {
            get
            {
                if (_archiveOptionStrings == null)
                {
                    var items = Enum.GetValues(typeof(ArchiveMode));
                    _archiveOptionStrings = new ObservableCollection<string>();
                    foreach (var item in items.Cast<object>().Distinct())
                    {
                        if ((ArchiveMode)item == ArchiveMode.None) continue;
                        var desc = (item as Enum).GetDescription();
                        _archiveOptionStrings.Add(string.IsNullOrEmpty(desc) ? item.ToString() : desc);
                    }
                }
                return _archiveOptionStrings;
            }
        }

        /// <summary>
        /// Sets the option text directly on the notifier because SelectedFirmwareOption has no
        /// setter. The mode is used as a list index, so 0 picks the first
        /// VersionControlFirmwareOption text.
        /// </summary>
        public int SelectedFirmwareMode
        {
            get { return _selectedFirmwareMode.Value; }
            set
            {
                _selectedFirmwareMode.Value = value;
                _selectedFirmwareOption.Value = FirmwareOptionStrings[_selectedFirmwareMode.Value];
            }
        }

        public string SelectedFirmwareOption
        {
            get { return _selectedFirmwareOption.Value; }
        }

        /// <summary>
        /// Static and built once, so it is shared by every instance and by
        /// ValidateVersionControlJob. Unlike the archive list, nothing is skipped, so list position
        /// equals the enum's value order, which is how a job's stored mode maps to text.
        /// </summary>
        public static List<string> FirmwareOptionStrings
        {
            get
            {
                if (_firmwareOptionStrings == null)
                {
                    var items = Enum.GetValues(typeof(VersionControlFirmwareOption));
                    _firmwareOptionStrings = new List<string>();
                    foreach (var item in items)
                    {
                        var desc = (item as Enum).GetDescription();
                        _firmwareOptionStrings.Add(string.IsNullOrEmpty(desc) ? item.ToString() : desc);
                    }
                }
                return _firmwareOptionStrings;
            }
        }

        /// <summary>
        /// Same pattern as SelectedFirmwareMode, indexing HardwareOptionStrings; the value must be
        /// a valid index into that list.
        /// </summary>
        public int SelectedHardwareMode
        {
            get { return _selectedHardwareMode.Value; }
            set
            {
                _selectedHardwareMode.Value = value;
                _selectedHardwareOption.Value = HardwareOptionStrings[_selectedHardwareMode.Value];
            }
        }

        public string SelectedHardwareOption
        {
            get { return _selectedHardwareOption.Value; }
        }

        /// <summary>
        /// Static and built once from VersionControlHardwareOption with no skipping.
        /// ValidateVersionControlJob relies on indexing it with the running job's
        /// HardwareMismatchMode.
        /// </summary>
        public static List<string> HardwareOptionStrings
        {
            get
            {
                if (_hardwareOptionStrings == null)
                {
                    var items = Enum.GetValues(typeof(VersionControlHardwareOption));
                    _hardwareOptionStrings = new List<string>();
                    foreach (var item in items)
                    {
                        var desc = (item as Enum).GetDescription();
                        _hardwareOptionStrings.Add(string.IsNullOrEmpty(desc) ? item.ToString() : desc);
                    }
                }
                return _hardwareOptionStrings;
            }
        }

        /// <summary>
        /// Index into ProgrammerList, where 0 is the leading blank entry;
        /// QueryProgrammerVersionInformation treats values below 1 as no selection.
        /// </summary>
        public int SelectedProgrammer
        {
            get { return _selectedProgrammer.Value; }
            set { _selectedProgrammer.Value = value; }
        }

        /// <summary>
        /// Rebuilt on every read with a leading empty string, so index n (n ≥ 1) matches
        /// _programmerList[n-1]. Example: programmers A and B give ["", "A", "B"], and
        /// SelectedProgrammer 2 selects B.
        /// </summary>
        public ObservableCollection<string> ProgrammerList
        {
            get
            {
                var items = new ObservableCollection<string> { string.Empty };
                if (_programmerList != null)
                    foreach (var p in _programmerList)
                        items.Add(p.DisplayName);
                return items;
            }
        }

        public string StatusText
        {
            get { return _statusText.Value; }
            set { _statusText.Value = value; }
        }

        public string SystemPackageName
        {
            get { return _systemPackageName.Value; }
            set { _systemPackageName.Value = value; }
        }

        /// <summary>
        /// Mirror of FirmwarePackagePath for the system package: stores the path, registers its
        /// file name in the system package list, and sets SystemPackageName.
        /// </summary>
        public string SystemPackagePath
        {
            get { return _systemPackagePath; }
            set
            {
                _systemPackagePath = value;
                var fileName = Path.GetFileName(value);
                // Reading SystemwarePackageStrings first triggers the lazy scan so the backing
                // field exists before Add.
                if (!string.IsNullOrEmpty(fileName) && !SystemwarePackageStrings.Contains(fileName))
                {
                    _systemwarePackageStrings.Add(fileName);
                    OnPropertyChanged("SystemwarePackageStrings");
                }
                SystemPackageName = string.IsNullOrEmpty(fileName) ? string.Empty : fileName;
            }
        }

        /// <summary>
        /// On first read, scans _updatesDirectory for "System*.updpkg" files. Later reads return a
        /// fresh sorted copy, and new names arrive only through SystemPackagePath.
        /// </summary>
        public List<string> SystemwarePackageStrings
        {
            get
            {
                if (_systemwarePackageStrings == null)
                {
                    _systemwarePackageStrings = new List<string>();
                    var di = new DirectoryInfo(_updatesDirectory);
                    var searchFor = "System" + "*" + ".updpkg";
                    var files = di.GetFiles(searchFor);
                    foreach (var fi in files)
                    {
                        _systemwarePackageStrings.AddOnce(fi.Name);
                    }
                }
                return new List<string>(_systemwarePackageStrings.OrderBy(s => s));
            }
        }

        public string SystemVersion
        {
            get { return _systemVersion.Value; }
            set
            {
                _systemVersion.Value = value;
                OnPropertyChanged("SystemVersion");
            }
        }

        /// <summary>
        /// Input to UpdateProgrammerDataCaches. ValidateVersionControlJob first sets it to a copy
        /// of the caller's list and, on success, replaces it with the programmers that were reached
        /// and not excluded.
        /// </summary>
        public static List<ProgrammerInfoV1> ActiveProgrammers { get; protected set; }

        /// <summary>
        ///     Gets a value that indicates whether the job data was saved.
        /// </summary>
        public bool Saved { get; private set; }


        /// <summary>
        ///     This IDataErrorInfo interface method is used by the GUI to determine the validity of the
        ///     NewJobName and NewJobDescription properties.
        /// </summary>
        /// <param name="columnName">Name of the column being requested for validation.</param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get
            {
                // Null means the column is valid; every branch below either leaves it null or sets
                // a message.
                string retVal = null;

                // With archive mode 0 (shown as "None" by UpdateArchiveStatus), every column is
                // reported valid, so the version fields cannot block saving.
                if (SelectedArchiveMode == 0)
                {
                    return retVal;
                }

                switch (columnName)
                {
                    // FirmwareVersion and SystemVersion are not typed by the user. They are filled
                    // by the package-name branches below, so these cases only check that a package
                    // has produced a version.
                    case "FirmwareVersion":
                        if (string.IsNullOrEmpty(FirmwareVersion)) retVal = "Please select a firmware update package.";
                        break;
                    case "SystemVersion":
                        if (string.IsNullOrEmpty(SystemVersion)) retVal = "Please select a system update package.";
                        break;
                    case "MainboardVersion":
                        Version vresult;
                        if (string.IsNullOrEmpty(MainboardVersion))
                        {
                            retVal = "Missing mainboard version.";
                        }
                        else if (!Version.TryParse(MainboardVersion, out vresult))
                        {
                            retVal = "A valid Mainboard version needed before proceeding; e.g. 1.1";
                            StatusText = retVal;
                            Logger.Debug(StatusText);
                        }
                        break;
                    // Same rule as the mainboard: an empty value or one that Version.TryParse
                    // rejects is an error.
                    case "InterposerVersion":
                        if (string.IsNullOrEmpty(InterposerVersion))
                        {
                            retVal = "Missing interposer version.";
                        }
                        else if (!Version.TryParse(InterposerVersion, out vresult))
                        {
                            retVal = "A valid Interposer version needed before proceeding; e.g. 1.1";
                            StatusText = retVal;
                            Logger.Debug(StatusText);
                        }
                        break;
                    // Same rule again; for example "1.0" passes and "v1" fails.
                    case "CacheModuleVersion":
                        if (string.IsNullOrEmpty(CacheModuleVersion))
                        {
                            retVal = "Missing cache module version.";
                        }
                        else if (!Version.TryParse(CacheModuleVersion, out vresult))
                        {
                            retVal = "A valid Cache Module version needed before proceeding; e.g. 1.0.";
                            StatusText = retVal;
                            Logger.Debug(StatusText);
                        }
                        break;
                    // Resolves the chosen package to a path, reads its FirmwareVersion.xml and,
                    // when a system package is also chosen, checks that the firmware's
                    // SystemConstraint does not exceed the system package version.
                    case "FirmwarePackageName":
                        if (string.IsNullOrEmpty(FirmwarePackageName))
                        {
                            // empty is a valid value, but indicates the update cannot be packaged into the job
                           retVal = "Please choose an existing firmware package or browse to a firmware package.";
                           // Clearing FirmwareVersion raises its notification, so its own "Please
                           // select" error shows alongside this one.
                           FirmwareVersion = string.Empty;
                           _isFirmwareValid = false;
                        }
                        else
                        {
                            // When the chosen name does not match the stored path, the name is
                            // looked up in the updates directory. If no such file exists,
                            // FirmwarePackagePath keeps its earlier value.
                            if (string.IsNullOrEmpty(FirmwarePackagePath) || !FirmwarePackageName.Equals(FirmwarePackagePath))
                            {
                                // there is a value but the combo box was manually updated
                                var filePath = Path.Combine(_updatesDirectory, FirmwarePackageName);
                                if (File.Exists(filePath)) FirmwarePackagePath = filePath;
                            }
                        }

                        // Update version, even if the combo is empty, to keep error notifications in sync
                        if (!string.IsNullOrEmpty(FirmwarePackagePath))
                        {
                            // GetUpdatePackageInformation never returns null, and an empty Version
                            // is how it signals a missing, unreadable or wrong-format package.
                            var updatePackage = GetUpdatePackageInformation(FirmwarePackagePath, "Firmware");
                            if (string.IsNullOrEmpty(updatePackage.Version))
                            {
                                retVal = "Could not retrieve firmware version from update package.";
                                StatusText = retVal;
                                Logger.Debug(StatusText);
                                Logger.Debug("Path: {0} FileName: {1}", FirmwarePackagePath, FirmwarePackageName);
                                _isFirmwareValid = false;
                            }
                            else
                            {
                                // Assigning FirmwareVersion raises its notification, so that
                                // column re-validates against the new value.
                                FirmwareVersion = updatePackage.Version;

                                // if both packages are specified, ensure they are compatible
                                if (!string.IsNullOrEmpty(SystemPackagePath) && !string.IsNullOrEmpty(SystemPackageName))
                                {
                                    var systemUpdatePackage = GetUpdatePackageInformation(SystemPackagePath, "System");
                                    if (string.IsNullOrEmpty(systemUpdatePackage.Version))
                                    {
                                        retVal = "Could not retrieve version from system update package.";
                                        StatusText = retVal;
                                        Logger.Debug(StatusText);
                                        Logger.Debug("Path: {0} FileName: {1}", SystemPackagePath, SystemPackageName);
                                        _isFirmwareValid = false;
                                    }
                                    else if (string.IsNullOrEmpty(updatePackage.SystemConstraint))
                                    {
                                        retVal = "Could not retrieve system constraint from firmware update package.";
                                        StatusText = retVal;
                                        Logger.Debug(StatusText);
                                        _isFirmwareValid = false;
                                    }
                                    else
                                    {
                                        // Both strings must be dotted numeric versions for these
                                        // constructors. Example: constraint 2.0 against system 1.9
                                        // is an error, while 2.0 against 2.0 or 2.1 is accepted.
                                        var firmwareConstraint = new Version(updatePackage.SystemConstraint);
                                        var systemVersion = new Version(systemUpdatePackage.Version);
                                        if (firmwareConstraint > systemVersion)
                                        {
                                            retVal = "Firmware not supported with current system package.";
                                            StatusText = retVal;
                                            Logger.Debug(StatusText);
                                            _isFirmwareValid = false;
                                        }
                                        else
                                        {
                                            _isFirmwareValid = true;
                                            retVal = null;
                                            StatusText = null;
                                            // Once this side is valid, raising SystemPackageName
                                            // makes binding re-run that column, so a compatibility
                                            // error previously shown on the system package can
                                            // clear.
                                            if (!_isSystemwareValid) OnPropertyChanged("SystemPackageName");
                                        }
                                    }
                                }
                                else
                                {
                                    // With no system package chosen there is nothing to compare,
                                    // so a readable firmware package is accepted on its own.
                                    _isFirmwareValid = true;
                                    retVal = null;
                                    StatusText = null;
                                }
                            }
                        }
                        break;
                    // An empty FPGA id is refilled from the job driver's algorithm versioning. It
                    // is only an error when that source is empty as well.
                    case "FpgaId":
                        if (string.IsNullOrEmpty(FpgaId))
                        {
                            if (!string.IsNullOrEmpty(_selectedJob.Driver.AlgoVersioning.FpgaId))
                                FpgaId = _selectedJob.Driver.AlgoVersioning.FpgaId;
                            else
                                retVal = "Failed to get FPGA from job; try updating algorithm and recreate the job.";
                        }
                        break;
                    // Mirror of the firmware package branch for the system package; the
                    // compatibility check reads the firmware package's SystemConstraint.
                    case "SystemPackageName":
                        if (string.IsNullOrEmpty(SystemPackageName))
                        {
                            // empty is a valid value, but indicates the update cannot be packaged into the job
                            retVal = "Please choose an existing system package or browse to a system package.";
                            SystemVersion = string.Empty;
                            _isSystemwareValid = false;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(SystemPackagePath) || !SystemPackageName.Equals(SystemPackagePath))
                            {
                                // there is a value, but the combo box was manually updated
                                var filePath = Path.Combine(_updatesDirectory, SystemPackageName);
                                // Same lookup as for firmware: a hand-typed name becomes a full
                                // path only if that file exists in the updates directory.
                                if (File.Exists(filePath)) SystemPackagePath = filePath;
                            }
                        }

                        // Update version, even if the combo is empty, to keep error notifications in sync
                        if (!string.IsNullOrEmpty(SystemPackagePath))
                        {
                            // An empty Version from the package reader marks the package as
                            // unusable and flags the system side invalid.
                            var updatePackage = GetUpdatePackageInformation(SystemPackagePath, "System");
                            if (string.IsNullOrEmpty(updatePackage.Version))
                            {
                                retVal = "Could not retrieve system version from update package.";
                                StatusText = retVal;
                                Logger.Debug(StatusText);
                                Logger.Debug("Path: {0} FileName: {1}", SystemPackagePath, SystemPackageName);
                                _isSystemwareValid = false;
                            }
                            else
                            {
                                // Assigning SystemVersion raises its notification so the
                                // SystemVersion column re-validates.
                                SystemVersion = updatePackage.Version;

                                // if both packages are specified, ensure they are compatible
                                if (!string.IsNullOrEmpty(FirmwarePackagePath) && !string.IsNullOrEmpty(FirmwarePackageName))
                                {
                                    var firmwareUpdatePackage = GetUpdatePackageInformation(FirmwarePackagePath, "Firmware");
                                    // Only the firmware package's SystemConstraint is read here;
                                    // this system package's own Version was already checked above.
                                    if (string.IsNullOrEmpty(firmwareUpdatePackage.SystemConstraint))
                                    {
                                        retVal = "Could not retrieve version from firmware update package.";
                                        StatusText = retVal;
                                        Logger.Debug(StatusText);
                                        Logger.Debug("Path: {0} FileName: {1}", FirmwarePackagePath, FirmwarePackageName);
                                        _isSystemwareValid = false;
                                    }
                                    else
                                    {
                                        var firmwareConstraint = new Version(firmwareUpdatePackage.SystemConstraint);
                                        var systemVersion = new Version(updatePackage.Version);
                                        // Same rule as the firmware branch seen from the other
                                        // side: the system version must be at least the firmware's
                                        // constraint. Example: constraint 2.0 with system 1.9 is
                                        // rejected.
                                        if (systemVersion < firmwareConstraint)
                                        {
                                            retVal = "System package does not support firmware.";
                                            StatusText = retVal;
                                            Logger.Debug(StatusText);
                                            _isSystemwareValid = false;
                                        }
                                        else
                                        {
                                            _isSystemwareValid = true;
                                            retVal = null;
                                            StatusText = null;
                                            // Raising FirmwarePackageName re-runs the firmware
                                            // column so its compatibility error can clear now that
                                            // this side is valid.
                                            if (!_isFirmwareValid) OnPropertyChanged("FirmwarePackageName");
                                        }
                                    }
                                }
                                else
                                {
                                    // With no firmware package chosen, a readable system package
                                    // is accepted on its own.
                                    _isSystemwareValid = true;
                                    retVal = null;
                                    StatusText = null;
                                }
                            }
                        }
                        break;
                }

                return retVal;
            }
        }

        /// <summary>
        ///     Unused.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        ///     Save the version control values to the selected job.
        /// </summary>
        public void SaveArchiveJobDetails()
        {
            // Logs entry with a "++" prefix and the full method name, the same pattern used by the
            // other methods here.
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // Each call updates the job's entry for the component or appends one. Empty strings
            // are stored as they are, so a job saved after switching to mode 0 carries empty
            // versions.
            AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents.CacheModule, CacheModuleVersion);
            AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents.Firmware, FirmwareVersion);
            AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents.Fpga, FpgaId);
            AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents.Interposer, InterposerVersion);
            AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents.Mainboard, MainboardVersion);
            AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents.System, SystemVersion);
            // Only the description is copied back to the job; ArchiveJobName is used for the
            // status message.
            _selectedJob.ArchiveMode = SelectedArchiveMode;
            _selectedJob.Description = ArchiveJobDescription;
            // With archive mode 0, both mismatch modes are forced to 0 whatever the combo boxes
            // show.
            _selectedJob.FirmwareMismatchMode = SelectedArchiveMode != 0 ? SelectedFirmwareMode : 0;
            _selectedJob.HardwareMismatchMode = SelectedArchiveMode != 0 ? SelectedHardwareMode : 0;

            // Packages are only bundled when archiving. Firmware goes first, then system, and each
            // call opens the job archive and may write to it.
            if (SelectedArchiveMode != 0)
            {
                StatusText = "Bundling update packages, if necessary.";
                Logger.Debug(StatusText);

                // An empty path, for example when no firmware package was chosen, is logged and
                // skipped inside the call.
                CheckForUpdatePackageInSelectedJob(FirmwarePackagePath);
                CheckForUpdatePackageInSelectedJob(SystemPackagePath);
            }

            // set SelectedJob values 
            _creator.NewJobPresenter.SetNewProgrammingJob(_selectedJob);
            // The edited job is handed to the creator's new-job presenter, marked as not a
            // duplicate, and then saved. This needs an instance built from a JobCreatorPresenter,
            // since _creator is null otherwise.
            _creator.NewJobPresenter.IsDuplicate = false;

            // Saved and StatusText report the outcome; on failure the creator's own status text is
            // shown.
            if (_creator.SaveJobToDisk())
            {
                Saved = true;
                StatusText = string.Format("Archived Job, {0}, saved!", ArchiveJobName);
            }
            else
            {
                Saved = false;
                StatusText = _creator.StatusText;
            }
            Logger.Debug(StatusText);
        }

        /// <summary>
        ///     Query a networked programmer for its version information in order to correct inconsistencies.
        /// </summary>
        public void QueryProgrammerVersionInformation(string programmerIpAddress = null)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // Index 0 is the blank first entry of ProgrammerList, so values below 1 mean no
            // programmer is chosen.
            if (SelectedProgrammer < 1)
            {
                // do nothing
                return;
            }

            string deviceAddress;
            // Matches by display name against a freshly built ProgrammerList. SingleOrDefault
            // throws if two programmers share a display name.
            var pp = _programmerList.SingleOrDefault(p => p.DisplayName.Equals(ProgrammerList[SelectedProgrammer]));
            if (pp != null)
                deviceAddress = pp.IpAddress;
            else if (!string.IsNullOrEmpty(programmerIpAddress))
            {
                // The caller's address is used only when the selected name is not found in the
                // programmer list.
                Logger.Debug("Using user specified programmer IP address: " + programmerIpAddress);
                deviceAddress = programmerIpAddress;
            }
            else
            {
                StatusText = "Programmer list does not contain " + ProgrammerList[SelectedProgrammer];
                Logger.Debug(StatusText);
                return;
            }

            IProgrammerService programmerService = null;
            try
            {
                var baseAddress = string.Format("http://{0}:{1}/Programmer", deviceAddress, "8080");
                var remoteAddress = new EndpointAddress(baseAddress);
                IProgrammerClient client = new WcfProgrammerClient();
                programmerService = client.Connect(remoteAddress);

                if (programmerService != null)
                {
                    // LoadJobDescription is called before VersionWrapper is read. Only the
                    // hardware versions (cache module, interposer, mainboard) are taken from the
                    // programmer; firmware, system and FPGA come from packages and the job.
                    programmerService.LoadJobDescription();
                    CacheModuleVersion = programmerService.VersionWrapper.CacheModuleVersion;
                    InterposerVersion = programmerService.VersionWrapper.InterposerVersion;
                    MainboardVersion = programmerService.VersionWrapper.MainBoardVersion;
                    programmerService.Close();
                }
                else
                {
                    StatusText = "Error: Unable to contact programmer at " + deviceAddress;
                    Logger.Warn(StatusText);
                }
            }
            catch (Exception ex)
            {
                // Any failure closes the service through WcfHelper, which may receive null if the
                // connection never formed, and sets a status message; the exception is not
                // rethrown.
                WcfHelper.Close(programmerService);
                StatusText = "Error when connecting to programmer at " + deviceAddress;
                Logger.Warn("{0}\r\n{1}", StatusText, ex.Message);
            }
        }

        /// <summary>
        ///     Set notifiers accordingly based on archive status combo box selection.
        /// </summary>
        /// <param name="selectedItemIndex">Combo box selected item index</param>
        public void UpdateArchiveStatus(int selectedItemIndex)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // A runner-built instance has no creator, so the view is locked and nothing can be
            // saved.
            if (_creator == null)
            {
                CanSave = false;
                Enabled = false;
                IsReadOnly = true;
                return;
            }

            // Clears any message left by earlier validation before the new mode is applied.
            StatusText = string.Empty;
            switch (selectedItemIndex)
            {
                // Switching to "None" clears every package and version field. CanSave is true only
                // when the job was previously archived, since only then is there a change to save.
                case 0:     // "None"
                    CanSave = _selectedJob.ArchiveMode != 0;    // can save if previous mode != none
                    Enabled = true;
                    IsReadOnly = true;
                    // The mode is set to 0 before the notifications below, so the indexer returns
                    // null for every column and existing errors clear.
                    SelectedArchiveMode = 0;
                    FirmwarePackageName = string.Empty;
                    // Setting the path to empty leaves both package name lists unchanged and sets
                    // the package names empty.
                    FirmwarePackagePath = string.Empty;
                    SystemPackageName = string.Empty;
                    SystemPackagePath = string.Empty;
                    FirmwareVersion = string.Empty;
                    SystemVersion = string.Empty;
                    MainboardVersion = string.Empty;
                    InterposerVersion = string.Empty;
                    CacheModuleVersion =string.Empty;
                    // Explicit notifications make binding re-run the indexer for each validated
                    // column, including those whose values did not change.
                    OnPropertyChanged("FirmwareVersion");
                    OnPropertyChanged("SystemVersion");
                    OnPropertyChanged("CacheModuleVersion");
                    OnPropertyChanged("InterposerVersion");
                    OnPropertyChanged("MainboardVersion");
                    OnPropertyChanged("FirmwarePackageName");
                    OnPropertyChanged("SystemPackageName");
                    break;
                // Archiving makes the fields editable and re-raises every validated column, so the
                // indexer re-checks them under the current SelectedArchiveMode.
                case 1:     // "Archive"
                    CanSave = true;
                    Enabled = true;
                    IsReadOnly = false;
                    OnPropertyChanged("FirmwareVersion");
                    OnPropertyChanged("SystemVersion");
                    OnPropertyChanged("CacheModuleVersion");
                    OnPropertyChanged("InterposerVersion");
                    OnPropertyChanged("MainboardVersion");
                    OnPropertyChanged("FirmwarePackageName");
                    OnPropertyChanged("SystemPackageName");
                    break;
                // The fields are unlocked only when the job was not already stored in mode 2. A
                // job loaded in mode 2 keeps the disabled, read-only state set by the constructor.
                case 2:     // "Archive/Read-Only"
                    if (_selectedJob.ArchiveMode != 2)
                    {
                        // No job file has been saved yet
                        CanSave = true;
                        Enabled = true;
                        IsReadOnly = false;
                    }
                    OnPropertyChanged("FirmwareVersion");
                    OnPropertyChanged("SystemVersion");
                    OnPropertyChanged("CacheModuleVersion");
                    OnPropertyChanged("InterposerVersion");
                    OnPropertyChanged("MainboardVersion");
                    OnPropertyChanged("FirmwarePackageName");
                    OnPropertyChanged("SystemPackageName");
                    break;
                // Any other index changes nothing except clearing the status text.
                default:
                    break;
            }
        }

        /// <summary>
        ///     Adds or updates the provided version control object to the selected programming job.
        /// </summary>
        /// <param name="component">VersionControl to add or update to the SelectedJob.</param>
        /// <param name="versionOfComponent"></param>
        private void AddOrUpdateVersionControlPropertyToSelectedJob(VersioningComponents component, string versionOfComponent)
        {
            // Each component is expected at most once per job; SingleOrDefault throws
            // InvalidOperationException on duplicates.
            var current = _selectedJob.VersionControls.SingleOrDefault(v => v.Id == component);

            // if default(T) returned, add new
            if (current == null)
            {
                _selectedJob.VersionControls.Add(new VersionControl { Id = component, VersionStr = versionOfComponent });
            }
            else
            {
                // Updating in place keeps the entry's position in the job's list.
                current.VersionStr = versionOfComponent;
            }
        }

        private void CheckForUpdatePackageInSelectedJob(string updatePackagePath)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // Path.GetFileName returns null or empty for a null, empty or directory-only path;
            // such input is logged and skipped.
            var updatePackageFileName = Path.GetFileName(updatePackagePath);
            if (string.IsNullOrEmpty(updatePackageFileName))
            {
                Logger.Warn("Could not determing name of update package; not adding {0} to package.", updatePackagePath);
                return;
            }

            IArchiveFactory archiveFactory = new SevenZipArchiveFactory();
            using (var archive = archiveFactory.ExtractArchive(_selectedJob.FilePath))
            {
                // Entries are compared by archive-relative path, so a package with the same file
                // name that is already bundled is not added again.
                var updatePackageArchivePath = Path.Combine("locked", updatePackageFileName);
                if (archive.ContainsEntry(updatePackageArchivePath))
                {
                    Logger.Debug("Job package already contains the udpate package.");
                }
                else
                {
                    // The source package must exist at the given path; otherwise nothing is
                    // bundled and the method returns before the lock wait.
                    if (!File.Exists(updatePackagePath))
                    {
                        Logger.Warn("Update package not found: " + updatePackagePath);
                        return;
                    }

                    try
                    {
                        // The copy goes into the updates directory only when no file of that name
                        // exists there. An existing file is not overwritten, and it is that file,
                        // not updatePackagePath, that gets bundled.
                        var sourceFile = Path.Combine(_updatesDirectory, updatePackageFileName);
                        if (!File.Exists(sourceFile))
                        {
                            File.Copy(updatePackagePath, sourceFile);
                        }

                        using (var stream = new MemoryStream())
                        {
                            if (!archive.ContainsEntry(updatePackageArchivePath))
                            {
                                using (var binary = File.OpenRead(sourceFile))
                                {
                                    binary.CopyTo(stream);
                                }
                                // The stream is rewound after copying; otherwise it would be
                                // passed positioned at its end.
                                stream.Seek(0, SeekOrigin.Begin);
                                // The package bytes are written into the job archive file while
                                // the extracted archive object is still open.
                                archive.AddFileToExistingArchive(_selectedJob.FilePath, updatePackageArchivePath, stream);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged at debug level, and SaveArchiveJobDetails goes
                        // on to save the job regardless.
                        Logger.DebugException("Could not add the update package to the job package.", ex);
                    }
                }
            }

            // wait for 7z process to surrender control of file
            for (var i = 0; i < 5; i++)
            {
                // Polls up to five times at one-second intervals, so at most about five seconds,
                // and then continues even if the job file is still locked.
                if (!_selectedJob.FilePath.IsFileLocked()) break;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns the deserialized UpdatePackage from the archive's version XML, or a new empty
        /// UpdatePackage on any failure, never null. Callers treat an empty Version as failure.
        /// </summary>
        private UpdatePackage GetUpdatePackageInformation(string filePath, string updatePackageType)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name + "(" + updatePackageType + ")");

            // Starting from a new instance means every early exit and every caught failure still
            // yields a non-null result with empty fields.
            var result = new UpdatePackage();

            // get the update package
            var updatePackagePath = filePath;
            // Unless a job archive extraction replaces it below, the version XML is read from this
            // original path.
            var updateFilePath = updatePackagePath;
            // A path that does not exist is looked for inside the job's own archive instead, as
            // happens when a job is opened on a machine without the package file.
            if (!File.Exists(updatePackagePath)) updatePackagePath = _selectedJob.FilePath;

            switch (Path.GetExtension(updatePackagePath))
            {
                // A plain package file is read directly, and updateFilePath keeps the original
                // path.
                case ".updpkg":
                    // use the package file
                    break;
                // For a job archive, the entry whose name ends with filePath is extracted to a
                // temporary file. This needs filePath to be a suffix of the entry name, such as a
                // bare file name matching "locked\Firmware_2.1.updpkg".
                case ".jobpkg":
                    // extract the update package
                    try
                    {
                        IArchiveFactory archiveFactory = new SevenZipArchiveFactory();
                        using (var archive = archiveFactory.ExtractArchive(updatePackagePath))
                        {
                            // SingleOrDefault throws when more than one entry matches; the catch
                            // below logs this, and updateFilePath then stays the original path.
                            var entry = archive.FileEntries.SingleOrDefault(e => e.Filename.EndsWith(filePath));
                            if (entry != null)
                            {
                                var tempFile = TempFileManager.GetTempFileName();
                                using (var fs = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write))
                                {
                                    using (var memStream = new MemoryStream())
                                    {
                                        archive.ExtractFile(entry.Filename, memStream);
                                        // The memory stream is rewound so CopyTo writes the
                                        // extracted bytes into the temporary file from the start.
                                        memStream.Seek(0, SeekOrigin.Begin);
                                        memStream.CopyTo(fs);
                                    }
                                }
                                // From here on the version XML is read from the extracted
                                // temporary copy.
                                updateFilePath = tempFile;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.DebugException("Could not extract the update package from the archive.", ex);
                    }
                    break;
                default:
                    // Any other extension, including a missing file whose job path is not .jobpkg,
                    // sets a status message and returns the empty result.
                    StatusText = "Unknown file format, cannot continue gathering information.";
                    Logger.Error(StatusText);
                    return result;
            }

            // get the version data from the update package
            try
            {
                IArchiveFactory archiveFactory = new SevenZipArchiveFactory();
                // Example: type "Firmware" searches for entries ending "FirmwareVersion.xml". A
                // null or empty type searches for any entry ending "Version.xml".
                var searchFor = (string.IsNullOrEmpty(updatePackageType) ? string.Empty : updatePackageType) + "Version.xml";
                using (var archive = archiveFactory.ExtractArchive(updateFilePath))
                {
                    // Matching entries are tried in archive order, and the first one that
                    // deserializes as an UpdatePackage wins.
                    foreach (var entry in archive.FileEntries.Where(e => e.Filename.EndsWith(searchFor)))
                    {
                        using (var memStream = new MemoryStream())
                        {
                            archive.ExtractFile(entry.Filename, memStream);
                            memStream.Seek(0, SeekOrigin.Begin);

                            try
                            {
                                var xs = new XmlSerializer(typeof(UpdatePackage));
                                // The stream was rewound after extraction so the serializer reads
                                // the XML from its beginning.
                                result = (UpdatePackage)xs.Deserialize(memStream);
                            }
                            catch (Exception)
                            {
                                // it is okay to fail here, because the entry might not be the primary update version
                                continue;
                            }

                            // success 
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Opening or reading the package fails softly: the status text is set and whatever
                // result was built so far, normally empty, is returned.
                StatusText = "Error: Could not extract version data from update package.";
                Logger.DebugException(StatusText, ex);
            }
            // Removes the temporary copy. The early return for unknown formats skips this, but no
            // temporary file is created in that case.
            TempFileManager.CleanTempDirectory();
            return result;
        }

        /// <summary>
        /// Returns true when the running job may proceed on the remaining programmers and false
        /// when it must stop. On success it may also have applied updates, narrowed the selected
        /// programmers and replaced ActiveProgrammers.
        /// </summary>
        public static bool ValidateVersionControlJob(JobRunnerPresenter presenter, List<ProgrammerInfoV1> activeProgrammers)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // A runner stored earlier, by an instance or a previous call, is kept, and the
            // presenter argument is then used only when none exists.
            if (_runner == null) _runner = presenter;

            // A running job with a non-empty name is required; the checks below read its version
            // entries and mismatch modes.
            if (_runner.JobProgressPresenter.RunningJob == null || string.IsNullOrEmpty(_runner.JobProgressPresenter.RunningJob.Name))
            {
                Logger.Error("No job selected or the job is invalid.");
                return false;
            }

            // The caller's list is copied, and the cache is emptied so every programmer is queried
            // afresh, including its license.
            ActiveProgrammers = new List<ProgrammerInfoV1>(activeProgrammers);
            _programmerData = new List<ProgrammerDataCache>();

            var vm = new VersionControlValidation();

            // Programmers that cannot be reached are logged and left out of _programmerData. They
            // are therefore neither checked nor updated, and they drop out of ActiveProgrammers at
            // the end.
            UpdateProgrammerDataCaches();

            // Each unlicensed programmer gets a notification, raised on the UI thread through the
            // dispatcher's synchronous Invoke; without a dispatcher the error is only logged.
            foreach (var p in _programmerData.Where(p => !p.HasLicense))
            {
                var message = string.Format("Programmer '{0}' cannot run Version Controlled jobs. Please contact Data I/O for information on obtaining a license.", p.DisplayName);
                var error = new ViperException(PresenterErrorCodes.FeatureNotSupported, null)
                {
                    ErrorName = "Programmer Error",
                    ErrorFrom = p.DisplayName,
                    ErrorMessage = message
                };

                if (_runner.UiDispatcher != null)
                    _runner.UiDispatcher.Invoke(
                        new Action(() => _runner.NotificationPresenter.AddNewNotification(error.ErrorName, error.ErrorMessage, error.ErrorCode, error.ErrorFrom)),
                        new object[] { });
                else
                    Logger.Debug("{0} = {1}", error.ErrorFrom, error.ErrorMessage);

                Logger.Warn(message);
            }

            // Adds mismatch objects and update flags to each cached programmer; the results are
            // read below.
            RunVersionControlValidation();

            // write every mismatch to the log
            foreach (var item in _programmerData.SelectMany(thing => thing.MismatchObjects))
                Logger.Debug(item.ToString());

            // Passes straight away only when no programmer has a software or hardware mismatch and
            // every one is licensed.
            if (_programmerData.Count(p => p.HasSoftwareMismatch) < 1 && _programmerData.Count(p => p.HasHardwareMismatch) < 1 &&
                _programmerData.Count(p => p.HasLicense) == _programmerData.Count)
            {
                Logger.Debug("Passed all version control checks for {0} on all programmers.", _runner.JobProgressPresenter.RunningJob.Name);
                return true;
            }

            // the validation window just tells the user stuff, no options
            vm.HardwareMismatchMessage = HardwareOptionStrings[_runner.JobProgressPresenter.RunningJob.HardwareMismatchMode];
            // The stored mismatch modes index the same static option lists the creator view shows,
            // so the dialog repeats the job's chosen handling.
            vm.FirmwareMismatchMessage = FirmwareOptionStrings[_runner.JobProgressPresenter.RunningJob.FirmwareMismatchMode];

            // check for mismatches that are fatal 
            var fatalMismatch = false;
            // Fatal cases: a hardware mismatch under hardware mode 0, 1 or 3, a software mismatch
            // under firmware mode 0, or any unlicensed programmer. Other cases skip the dialog and
            // go straight to updates.
            var hardwareMismatchMode = _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode;
            if (_programmerData.Count(p => p.HasHardwareMismatch) > 0 &&
                (hardwareMismatchMode == 0 || hardwareMismatchMode == 1 || hardwareMismatchMode == 3))
                fatalMismatch = true;
            if (_programmerData.Count(p => p.HasSoftwareMismatch) > 0 && _runner.JobProgressPresenter.RunningJob.FirmwareMismatchMode == 0)
                fatalMismatch = true;
            if (_programmerData.Count(p => !p.HasLicense) > 0)
                fatalMismatch = true;

            // notify the user if necessary
            if (fatalMismatch)
            {
                // order by programmer ip address
                vm.MismatchObjects = _programmerData.Where(p => p.HasSoftwareMismatch || p.HasHardwareMismatch || !p.HasLicense).OrderBy(p => p.IpAddress)
                                                    .SelectMany(d => d.MismatchObjects).ToList();
                var retVal = (UiActionResult)UiActions.Execute(UiAction.VersionControlWarningMessageBox, vm);

                // if user cancels, stop
                if (retVal == UiActionResult.Cancel || _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 3)
                {
                    // Cancel stops the run, and so does hardware mode 3 whatever the user answers.
                    return false;
                }
            }

            // remove any 'excluded' programmers from the running group
            var runningData = _programmerData.Where(i => !i.IsExcluded).ToList();
            _runner.ProgrammerListPresenter.SetSelectedProgrammers(
                string.Join(";", runningData.Select(i => i.IpAddress)), true, false);

            // apply updates if necessary
            if (runningData.Count(i => i.UpdateSystem) > 0)
            {
                // Updates run in the order system, firmware, FPGA. Each gets the semicolon list of
                // programmers flagged for that component by RunVersionCheck.
                UpdateProgrammers(VersioningComponents.System, string.Join(";", runningData.Where(p => p.UpdateSystem).Select(p => p.IpAddress)));
            }

            if (runningData.Count(i => i.UpdateFirmware) > 0)
            {
                UpdateProgrammers(VersioningComponents.Firmware, string.Join(";", runningData.Where(p => p.UpdateFirmware).Select(p => p.IpAddress)));
            }

            if (runningData.Count(i => i.UpdateFpga) > 0)
            {
                UpdateProgrammers(VersioningComponents.Fpga, string.Join(";", runningData.Where(p => p.UpdateFpga).Select(p => p.IpAddress)));
            }
            // Queries the programmers again so the cache holds their post-update versions.
            // Existing entries are refreshed in place and their license features are kept.
            UpdateProgrammerDataCaches();

            foreach (var p in _programmerData)
            {
                // A per-iteration local is captured by the lambda below.
                var data = p;
                // Matching is by IP address; SingleOrDefault throws if two list entries share an
                // address.
                var prgPresenter = _runner.ProgrammerListPresenter.ProgrammerList.SingleOrDefault(a => a.IpAddress.Equals(data.IpAddress)); //finds matching programmer
                if (prgPresenter != null)
                {
                    // The programmer list shows the refreshed firmware version, and the matched
                    // programmer's state is set to "Idle".
                    prgPresenter.FirmwareVersion = data.VersionWrapper.FirmwareVersion;
                    prgPresenter.State = "Idle";
                }
            }
            // Only reached, non-excluded programmers remain active. True is returned even when
            // non-fatal mismatches were left unresolved.
            ActiveProgrammers = new List<ProgrammerInfoV1>(_programmerData.Where(p => !p.IsExcluded).Select(p => p.ProgrammerInfo));
            return true;
        }


        private static void RunVersionControlValidation()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // add no licenses to mismatch objects
            foreach (var p in _programmerData.Where(p => !p.HasLicense))
            {
                // Licence problems become mismatch objects with ComponentId -1 and IsExcluded set.
                // Because they are added first, any later firmware, system or FPGA mismatch on
                // that programmer is excluded too.
                p.MismatchObjects.Add(new ValidationObject { ActualValue = false.ToString(), ComponentId = -1, ComponentName = "License", DisplayName = p.DisplayName, ExpectedValue = true.ToString(), IsExcluded = true });
            }

            // check version objects in the job
            RunVersionCheck(VersioningComponents.Mainboard);
            // Hardware components are checked before Firmware, System and Fpga because those three
            // mark themselves excluded when any earlier mismatch on the programmer is excluded.
            // For example, under hardware mode 0 a mainboard mismatch excludes the programmer, and
            // a firmware mismatch found afterwards inherits that.
            RunVersionCheck(VersioningComponents.Interposer);
            RunVersionCheck(VersioningComponents.CacheModule);
            RunVersionCheck(VersioningComponents.Firmware);
            RunVersionCheck(VersioningComponents.System);
            RunVersionCheck(VersioningComponents.Fpga);
        }

        /// <summary>
        ///     Validates an individual component on the connected programmers
        /// </summary>
        /// <param name="component"></param>
        private static void RunVersionCheck(VersioningComponents component)
        {
            // The job must hold an entry for the component, since its VersionStr is read for every
            // programmer that is compared.
            var job = _runner.JobProgressPresenter.RunningJob.VersionControls.SingleOrDefault(v => v.Id == component);
            foreach (var pr in _programmerData)
            {
                switch (component)
                {
                    case VersioningComponents.CacheModule:
                        // Comparison is an exact string Equals, so "1.1" and "1.1.0" count as a
                        // mismatch. Hardware mismatches are excluded under hardware mode 0 or 3 or
                        // without a license, and they set no update flag.
                        if (!pr.VersionWrapper.CacheModuleVersion.Equals(job.VersionStr))
                        {
                            pr.MismatchObjects.Add(new ValidationObject
                            {
                                ActualValue = pr.VersionWrapper.CacheModuleVersion,
                                ComponentId = (int)component,
                                ComponentName = component.GetDescription(),
                                DisplayName = pr.DisplayName,
                                ExpectedValue = job.VersionStr,
                                IsExcluded = _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 0 ||
                                _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 3 ||
                                !pr.HasLicense
                            });
                        }
                        break;
                    case VersioningComponents.Firmware:
                        // A firmware mismatch is excluded only when an earlier mismatch on this
                        // programmer was excluded or the license is missing; it always flags a
                        // firmware update.
                        if (!pr.VersionWrapper.FirmwareVersion.Equals(job.VersionStr))
                        {
                            pr.MismatchObjects.Add(new ValidationObject
                            {
                                ActualValue = pr.VersionWrapper.FirmwareVersion,
                                ComponentId = (int)component,
                                ComponentName = component.GetDescription(),
                                DisplayName = pr.DisplayName,
                                ExpectedValue = job.VersionStr,
                                IsExcluded = pr.MismatchObjects.Count(p => p.IsExcluded) > 0 ||
                                !pr.HasLicense
                            });
                            pr.UpdateFirmware = true;
                        }
                        break;
                    case VersioningComponents.Fpga:
                        // Any exception while reading or comparing FpgaId, including a null value,
                        // is handled by the catch below.
                        try
                        {
                            if (!pr.VersionWrapper.FpgaId.Equals(job.VersionStr))
                            {
                                pr.MismatchObjects.Add(new ValidationObject
                                {
                                    ActualValue = pr.VersionWrapper.FpgaId,
                                    ComponentId = (int)component,
                                    ComponentName = component.GetDescription(),
                                    DisplayName = pr.DisplayName,
                                    ExpectedValue = job.VersionStr,
                                    IsExcluded = pr.MismatchObjects.Count(p => p.IsExcluded) > 0 ||
                                        !pr.HasLicense
                                });
                                pr.UpdateFpga = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // at this time, FPGA Id is only available if the firmware contains an HTTP interface
                            Logger.DebugException(string.Format("Could not get FPGA Id on {0}, attempting firmware update.", pr.IpAddress), ex);
                            // An unreadable FPGA id is recorded as "Unknown", and both a firmware
                            // and an FPGA update are flagged.
                            pr.MismatchObjects.Add(new ValidationObject
                            {
                                ActualValue = "Unknown",
                                ComponentId = (int)component,
                                ComponentName = component.GetDescription(),
                                DisplayName = pr.DisplayName,
                                ExpectedValue = job.VersionStr,
                                IsExcluded = pr.MismatchObjects.Count(p => p.IsExcluded) > 0 ||
                                !pr.HasLicense
                            });
                            pr.UpdateFirmware = true;
                            pr.UpdateFpga = true;
                        }
                        break;
                    case VersioningComponents.Interposer:
                        if (!pr.VersionWrapper.InterposerVersion.Equals(job.VersionStr))
                        {
                            pr.MismatchObjects.Add(new ValidationObject
                            {
                                ActualValue = pr.VersionWrapper.InterposerVersion,
                                ComponentId = (int)component,
                                ComponentName = component.GetDescription(),
                                DisplayName = pr.DisplayName,
                                ExpectedValue = job.VersionStr,
                                IsExcluded = _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 0 ||
                                _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 3 ||
                                !pr.HasLicense
                            });
                        }
                        break;
                    case VersioningComponents.Mainboard:
                        // Same exact-string rule and mode-based exclusion as the cache module and
                        // interposer checks.
                        if (!pr.VersionWrapper.MainBoardVersion.Equals(job.VersionStr))
                        {
                            pr.MismatchObjects.Add(new ValidationObject
                            {
                                ActualValue = pr.VersionWrapper.MainBoardVersion,
                                ComponentId = (int)component,
                                ComponentName = component.GetDescription(),
                                DisplayName = pr.DisplayName,
                                ExpectedValue = job.VersionStr,
                                IsExcluded = _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 0 ||
                                _runner.JobProgressPresenter.RunningJob.HardwareMismatchMode == 3 ||
                                !pr.HasLicense
                            });
                        }
                        break;
                    case VersioningComponents.System:
                        // System mismatches follow the firmware rule for exclusion and flag a
                        // system update.
                        if (!pr.VersionWrapper.SystemVersion.Equals(job.VersionStr))
                        {
                            pr.MismatchObjects.Add(new ValidationObject
                            {
                                ActualValue = pr.VersionWrapper.SystemVersion,
                                ComponentId = (int)component,
                                ComponentName = component.GetDescription(),
                                DisplayName = pr.DisplayName,
                                ExpectedValue = job.VersionStr,
                                IsExcluded = pr.MismatchObjects.Count(p => p.IsExcluded) > 0 ||
                                !pr.HasLicense
                            });
                            pr.UpdateSystem = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        ///     Fills the _programmerData collection with version and license data queried from the active programmers.
        /// </summary>
        private static void UpdateProgrammerDataCaches(string ipAddress = null)
        {
            // A non-empty ipAddress limits the query to the active programmer with exactly that
            // address.
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // With no list set, an empty one is assigned, so the loop does nothing and the cache
            // stays as it was.
            if (ActiveProgrammers == null)
            {
                Logger.Debug("ActiveProgrammers was not set prior to calling method.");
                ActiveProgrammers = new List<ProgrammerInfoV1>();
            }

            foreach (var ap in ActiveProgrammers)
            {
                if (!string.IsNullOrEmpty(ipAddress))
                    if (!ap.IpAddress.Equals(ipAddress))
                        continue;

                IProgrammerService programmerService = null;
                try
                {
                    var baseAddress = string.Format("http://{0}:{1}/Programmer", ap.IpAddress, "8080");
                    var remoteAddress = new EndpointAddress(baseAddress);
                    IProgrammerClient client = new WcfProgrammerClient();
                    programmerService = client.Connect(remoteAddress);
                    // Creates the cache on demand, so this method also works when
                    // ValidateVersionControlJob has not reset it first.
                    if (_programmerData == null) _programmerData = new List<ProgrammerDataCache>();

                    var info = programmerService.GetProgrammerInfo();
                    // Cache entries are keyed by the IP address the programmer reports about
                    // itself, not by the address used to connect.
                    var existing = _programmerData.SingleOrDefault(p => p.IpAddress.Equals(info.IpAddress));

                    if (existing == null)
                    {
                        // The license is read and deserialized only for a new entry. Refreshing an
                        // existing one updates its info and versions but keeps its license
                        // features.
                        var co = ControllerInfo.Deserialize(programmerService.GetLicense(), true);
                        _programmerData.Add(new ProgrammerDataCache(info, programmerService.VersionWrapper, co.Features));
                    }
                    else
                    {
                        existing.ProgrammerInfo = info;
                        existing.ProgrammerInfo.FirmwareVersion = programmerService.VersionWrapper.FirmwareVersion;
                        existing.VersionWrapper = programmerService.VersionWrapper;
                    }
                    // Each connection is closed per programmer; a failure is logged, that
                    // programmer is skipped, and the loop continues.
                    programmerService.Close();
                }
                catch (Exception)
                {
                    WcfHelper.Close(programmerService);
                    Logger.Warn("Error: Unable to contact programmer at: {0}", ap.IpAddress);
                }
            }

        }

        /// <summary>
        ///     Sends the job's update for the given component to programmers at provided IP addresses
        /// </summary>
        /// <param name="programmerIpAddresses">IP addresses of programmers to update separated by semicolons; e.g. "192.168.0.1;192.168.0.2;192.168.0.4".</param>
        private static void UpdateProgrammers(VersioningComponents component, string programmerIpAddresses)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + currentMethod.DeclaringType.FullName + "." + currentMethod.Name);

            // The running job must hold an entry for the component, since its Id and version are
            // read below.
            var job = _runner.JobProgressPresenter.RunningJob.VersionControls.SingleOrDefault(v => v.Id == component);

            switch (job.Id)
            {
                case VersioningComponents.Firmware:
                case VersioningComponents.System:
                    // The package file name comes from the job's version entry. The file is
                    // extracted from the job archive's "locked" folder to a file of that same name
                    // in the temporary directory, and that path goes to ApplyUpdate.
                    var fileName = ProgrammerUpdatePresenter.GetUpdatePackageFileName(job);
                    IArchiveFactory archiveFactory = new SevenZipArchiveFactory();

                    // pull the update package out of the archive into a temporary directory
                    var tempDirectory = Path.GetDirectoryName(TempFileManager.GetTempFileName());
                    if (string.IsNullOrEmpty(tempDirectory))
                    {
                        Logger.Error("Could not get temporary path to process programmer update package.");
                        break;
                    }
                    var tempFile = Path.Combine(tempDirectory, fileName);
                    using (var fs = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        using (var memStream = new MemoryStream())
                        {
                            using (var archive = archiveFactory.ExtractArchive(_runner.JobProgressPresenter.RunningJob.FilePath))
                            {
                                archive.ExtractFile(fileName, "locked", memStream);
                            }
                            // The memory stream is rewound so the full package is written to the
                            // temporary file.
                            memStream.Seek(0, SeekOrigin.Begin);
                            memStream.CopyTo(fs);
                        }
                    }
                    // The whole semicolon-separated address list is handed over in one call.
                    _runner.ProgrammerUpdatePresenter.ApplyUpdate(tempFile, programmerIpAddresses);
                    break;

                case VersioningComponents.Fpga:
                    // FPGA updates need no package file; the expected FPGA id string and the
                    // address list are passed on.
                    _runner.ProgrammerUpdatePresenter.UpdateFpga(job.VersionStr, programmerIpAddresses);
                    break;
            }

            // Temporary files are cleaned once the update call returns; components other than
            // these three do nothing before this point.
            TempFileManager.CleanTempDirectory();
        }




        #region Private Members

        private readonly ChangeNotifier<string> _archiveJobDescription;
        private readonly ChangeNotifier<string> _archiveJobName;
        private readonly ChangeNotifier<string> _cacheModuleVersion;
        private readonly ChangeNotifier<bool> _canSave;
        private readonly ChangeNotifier<bool> _displayProgressBar;

        private readonly ChangeNotifier<bool> _isEnabled;
        private readonly ChangeNotifier<string> _firmwarePackageName;
        /// <summary>
        /// A plain field without a notifier, so changing it raises no notification by itself; the
        /// setter instead updates FirmwarePackageName and the name list.
        /// </summary>
        private string _firmwarePackagePath;
        /// <summary>
        /// Written only by the indexer. The system package branch reads it to decide whether to
        /// re-raise FirmwarePackageName so a stale error clears.
        /// </summary>
        private bool _isFirmwareValid;
        /// <summary>
        /// Null until FirmwarePackageStrings is first read; the FirmwarePackagePath setter relies
        /// on that read to create it.
        /// </summary>
        private List<string> _firmwarePackageStrings;

        private readonly ChangeNotifier<string> _firmwareVersion;
        private readonly ChangeNotifier<string> _fpgaId;
        private readonly ChangeNotifier<string> _interposerVersion;
        private readonly ChangeNotifier<string> _mainboardVersion;
        private readonly ChangeNotifier<int> _selectedArchiveMode;
        /// <summary>
        /// Per-instance and built on first read of ArchiveOptionStrings.
        /// </summary>
        private ObservableCollection<string> _archiveOptionStrings;
        private readonly ChangeNotifier<int> _selectedFirmwareMode;
        private readonly ChangeNotifier<string> _selectedFirmwareOption;
        /// <summary>
        /// Static, so it is built once and shared by every instance and by the static validation
        /// path.
        /// </summary>
        private static List<string> _firmwareOptionStrings;
        private readonly ChangeNotifier<int> _selectedHardwareMode;
        private readonly ChangeNotifier<string> _selectedHardwareOption;
        /// <summary>
        /// Static like the firmware list and indexed by the job's stored hardware mismatch mode.
        /// </summary>
        private static List<string> _hardwareOptionStrings;
        private readonly ChangeNotifier<int> _selectedProgrammer;
        private readonly ChangeNotifier<string> _statusText;
        private readonly ChangeNotifier<string> _systemPackageName;
        private string _systemPackagePath;
        /// <summary>
        /// The counterpart of _isFirmwareValid, written by the system package branch of the indexer
        /// and read by the firmware branch.
        /// </summary>
        private bool _isSystemwareValid;
        /// <summary>
        /// Null until SystemwarePackageStrings is first read; the SystemPackagePath setter relies
        /// on that read to create it.
        /// </summary>
        private List<string> _systemwarePackageStrings;
        private readonly ChangeNotifier<string> _systemVersion;

        #endregion
    }
}

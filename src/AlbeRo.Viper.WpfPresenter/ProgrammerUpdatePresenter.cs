/*
 * Drives firmware, system and FPGA updates of networked programmers from a WPF view. It lists the
 * update packages found in an updates directory and validates the user's package path and IP input
 * through IDataErrorInfo. It then pushes a chosen package or FPGA boot image to one or more
 * programmers. ApplyUpdate and UpdateFpga follow the same pipeline: resolve target IPs, check each
 * programmer, send or switch files, clear its cache, reset it, then poll with WaitForProgrammers
 * until the expected version reappears. ValidateUpdate repeats only the CRC comparison against
 * files already on the programmers. Status and failures pass through DoLoggingAndNotification,
 * which writes to the logger, to the owning presenter's status text and, when a source is given,
 * to its notification list.
 */
#region Using Directives

using AlbeRo.Logger;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Versioning;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Utils;
using Utils.FirmwareUpdate;
#endregion

namespace AlbeRo.Viper.WpfPresenter
{
  /// <summary>
  /// Holds the selection and input state for the update view; the owning JobRunnerPresenter
  /// supplies the updates directory, programmer list, status text, dispatcher and notifications
  /// that most methods use.
  /// </summary>
  public class ProgrammerUpdatePresenter : PresenterBase, IDataErrorInfo
  {
    #region Constants

    /// <summary>
    /// Package type prefix; it starts the names built by GetUpdatePackageFileName and the search
    /// patterns in UpdateAvailablePackages, and FirmwarePackage is also compared with
    /// UpdatePackage.Type to choose the component.
    /// </summary>
    public const string SystemPackage = "System";

    public const string FirmwarePackage = "Firmware";

    /// <summary>
    /// Shared by generated package names and the directory search, so both change together if this
    /// changes.
    /// </summary>
    public const string UpdateExtension = ".updpkg";

    #endregion
    #region Fields

    /// <summary>
    /// Owning presenter that supplies directories, the programmer list, status text, the UI
    /// dispatcher and notifications.
    /// </summary>
    private readonly JobRunnerPresenter _presenter;
    /// <summary>
    /// Index into AvailableFirmwares; 0 is the leading empty entry and means no firmware package is
    /// chosen.
    /// </summary>
    private readonly ChangeNotifier<int> _selectedFirmware;
    /// <summary>
    /// Plain file names of Firmware*.updpkg files, rebuilt by UpdateAvailablePackages; the bound
    /// collection is derived from this list on each read.
    /// </summary>
    private List<string> _availableFirmwares;
    private readonly ChangeNotifier<bool> _hasAvailableFirmwares;
    private readonly ChangeNotifier<int> _selectedSystemware;
    private List<string> _availableSystemwares;
    private readonly ChangeNotifier<bool> _hasAvailableSystemwares;
    private readonly ChangeNotifier<string> _existingPackagesNote;
    /// <summary>
    /// Address typed by the user; when set, it takes priority over the programmers selected in the
    /// list.
    /// </summary>
    private readonly ChangeNotifier<string> _programmerIp;
    private readonly ChangeNotifier<string> _selectedPackageNote;
    private readonly ChangeNotifier<string> _updatePackagePath;

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

#endregion
    #region Instance Constructors

    /// <summary>
    /// Creates one ChangeNotifier per bound property, each given the property it backs and
    /// NotifyAction. The view starts disabled, with empty lists and the no-packages note, which
    /// stays until UpdateAvailablePackages succeeds.
    /// </summary>
    private ProgrammerUpdatePresenter()
    {
      // In this class, only the ProgrammerIp validation in the indexer sets this back to true.
      IsEnabled = false;

      _programmerIp = new ChangeNotifier<string>(() => ProgrammerIp, NotifyAction);
      _updatePackagePath= new ChangeNotifier<string>(() => UpdatePackagePath, NotifyAction);
      _selectedFirmware = new ChangeNotifier<int>(() => SelectedFirmware, NotifyAction);
      _selectedSystemware = new ChangeNotifier<int>(() => SelectedSystemware, NotifyAction);
      _existingPackagesNote = new ChangeNotifier<string>(() => ExistingPackagesNote, NotifyAction);
      _selectedPackageNote = new ChangeNotifier<string>(() => SelectedPackageNote, NotifyAction);
      _hasAvailableFirmwares = new ChangeNotifier<bool>(() => HasAvailableFirmwares, NotifyAction);
      _hasAvailableSystemwares = new ChangeNotifier<bool>(() => HasAvailableSystemwares, NotifyAction);

      _availableFirmwares = new List<string>();
      _availableSystemwares = new List<string>();

      ExistingPackagesNote = "Note: No packages found, please update path via Settings window.";
    }


    public ProgrammerUpdatePresenter(JobRunnerPresenter appPresenter)
            : this()
    {
      _presenter = appPresenter;
    }
    #endregion

    #region Properties and Indexer
    public int SelectedFirmware
    {
      get
      {
        return _selectedFirmware.Value;
      }
      set
      {
        _selectedFirmware.Value = value;
        // Raising UpdatePackagePath makes bound views re-query this["UpdatePackagePath"], whose
        // rule depends on both selections being 0.
        OnPropertyChanged("UpdatePackagePath");
      }
    }

    #region Binding Properties

    public ObservableCollection<string> AvailableFirmwares
    {
      get
      {
        // A fresh collection is built on every read, led by an empty string so that index 0 stands
        // for no selection; for example, files A and B bind as ["", A, B], and SelectedFirmware 2
        // means B.
        ObservableCollection<string> fwList =
            new ObservableCollection<string>{ string.Empty };

        foreach (var firmware in _availableFirmwares)
        {
          fwList.AddOnce(firmware);
        }

        return fwList;
      }
    }

    public bool HasAvailableFirmwares
    {
      get
      {
        // The getter also stores the computed flag in its notifier as a side effect of being read.
        return (_hasAvailableFirmwares.Value =  _availableFirmwares.Count() > 0);
      }
    }

    public int SelectedSystemware
    {
      get
      {
        return _selectedSystemware.Value;
      }
      set
      {
        _selectedSystemware.Value = value;
        // Same re-validation trigger as SelectedFirmware, since either selection changes whether
        // the path must be checked.
        OnPropertyChanged("UpdatePackagePath");
      }
    }

    public ObservableCollection<string> AvailableSystemwares
    {
      get
      {
        // Built the same way as AvailableFirmwares, with the empty entry at index 0.
        ObservableCollection<string> systemwareList =
            new ObservableCollection<string> { string.Empty };

        foreach (var systemware in _availableSystemwares)
        {
          systemwareList.AddOnce(systemware);
        }

        return systemwareList;
      }
    }

    public bool HasAvailableSystemwares
    {
      get
      {
        return (_hasAvailableSystemwares.Value = _availableSystemwares.Count() > 0);
      }
    }

    public string ExistingPackagesNote
    {
      get
      {
        return _existingPackagesNote.Value;
      }
      protected set
      {
        _existingPackagesNote.Value = value;
      }
    }

    /// <summary>
    /// IP Address used when programmers are not selected from presenter
    /// </summary>
    public string ProgrammerIp
    {
      get
      {
        return _programmerIp.Value;
      }
      set
      {
        _programmerIp.Value = value;
      }
    }

    public string SelectedPackageNote
    {
      get
      {
        return _selectedPackageNote.Value;
      }
      protected set
      {
        _selectedPackageNote.Value = value;
      }
    }

    /// <summary>
    /// Package to validate or apply; ApplyUpdate may replace it with the copy stored in the updates
    /// directory, and ClearPresenter empties it.
    /// </summary>
    public string UpdatePackagePath
    {
      get
      {
        return _updatePackagePath.Value;
      }
      set
      {
        _updatePackagePath.Value = value;
        OnPropertyChanged("UpdatePackagePath");
      }
    }
    #endregion
    #endregion

    #region Class Methods
    /// <summary>
    /// Maps a VersionControl to its package prefix; an Id that is neither firmware nor system gives
    /// an empty prefix, so version 1.0 yields "Update.1.0.updpkg".
    /// </summary>
    public static string GetUpdatePackageFileName(VersionControl version)
    {
      return GetUpdatePackageFileName(
        version.Id == VersioningComponents.Firmware ? FirmwarePackage : 
        version.Id == VersioningComponents.System ? SystemPackage : 
        string.Empty, version.VersionStr);
    }

    public static string GetUpdatePackageFileName(UpdatePackage package)
    {
      return GetUpdatePackageFileName(package.Type, package.Version);
    }

    /// <summary>
    /// Builds "&lt;type&gt;Update.&lt;version&gt;.updpkg"; for example, ("Firmware", "2.3.1") gives
    /// "FirmwareUpdate.2.3.1.updpkg", which the Firmware*.updpkg search in UpdateAvailablePackages
    /// then finds.
    /// </summary>
    public static string GetUpdatePackageFileName(string packageType, string version)
    {
        return string.Format("{0}Update.{1}{2}", packageType, version, UpdateExtension);
    }

    /// <summary>
    /// Object-level IDataErrorInfo error; null means none, so only the per-property indexer reports
    /// problems.
    /// </summary>
    public string Error
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Checks the CRC of each file in the update package against the files on the programmers
    ///   that will be validated.
    /// </summary>
    /// <param name="updatePackagePath"></param>
    /// <param name="programmerIpAddress"></param>
    public void ValidateUpdate(string updatePackagePath = null, string programmerIpAddress = null)
    {
            // Re-extracts the package and compares each file's CRC with the copy on every target
            // programmer, without sending anything; a non-empty argument replaces
            // UpdatePackagePath first.
            var method = MethodBase.GetCurrentMethod();
            Logger.Debug("++" + method.DeclaringType.FullName + '.' + method.Name);

            if(!string.IsNullOrEmpty(updatePackagePath))
                UpdatePackagePath = updatePackagePath;

            // The path must name an existing file; an empty or missing one stops here, before any
            // programmer is contacted.
            if (string.IsNullOrEmpty(UpdatePackagePath) || !File.Exists(UpdatePackagePath))
            {
                DoLoggingAndNotification(LogLevel.Error, "Error: Update package is invalid.");
                return;
            }

            var programmerIpsToCheck = new List<string>();

            // Targets come from the single argument, else ProgrammerIp, else the selected
            // programmers, in that order; unlike GetProgrammersToUpdate, nothing is split on ';'
            // or parsed as an IP.
            if (!string.IsNullOrEmpty(programmerIpAddress))
            {
                programmerIpsToCheck = new List<string> {programmerIpAddress};
            }
            else if (!string.IsNullOrEmpty(ProgrammerIp))
            {
                programmerIpsToCheck = new List<string> {ProgrammerIp};
            }
            else if (_presenter != null && _presenter.ProgrammerListPresenter != null)
            {
                programmerIpsToCheck =
                    _presenter.ProgrammerListPresenter.GetSelectedProgrammerList().Select(p => p.IpAddress).ToList();
            }

            if (programmerIpsToCheck.Count == 0)
            {
                DoLoggingAndNotification(LogLevel.Debug, "Error: No programmers found or are selected.");
                return;
            }

            // The package is unpacked into a fresh temp directory; each returned FirmwareFile
            // carries the file's name, remote location and expected CRC.
            var tempDirectory = TempFileManager.GetTempFileName();
            Directory.CreateDirectory(tempDirectory);

            var tempFiles = FirmwareFile.ExtractFiles(UpdatePackagePath, tempDirectory);

            var di = new DirectoryInfo(tempDirectory);
            // FirmwareVersion.xml is searched first, and SystemVersion.xml only when none is
            // found; exactly one match is required, so two copies of the same name also stop
            // validation.
            var fvFiles = di.GetFiles("FirmwareVersion.xml", SearchOption.AllDirectories);
            if (fvFiles.Count() < 1)
            {
                fvFiles = di.GetFiles("SystemVersion.xml", SearchOption.AllDirectories);
            }

            if (fvFiles.Count() != 1)
            {
                DoLoggingAndNotification(LogLevel.Debug, "Error: Could not extract version data from update package.");
                return;
            }

            // For each programmer selected in the list, compare the CRC of each package file
            //   with the file on the programmer
            var progValidated = string.Empty;
            foreach (var pip in programmerIpsToCheck)
            {
                // The IP being checked is passed as the notification source on the failure
                // summary.
                progValidated = pip;
                _presenter.StatusText = string.Empty;

                var failed = false;
                try
                {
                    var passed = true;

                    DoLoggingAndNotification(LogLevel.Debug, $"Validation in progress: {pip}...");
                    foreach (var tempFile in tempFiles)
                    {
                        // The remote path joins RemoteLocation and Name with '/'; for example,
                        // "/media/card/viper" and "app.bin" give "/media/card/viper/app.bin".
                        var tempFilePathOnProgrammer = $"{tempFile.RemoteLocation}/{tempFile.Name}";

                        string crc;
                        using (var crcStream = new MemoryStream())
                        {
                            ViperExecutor.CheckCrc(pip, tempFilePathOnProgrammer, crcStream);

                            // CheckCrc writes the programmer's reply into the stream; it is read
                            // as ASCII and trimmed, so a trailing newline does not spoil the
                            // case-insensitive comparison.
                            crc = Encoding.ASCII.GetString(crcStream.ToArray()).Trim();
                        }

                        // An empty reply means the file could not be checked; it fails the
                        // programmer but, unlike a mismatch, does not set failed.
                        if (string.IsNullOrEmpty(crc))
                        {
                            DoLoggingAndNotification(LogLevel.Debug,
                                $"Could not validate {tempFile.Name} on {pip} after applying update.");
                            passed = false;
                        }
                        else if (!crc.Equals(tempFile.Crc, StringComparison.InvariantCultureIgnoreCase))
                        {
                            DoLoggingAndNotification(LogLevel.Debug, $"{pip}, Validate CRC mismatched: {tempFile.Name}");
                            failed = true;
                            passed = false;
                        }
                    }

                    // Any failed file, or any exception below, skips the per-programmer summary
                    // and moves on to the next IP.
                    if(!passed)
                    {
                        DoLoggingAndNotification(LogLevel.Info, "Failed validating update package on programmer: " + pip);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    DoLoggingAndNotification(LogLevel.Debug, "Exception during redundancy check.", e);
                    continue;
                }

                if (!failed)
                {
                    DoLoggingAndNotification(LogLevel.Debug, $"Validate Programmer {pip}, no errors found.");
                }
                else
                {
                    DoLoggingAndNotification(LogLevel.Debug, $"Validate Programmer {pip}, FAILED!!!  See error log for details!",
                      progValidated);
                }
            }
    }

    /// <summary>
    /// Full update: resolves targets, keeps a copy of the package in the updates directory, unpacks
    /// it and reads its version data. For each programmer it checks compatibility, sends files,
    /// verifies CRCs, clears the cache and resets the programmer, then waits for the new version
    /// and clears the view. programmerIpAddresses may hold several addresses joined by ';'.
    /// </summary>
    public void ApplyUpdate(string updatePackagePath = null, string programmerIpAddresses = null)
    {
      var method = MethodBase.GetCurrentMethod();
      Logger.Debug("++" + method.DeclaringType.FullName + '.' + method.Name);

      if (!string.IsNullOrEmpty(updatePackagePath))
        UpdatePackagePath = updatePackagePath;

      if (string.IsNullOrEmpty(UpdatePackagePath) || !File.Exists(UpdatePackagePath))
      {
        // Passing the machine name as the source also raises a UI notification, not just a status
        // line.
        DoLoggingAndNotification(LogLevel.Debug, "Error: Update package does not exist or was not found.", Environment.MachineName);
        return;
      }

      var programmerIpsToUpdate = GetProgrammersToUpdate(programmerIpAddresses);

      if (programmerIpsToUpdate.Count == 0)
      {
        DoLoggingAndNotification(LogLevel.Debug, "Error: No programmers found or are selected.");
        return;
      }

      // Store the update package in the local updates directory
      try
      {
        // Copying into the updates directory makes the package show up in later
        // UpdateAvailablePackages scans; any failure here only warns, and the update goes on from
        // the original path.
        if (!Directory.Exists(_presenter.DirectoryPresenter.UpdatesDirectory))
          Directory.CreateDirectory(_presenter.DirectoryPresenter.UpdatesDirectory);

        var fileName = Path.GetFileName(UpdatePackagePath);

        if (!string.IsNullOrEmpty(fileName))
        {
          var newUpdatePackage = Path.Combine(_presenter.DirectoryPresenter.UpdatesDirectory, fileName);
          // A package already picked from the updates directory is not copied onto itself; the
          // path comparison ignores case.
          if (!UpdatePackagePath.Equals(newUpdatePackage, StringComparison.InvariantCultureIgnoreCase))
          {
            var alreadyExists = File.Exists(newUpdatePackage);
            // Overwrite is allowed exactly when the target exists, so a package with the same name
            // replaces the stored one; UpdatePackagePath then points at the stored copy.
            File.Copy(UpdatePackagePath, newUpdatePackage, alreadyExists);
            UpdatePackagePath = newUpdatePackage;
          }
        }
        else
        {
          DoLoggingAndNotification(LogLevel.Debug, "Could not get update package name, not copying into local store.");
        }
      }
      catch (Exception ex)
      {
        DoLoggingAndNotification(LogLevel.Warn, "Could not copy update package into local store.", ex);
      }

      // Extract package information

      var tempDirectory = TempFileManager.GetTempFileName();
      Directory.CreateDirectory(tempDirectory);

      List<FirmwareFile> tempFiles;
      try
      {
        // An extraction failure ends the whole run before any programmer is touched.
        tempFiles = FirmwareFile.ExtractFiles(UpdatePackagePath, tempDirectory);
      }
      catch (Exception ex)
      {
        DoLoggingAndNotification(LogLevel.Debug, "Error: Could not extract update package; check logs", Environment.MachineName, ex);
        return;
      }

      UpdatePackage package;
      try
      {
        var di = new DirectoryInfo(tempDirectory);
        var fvFiles = di.GetFiles("FirmwareVersion.xml", SearchOption.AllDirectories);
        if (fvFiles.Count() < 1)
        {
          fvFiles = di.GetFiles("SystemVersion.xml", SearchOption.AllDirectories);
        }

        // If neither version file is present, fvFiles is empty and indexing it throws, which the
        // catch reports as missing version data; with several matches, the first is used.
        using (var reader = new StreamReader(fvFiles[0].FullName))
        using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
        {
          // The version XML is deserialized into UpdatePackage through a reader with DTD
          // processing ignored and no XmlResolver, so external references are not resolved.
          var serializer = new XmlSerializer(typeof(UpdatePackage));
          package = (UpdatePackage)serializer.Deserialize(xmlReader);
        }
      }
      catch (Exception ex)
      {
        DoLoggingAndNotification(LogLevel.Debug, "Error: Could not extract version data from update package.", Environment.MachineName, ex);
        return;
      }

      // Any type other than the exact, case-sensitive "Firmware" counts as a system package; the
      // component decides which version file WaitForProgrammers reads afterwards.
      var component = package.Type.Equals(FirmwarePackage) ? VersioningComponents.Firmware : VersioningComponents.System;
      var programmersToWaitFor = new List<string>();

      // Programmers are handled one after another; a failure at any stage ends work on that
      // programmer and continues with the next, so one bad unit does not stop the rest.
      foreach (var programmer in programmerIpsToUpdate)
      {
        if (_presenter != null)
          _presenter.StatusText = string.Empty;

        // The state shown in the programmer list tracks each stage: Checking, Updating, Verifying,
        // Rebooting or Failed.
        UpdateProgrammerList(programmer, "Checking");

        // When CanUpdate refuses, the programmer is skipped without being marked Failed, so its
        // state stays Checking.
        if (!CanUpdate(programmer, package))
          continue;

        try
        {
          UpdateProgrammerList(programmer, "Updating");
          // All extracted files are sent together; their count and summed FileSize go into the
          // log.
          SendUpdateFiles.SendUpdateFilesToProgrammer(tempFiles, programmer);
          DoLoggingAndNotification(LogLevel.Debug,
            $"Finished sending {tempFiles.Count} file(s) ({tempFiles.Sum(f => f.FileSize)} bytes) to {programmer}");
        }
        catch (Exception ex)
        {
          UpdateProgrammerList(programmer, "Failed");
          DoLoggingAndNotification(LogLevel.Debug, $"Unable to send updated files to programmer, {programmer}; check logs.", programmer, ex);
          continue;
        }

        try
        {
          DoLoggingAndNotification(LogLevel.Debug, $"Checking update file CRC on {programmer}");
          UpdateProgrammerList(programmer, "Verifying");

          var passed = true;
          // Same CRC comparison as ValidateUpdate, run against the files just sent; any empty or
          // mismatched CRC fails the programmer before its cache is cleared or it is reset.
          foreach (var tempFile in tempFiles)
          {
            var tempFilePathOnProgrammer = $"{tempFile.RemoteLocation}/{tempFile.Name}";

            string crc;
            using (var crcStream = new MemoryStream())
            {
              ViperExecutor.CheckCrc(programmer, tempFilePathOnProgrammer, crcStream);

              crc = Encoding.ASCII.GetString(crcStream.ToArray()).Trim();
            }

            if (string.IsNullOrEmpty(crc))
            {
              DoLoggingAndNotification(LogLevel.Debug,
                $"Could not validate {tempFile.Name} on {programmer} after applying update.");
              passed = false;
            }
            else if (!crc.Equals(tempFile.Crc, StringComparison.InvariantCultureIgnoreCase))
            {
              DoLoggingAndNotification(LogLevel.Debug, "CRC mismatched: " + tempFile.Name);
              passed = false;
            }
          }

          if (!passed)
          {
            UpdateProgrammerList(programmer, "Failed");
            DoLoggingAndNotification(LogLevel.Info, $"Failed validating update package on programmer: {programmer}; check logs.", programmer);
            continue;
          }
        }
        catch (Exception e)
        {
          DoLoggingAndNotification(LogLevel.Debug, "Exception during redundancy check.", e);
          UpdateProgrammerList(programmer, "Failed");
          continue;
        }

        try
        {
          // A failure to clear the cache only warns; the reset still follows.
          ViperExecutor.ClearCache(programmer);
          DoLoggingAndNotification(LogLevel.Debug, "Cache cleared on " + programmer);
        }
        catch (Exception)
        {
          DoLoggingAndNotification(LogLevel.Warn, "Failed to clear cache on " + programmer);
        }

        try
        {
          UpdateProgrammerList(programmer, "Rebooting");

          DoLoggingAndNotification(LogLevel.Debug, "Rebooting programmer at " + programmer);
          // Added before the reset is attempted, so the programmer is waited for even if the reset
          // call times out or throws.
          programmersToWaitFor.Add(programmer);

          var tempProgrammerIp = programmer;
          // The task captures the local copy of the address.
          var job = Task.Factory.StartNew(() =>
          {
            ViperExecutor.ResetProgrammer(tempProgrammerIp);
          });

          // Waits at most 5000 ms for the reset call; a timeout only logs and notifies, and the
          // task keeps running in the background.
          if (!job.Wait(5000))
          {
            DoLoggingAndNotification(LogLevel.Debug,
              string.Format("Timed out waiting for programmer {0} to reset. Try manually resetting programmer {0}.", programmer),
              programmer);
          }
          else
          {
            // Success here only means the reset call returned in time; the actual version check
            // happens later, in WaitForProgrammers.
            DoLoggingAndNotification(LogLevel.Info, $"{component} on programmer {programmer} updated to {package.Version}.");
          }
        }
        catch (Exception e)
        {
          DoLoggingAndNotification(LogLevel.Debug, $"Unable to reset programmer, {programmer}; check logs.", e);
        }
      }

      // Wait for programmers to come back up
      Thread.Sleep(5000);
      // After a fixed 5 s pause, polls each rebooted programmer for the package version and a
      // reachable programmer service. The view is cleared and background workers restarted only
      // after this returns, which can take 100 s or more per unready programmer.
      WaitForProgrammers(programmersToWaitFor, component, package.Version, true);

      ClearPresenter();
      _presenter.RestartBackgroundWorkers();
    }

    /// <summary>
    /// Switches each reachable target's boot image to fpgaId, skipping those whose boot.xml already
    /// reports that FPGAId, and returns the addresses that report fpgaId after the wait.
    /// </summary>
    public List<string> UpdateFpga(string fpgaId, string programmerIpAddresses = null)
    {
      var method = MethodBase.GetCurrentMethod();
      Logger.Debug("++" + method.DeclaringType.FullName + '.' + method.Name);

      var validProgrammerIpAddresses = new List<string>();
      var programmerIpsToCheck = GetProgrammersToUpdate(programmerIpAddresses);

      if (programmerIpsToCheck.Count == 0)
      {
        DoLoggingAndNotification(LogLevel.Debug, "Error: No programmers found or are selected.");
        return validProgrammerIpAddresses;
      }
      
      // Check programmers to be updated
      foreach (var programmer in programmerIpsToCheck)
      {
        // A null ping result is treated as no contact, the same as false.
        var canPing = NetworkManager.CanPing(programmer);

        if (null == canPing || !canPing.Value)
        {
          UpdateProgrammerList(programmer, "No Contact");
          DoLoggingAndNotification(LogLevel.Error, $"Could not contact {programmer}; will not update FPGA.");
          continue;
        }

        try
        {
          // Compare version in programmer to version in master list; we're checking to ensure that firmware
          //   selected is different than what's on the programmers
          var compareResult = CompareVersions(VersioningComponents.Fpga, fpgaId, programmer);

          if (compareResult != 0)
          {
            DoLoggingAndNotification(LogLevel.Debug, $"Attempting FPGA update on {programmer}");

            // Back up current boot programs
            ViperExecutor.BackupBootFiles(programmer);

            // Boot files are backed up before ChangeBoot runs; the cache is then cleared and the
            // unit reset, with the same 5 s wait as in ApplyUpdate.
            UpdateProgrammerList(programmer, "Updating");
            ViperExecutor.ChangeBoot(fpgaId, programmer);

            ViperExecutor.ClearCache(programmer);

            UpdateProgrammerList(programmer, "Rebooting");

            DoLoggingAndNotification(LogLevel.Debug, $"Rebooting programmer at {programmer}");
            var tempProgrammerIp = programmer;
            var job = Task.Factory.StartNew(() =>
            {
              ViperExecutor.ResetProgrammer(tempProgrammerIp);
            });

            if (!job.Wait(5000))
            {
              DoLoggingAndNotification(LogLevel.Debug,
                string.Format("Timed out waiting for programmer {0} to reset. Try manually resetting programmer {0}.", programmer),
                programmer);
            }
            else
            {
              DoLoggingAndNotification(LogLevel.Debug, $"FPGA on programmer {programmer} updated to {fpgaId}.");
            }
          }
          else
          {
            DoLoggingAndNotification(LogLevel.Debug, $"Programmer, {programmer}, is already running {fpgaId}");
          }

          // We had something to do with this programmer, add it to the list of programmers to wait for
          validProgrammerIpAddresses.Add(programmer);
        }
        catch (Exception ex)
        {
          // A programmer that threw is left out of the waited and returned list.
          DoLoggingAndNotification(LogLevel.Debug, $"Failed to update FPGA on {programmer}", ex);
        }
      }

      // Wait for programmers to come back up
      System.Threading.Thread.Sleep(5000);
      // Unlike ApplyUpdate, background workers restart before the wait, and the wait skips the
      // programmer service check, comparing only FPGAId.
      _presenter.RestartBackgroundWorkers();
      return WaitForProgrammers(validProgrammerIpAddresses, VersioningComponents.Fpga, fpgaId, false);
    }

    /// <summary>
    /// Resets both selections to the empty entry and the path to empty, then clears the list
    /// selection; afterwards the UpdatePackagePath validator reports an empty path.
    /// </summary>
    public void ClearPresenter()
    {
      SelectedFirmware = 0;
      SelectedSystemware = 0;
      UpdatePackagePath = string.Empty;

      if (_presenter != null && _presenter.ProgrammerListPresenter != null)
        _presenter.ProgrammerListPresenter.ClearSelectedProgrammers();
    }
    #region Update Package Functions

    /// <summary>
    /// Rescans the given directory, or the configured updates directory when none is given, for
    /// System and Firmware packages, then refreshes both name lists and both notes. Returns false
    /// when the presenter or its directory presenter is missing, the directory does not exist, or
    /// enumeration throws.
    /// </summary>
    public bool UpdateAvailablePackages(string updateLocation = null)
    {
      var packageDirectory = updateLocation;

      if (string.IsNullOrEmpty(packageDirectory))
      {
        if (_presenter == null)
        {
          DoLoggingAndNotification(LogLevel.Error, "Presenter objects are not initialized properly.");
          return false;
        }

        if (_presenter.DirectoryPresenter == null)
        {
          DoLoggingAndNotification(LogLevel.Error, "Presenter objects are not initialized properly.");
          return false;
        }

        packageDirectory = _presenter.DirectoryPresenter.UpdatesDirectory;
      }

      if (!Directory.Exists(packageDirectory))
      {
        DoLoggingAndNotification(LogLevel.Error, "Updates directory not found; make sure path is set in Settings window.");
        return false;
      }

      try
      {
        var updateDirectory = new DirectoryInfo(packageDirectory);

        _availableSystemwares = new List<string>();
        // The pattern is "System*.updpkg", matching names from GetUpdatePackageFileName such as
        // "SystemUpdate.1.4.updpkg"; GetFiles with a pattern searches only the top directory.
        foreach (var swPkg in updateDirectory.GetFiles(string.Format("{0}*{1}", SystemPackage, UpdateExtension)))
        {
          _availableSystemwares.AddOnce(swPkg.Name);
        }

        _availableFirmwares = new List<string>();
        foreach (var fwPkg in updateDirectory.GetFiles(string.Format("{0}*{1}", FirmwarePackage, UpdateExtension)))
        {
          _availableFirmwares.AddOnce(fwPkg.Name);
        }

        // The notes change only after both scans succeed, so a failed scan leaves the previous
        // text.
        ExistingPackagesNote = string.Format("Note: Using {0}, change this location via the Settings window.", packageDirectory);
        SelectedPackageNote = string.Format("Note: Selected update will be stored under {0}", packageDirectory);
      }
      catch (Exception ex)
      {
        DoLoggingAndNotification(LogLevel.Debug, "Failed to enumerate updates directory: " + packageDirectory, ex);
        return false;
      }

      return true;
    }

    /// <summary>
    /// IDataErrorInfo per-property validation queried by WPF bindings; null or empty means valid,
    /// and any other property name returns null.
    /// </summary>
    public string this[string columnName]
    {
      get
      {
        string result = null;

        if (columnName == "UpdatePackagePath")
        {
          // If nothing selected on we're updating, validate UpdatePackagePath
          if (SelectedSystemware == 0 && SelectedFirmware == 0)
          {
            // The path is validated only when neither list has a selection, because a listed
            // package would supply the update instead; for example, SelectedFirmware 1 skips the
            // check and the result stays null.
            var msg = string.Empty;

            if (string.IsNullOrEmpty(UpdatePackagePath))
            {
              msg = "Path to update package cannot be empty.";
            }
            else
            {
              if (!File.Exists(UpdatePackagePath))
              {
                msg = "Update package path is not valid.";
              }
              else
              {
                msg = string.Empty;
              }
            }

            result = msg;
          }
        }

        // Validating ProgrammerIp has side effects: it enables or disables the view and sets the
        // owner's status text to the error or clears it.
        if (columnName == "ProgrammerIp")
        {
          // No need to validate blank ProgrammerIp
          if (string.IsNullOrEmpty(ProgrammerIp))
            return null; // result is already null

          // We're updating by ProgrammerIp, validate it
          var programmerInfo = new ProgrammerInfoV1 { IpAddress = ProgrammerIp };
          string error;

          // ProgrammerInfoV1.IsValid decides the address rule, and its error text becomes the
          // binding error.
          if (!programmerInfo.IsValid(out error))
          {
            result = error;
            IsEnabled = false;
            _presenter.StatusText = result;
          }
          else
          {
            // Clear error message, if it exists
            IsEnabled = true;
            _presenter.StatusText = string.Empty;
          }
        }

        return result;
      }
    }

    #endregion
    #endregion
    #region Methods

    /// <summary>
    /// Asks the programmer's service for its versions and refuses only on a known incompatibility;
    /// an unreachable service, or any comparison that throws, logs a warning and lets the update
    /// proceed.
    /// </summary>
    private bool CanUpdate(string programmerIpAddress, UpdatePackage package)
    {
        if( null == package )
        {
            DoLoggingAndNotification( LogLevel.Error, "UpdatePackage was null; cannot proceed with update." );
            return false;
        }

        var isFirmwarePackage = package.Type.Equals( FirmwarePackage );

        // Check to see if programmers listed are in a state where they can be updated from this package
        IProgrammerClient progClient = new WcfProgrammerClient();
        // The service endpoint is fixed at port 8080, path /Programmer, the same as in
        // WaitForProgrammers.
        var endpoint = new EndpointAddress( $"http://{programmerIpAddress}:8080/Programmer" );
        IProgrammerService programmerService = null;

        try
        {
          programmerService = progClient.Connect( endpoint );
          // Any exception from connecting or from LoadJobDescription returns true below, so an
          // unreachable service does not block the update.
          programmerService.LoadJobDescription(); 
        }
        catch( Exception )
        {
          DoLoggingAndNotification( LogLevel.Warn, $"ProgrammerService unavailable on {programmerIpAddress}; attempting update." );
          WcfHelper.Close( programmerService );
          return true;
        }

        // Every check below compares FullVersion() values with < or >=.
        var packageVersion = package.Version.FullVersion();

        if( isFirmwarePackage )
        {
            try
            {
                var f = programmerService.VersionWrapper.FirmwareVersion.FullVersion();
                // A programmer already at or above the package's firmware version only gets a
                // warning; this check does not block reinstalling or sending an older package.
                if( f >= packageVersion )
                {
                    DoLoggingAndNotification( LogLevel.Warn,
                      string.Format( "Programmer {0} already updated; proceeding with update.", programmerIpAddress ) );
                }
            }
            catch( Exception )
            {
                DoLoggingAndNotification( LogLevel.Warn,
                  string.Format( "Unable to compare firmware version between programmer and package on {0}; proceeding with update.",
                  programmerIpAddress ) );
            }
        }
        else // System Update Package
        {
            // Check Firmware compatibility
            try
            {
                var fw = programmerService.VersionWrapper.FirmwareSystemConstraint.FullVersion();
                // A system package older than the programmer firmware's system constraint is
                // refused; for example, constraint 3.0 against package 2.5 returns false.
                if( packageVersion < fw )
                {
                    DoLoggingAndNotification( LogLevel.Warn,
                      $"Current firmware system constraint (V{fw}) will not work with System update package (V{packageVersion}).  " +
                      $"Please update firmware after installing the System update package.", programmerIpAddress );
                    WcfHelper.Close( programmerService );
                    return false;
                }
            }
            catch( Exception )
            {
                DoLoggingAndNotification( LogLevel.Warn,
                  string.Format( "Unable to compare system constraint between programmer and package on {0}; proceeding with update.",
                  programmerIpAddress ) );
            }
        }

        // Check System compatibility
        try
        {
            var sysConstraint = package.SystemConstraint.FullVersion();
            var sysProg = programmerService.VersionWrapper.SystemVersion.FullVersion();

            // For a firmware package, a programmer system version below the package's
            // SystemConstraint is refused; for a system package the same case only warns and
            // proceeds.
            if( sysProg < sysConstraint )
            {
                if( isFirmwarePackage )
                {
                    DoLoggingAndNotification( LogLevel.Warn,
                      string.Format( "Firmware update package requires a system version of V{0} or greater.  Please update your System Version to V{0}.",
                      sysConstraint ), programmerIpAddress );
                    WcfHelper.Close( programmerService );
                    return false;
                }

                DoLoggingAndNotification( LogLevel.Warn,
                  string.Format( "Programmer {0} already updated with system version V{1}.", programmerIpAddress, sysProg ) );
            }
        }
        catch( Exception )
        {
            DoLoggingAndNotification( LogLevel.Warn,
              string.Format( "Unable to compare programmer system version with package system constraint on {0}; proceeding with update.",
              programmerIpAddress ) );
        }

        // Check Board compatibility
        try
        {
            // The three hardware checks (main board, interposer, cache module) each refuse when
            // the programmer's version is below the package minimum, for example main board 1
            // against a required 2; each sits in its own try, so an exception skips just that
            // check.
            var mainBoardReq = package.MainBoardVersion.FullVersion();
            var mainBoard = programmerService.VersionWrapper.MainBoardVersion.FullVersion();

            if( mainBoard < mainBoardReq )
            {
                DoLoggingAndNotification( LogLevel.Warn,
                  string.Format( "{0} update package is not compatible with Hardware.  Please contact Data I/O Support.  Mainboard: {1} vs. {2}",
                  package.Type, mainBoard, mainBoardReq ), programmerIpAddress );
                WcfHelper.Close( programmerService );
                return false;
            }
        }
        catch( Exception )
        {
            DoLoggingAndNotification( LogLevel.Warn,
              string.Format( "Unable to compare programmer hardware versions with package hardware constraints on {0}; proceeding with update.",
              programmerIpAddress ) );
        }

        try
        {
            var interposerReq = package.InterposerVersion.FullVersion();
            var interposer = programmerService.VersionWrapper.InterposerVersion.FullVersion();

            if( interposer < interposerReq )
            {
                DoLoggingAndNotification( LogLevel.Warn,
                  string.Format( "{0} update package is not compatible with Hardware.  Please contact Data I/O Support.  Interposer: {1} vs. {2}",
                  package.Type, interposer, interposerReq ), programmerIpAddress );
                WcfHelper.Close( programmerService );
                return false;
            }
        }
        catch( Exception )
        {
            DoLoggingAndNotification( LogLevel.Warn,
              string.Format( "Unable to compare programmer hardware versions with package hardware constraints on {0}; proceeding with update.",
              programmerIpAddress ) );
        }

        try
        {
            var cacheReq = package.CacheModuleVersion.FullVersion();
            var cache = programmerService.VersionWrapper.CacheModuleVersion.FullVersion();

            if( cache < cacheReq )
            {
                DoLoggingAndNotification( LogLevel.Warn,
                  string.Format( "{0} update package is not compatible with Hardware.  Please contact Data I/O Support.  Cache: {1} vs. {2}",
                  package.Type, cache, cacheReq ), programmerIpAddress );
                WcfHelper.Close( programmerService );
                return false;
            }
        }
        catch( Exception )
        {
            DoLoggingAndNotification( LogLevel.Warn,
              string.Format( "Unable to compare programmer hardware versions with package hardware constraints on {0}; proceeding with update.",
              programmerIpAddress ) );
        }

        // Closed here on the pass path; each refusing branch closes it before returning.
        WcfHelper.Close( programmerService );
        return true;
    }

    /// <summary>
    /// Compare a given version value from a programmer versus the well known xml files
    /// that contain each programmer's data.  Note that the programmer ip cannot be null (validation to
    /// this affect has to be done prior to making this call.
    /// </summary>
    /// <param name="component">Which version are we going to verify?</param>
    /// <param name="value">The value the programmer's version has to equal</param>
    /// <param name="programmerIp">programmer ip address</param>
    /// <returns>Result:  -1 = could not find value, different value; 0 = equal version</returns>
    private static int CompareVersions(VersioningComponents component, IEquatable<string> value, string programmerIp)
    {
      // Returns 0 when the programmer's version file holds the expected value, and -1 when it
      // differs, the programmer cannot be pinged, or the file cannot be read or parsed; a failed
      // ping also costs a 5 s sleep.
      var canPing = NetworkManager.CanPing(programmerIp);

      if(null == canPing || !canPing.Value)
      {
          Logger.Error("Could not contact {0}.", programmerIp);
          System.Threading.Thread.Sleep(5000);
          return -1;
      }

      try
      {
          var remoteFileName = string.Empty;
          var descendentValue = string.Empty;

          // The component picks the remote file and element: Firmware and System read Version from
          // their version XML on the card, and Fpga reads FPGAId from boot.xml.
          switch (component)
          {
              case VersioningComponents.Firmware:
                  remoteFileName = "/media/card/viper/FirmwareVersion.xml";
                  descendentValue = "Version";
                  break;
              case VersioningComponents.System:
                  remoteFileName = "/media/card/viper/SystemVersion.xml";
                  descendentValue = "Version";
                  break;
              case VersioningComponents.Fpga:
                  remoteFileName = "/media/boot/boot.xml";
                  descendentValue = "FPGAId";
                  break;
          }

          // Starts as an empty document, so a failed read falls through to the no-descendants
          // check and returns -1.
          var result = new XDocument();

          try
          {
              using (var ms = new MemoryStream())
              {
                  ViperExecutor.ReadFile(programmerIp, remoteFileName, ms);
                  using (var reader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                  {
                      result = XDocument.Load(reader);
                  }
              }
          }
          catch (Exception e)
          {
              Logger.DebugException(string.Format("Could not get {0} information from programmer: {1}", component, programmerIp), e);
          }

          if (!result.Descendants().Any())
          {
              Logger.Debug("{0} information could not be found on {1}", descendentValue, programmerIp);
              return -1;
          }

          // Only the first matching element anywhere in the document is used.
          var firstValueNode =
              result.Descendants(descendentValue).FirstOrDefault();

          if (firstValueNode != null)
              return firstValueNode.Value.Equals(value) ? 0 : -1;

          Logger.Warn("{0} element not found in {1} version information.", descendentValue, component);
          return 0;
      }
      catch (Exception)
      {
          return -1;
      }
    }

    private List<string> GetProgrammersToUpdate(string programmerIpAddresses = null)
    {
      var programmerIps = new List<string>();

      if (!string.IsNullOrEmpty(programmerIpAddresses))
      {
        var addresses = new[] { programmerIpAddresses };
        if (programmerIpAddresses.Contains(";"))
        {
          addresses = programmerIpAddresses.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        programmerIps = new List<string>(addresses);
      }
      else if (!string.IsNullOrEmpty(ProgrammerIp))
      {
        programmerIps = new List<string> { ProgrammerIp };
      }
      else if (_presenter != null && _presenter.ProgrammerListPresenter != null)
      {
        programmerIps =
            _presenter.ProgrammerListPresenter.GetSelectedProgrammerList().Select(p => p.IpAddress).ToList();
      }

      var validProgrammerIps = new List<string>();
      foreach (var programmerIp in programmerIps)
      {
        IPAddress address;
        if (IPAddress.TryParse(programmerIp.Trim(), out address))
        {
          validProgrammerIps.AddOnce(programmerIp.Trim());
        }
      }

      return validProgrammerIps;
    }

    /// <summary>
    /// Sets the display state of the matching list entry and ignores an IP that is not in the list;
    /// the address comparison is exact, and SingleOrDefault throws if two entries share the
    /// address.
    /// </summary>
    private void UpdateProgrammerList(string programmerIp, string message)
    {
      if (_presenter == null || _presenter.ProgrammerListPresenter == null)
      {
        DoLoggingAndNotification(LogLevel.Warn, "ProgrammerListPresenter is not initialized properly.");
        return;
      }

      var programmer = _presenter.ProgrammerListPresenter.ProgrammerList.SingleOrDefault(p => p.IpAddress.Equals(programmerIp));

      if (programmer != null)
        programmer.State = message;
    }

    /// <summary>
    /// Polls for up to 20 rounds; each round re-checks only the programmers not yet ready and
    /// sleeps 5 s after every check. A single never-ready programmer therefore holds the call for
    /// about 100 s, plus any ping delays. Returns those that reported waitOnValue and, when
    /// requested, answered the programmer service; the others are dropped.
    /// </summary>
    private static List<string> WaitForProgrammers(IEnumerable<string> programmerIpAddresses, VersioningComponents waitCheck,
      IEquatable<string> waitOnValue, bool checkProgrammerService = true)
    {
      var remainingProgrammers = new List<string>(programmerIpAddresses);
      var readyProgrammers = new List<string>();

      for (var attempt = 0; attempt < 20; attempt++)
      {
        var programmersToCheck = remainingProgrammers;
        remainingProgrammers = new List<string>();

        foreach (var programmer in programmersToCheck)
        {
          try
          {
            var compareResult = CompareVersions(waitCheck, waitOnValue, programmer);

            // With checkProgrammerService, a matching version still counts as not ready until the
            // service connects and loads its job description.
            if (checkProgrammerService)
            {
              IProgrammerService programmerService = null;
              try
              {
                var address = string.Format("http://{0}:8080/Programmer", programmer);
                var endpoint = new EndpointAddress(address);
                IProgrammerClient progClient = new WcfProgrammerClient();
                programmerService = progClient.Connect(endpoint);
                programmerService.LoadJobDescription();
                WcfHelper.Close(programmerService);
              }
              catch (Exception)
              {
                WcfHelper.Close(programmerService);
                compareResult = -1;
              }
            }

            if (compareResult != 0)
              remainingProgrammers.Add(programmer);
            else
              readyProgrammers.Add(programmer);
          }
          catch (Exception ex)
          {
            Logger.DebugException("During wait, exception on " + programmer, ex);
            // An exception keeps the programmer for the next round instead of dropping it.
            remainingProgrammers.AddOnce(programmer);
          }
          finally
          {
            // The sleep sits in finally, so it runs after every check, whether it succeeded or
            // threw.
            Thread.Sleep(5000);
          }
        }

        if (remainingProgrammers.Count == 0)
          break;
      }

      return readyProgrammers;
    }

    /// <summary>
    /// The two short overloads funnel into the full one; calls that pass a string source resolve to
    /// the third overload and so also raise a UI notification.
    /// </summary>
    private void DoLoggingAndNotification(LogLevel logLevel, string message)
    {
      DoLoggingAndNotification(logLevel, message, null, null);
    }

    private void DoLoggingAndNotification(LogLevel logLevel, string message, Exception ex = null)
    {
      DoLoggingAndNotification(logLevel, message, null, ex);
    }

    /// <summary>
    /// Logs at the chosen level, including the exception when one is given, then shows the message
    /// as the owner's status text. A notification titled Updating Programmer Failed is added only
    /// when from is non-empty and a dispatcher exists.
    /// </summary>
    private void DoLoggingAndNotification(LogLevel logLevel, string message, string from = null, Exception ex = null)
    {
      switch (logLevel)
      {
        case LogLevel.Debug:
          if (ex != null)
            Logger.DebugException(message, ex);
          else
            Logger.Debug(message);
          break;
        case LogLevel.Error:
          if (ex != null)
            Logger.ErrorException(message, ex);
          else
            Logger.Error(message);
          break;
        case LogLevel.Info:
          if (ex != null)
            Logger.InfoException(message, ex);
          else
            Logger.Info(message);
          break;
        case LogLevel.Warn:
          if (ex != null)
            Logger.WarnException(message, ex);
          else
            Logger.Warn(message);
          break;
      }

      if (_presenter == null)
        return;

      _presenter.StatusText = message;

      if (!string.IsNullOrEmpty(from) && _presenter.UiDispatcher != null)
      {
        // Invoke blocks the calling thread until the UI thread has added the notification.
        _presenter.UiDispatcher.Invoke(new Action(() =>
        {
          _presenter.NotificationPresenter.AddNewNotification("Updating Programmer Failed", message, 15, from);
        }));
      }
    }

    /// <summary>
    /// Levels routed by the switch in DoLoggingAndNotification; each value has its own case there.
    /// </summary>
    private enum LogLevel
    {
      Debug = 0,
      Error = 1,
      Info = 2,
      Warn = 3,
    }
    #endregion

}
}

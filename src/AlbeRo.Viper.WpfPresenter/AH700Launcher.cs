/*
 * Prepares and launches the AH700 handler executable for one programming job, then builds a
 * plain-text run report from the files AH700 leaves behind. Any constructor runs Setup, which
 * fixes the job ini path, the stat file path, the executable path and the command-line arguments.
 * StartAH rewrites the network ini files and the InitializedSites line of WinAH400.ini from the
 * programmer IPs, deletes the old TimeData.ini and starts the process. The job ini named in the
 * arguments is written separately by CreateJobIni. CreateReport reads WinAH400.ini, the job's lot
 * file, TimeData.ini and the .STX stat file. StartAH, StopAH and the Exited handler share the
 * _isRunning flag and the _process object.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using AlbeRo.Viper.Data.Helpers;
using ProgrammerInterface = AlbeRo.Viper.ProgrammerInterface;
using AlbeRo.Logger;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using AlbeRo.Viper.DriverInterface.Driver;
using System.Text;
using Utils.Parsers;

namespace AlbeRo.Viper.WpfPresenter
{
    public class AH700Launcher : IAHLauncher
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fixed file name; Setup joins it with the chosen folder to form _fullName.
        /// </summary>
        private readonly string _executableName = @"AH700.exe";

        private ProgrammerInterface.Data.IProgrammingJob _job;
        private string[] _programmerIps;
        private AHSettings _settings;

        /// <summary>
        /// Full path of the job ini. It is exposed as JobIniFile, passed to AH700 as a quoted
        /// argument and rewritten by CreateJobIni.
        /// </summary>
        private string _ahJob;
        /// <summary>
        /// Path of the .STX statistics file that CreateReport hands to STXParser.
        /// </summary>
        private string _ahStatFile;
        private Process _process;
        /// <summary>
        /// Set just before Process.Start. It is cleared by ProcessExited, by StopAH, or when Start
        /// throws.
        /// </summary>
        private bool _isRunning;
        private string _executableFolder;
        private string _fullName;
        private string[] _arguments;

        public string JobIniFile { get { return _ahJob; } }
        public string ExecutableFolder { get { return _executableFolder; } }
        public string ExecutableName { get { return _executableName; } }
        public string FullName { get { return _fullName; } }
        public string[] Arguments { get { return _arguments; } }
        public bool IsRunning { get { return _isRunning; } }

        #region Constructors
        /// <summary>
        /// Uses the default folder C:\AH700 and the single programmer address 10.0.0.10.
        /// </summary>
        public AH700Launcher(AHSettings settings, ProgrammerInterface.Data.IProgrammingJob job, int socketCount)
        {
            Setup(settings, job, socketCount, @"C:\AH700", new[] { "10.0.0.10" });
        }
        /// <summary>
        /// Caller picks the folder, but the default single programmer address is kept.
        /// </summary>
        public AH700Launcher(AHSettings settings, ProgrammerInterface.Data.IProgrammingJob job, int socketCount, string executableLocation)
        {
            Setup(settings, job, socketCount, executableLocation, new[] { "10.0.0.10" });
        }
        public AH700Launcher(AHSettings settings, ProgrammerInterface.Data.IProgrammingJob job, int socketCount, string executableLocation, string[] programmerIps)
        {
            Setup(settings, job, socketCount, executableLocation, programmerIps);
        }
        #endregion

        private void Setup(AHSettings settings, ProgrammerInterface.Data.IProgrammingJob job, int socketCount, string executableLocation, string[] programmerIps)
        {
            _programmerIps = programmerIps;
            _settings = settings;
            _job = job;
            // For a job named Board this gives C:\Optsrvr\Machine1\Job\Board.ini, and the stat
            // file below becomes C:\Optsrvr\Machine1\stat\Board.STX. A null job throws
            // NullReferenceException here.
            _ahJob = Path.Combine(@"C:\Optsrvr\Machine1\Job", job.Name + ".ini");
            _ahStatFile = Path.Combine(@"C:\Optsrvr\Machine1\stat", job.Name + ".STX");

            _executableFolder = executableLocation;
            _fullName = Path.Combine(ExecutableFolder, _executableName);

            // A missing executable is only logged. The failure then surfaces in StartAH when
            // Process.Start is called.
            if (!File.Exists(_fullName))
            {
                var message = string.Format("AH700 executable not found at '{0}'", _fullName);
                Logger.Error(message);
            }

            // StartAH joins these with spaces. With socketCount 4 and job Board the command line
            // is: viper /supervisor "/C:\Optsrvr\Machine1\Job\Board.ini" /4. The quotes keep the
            // job path a single argument.
            _arguments = new[] {
            "viper",                                    // "Viper" required for pre-existing code to know if started normally
            "/supervisor",                              // Used to tell AH700 that it should start running the job
            string.Format("\"/{0}\"", _ahJob),           // Required, job that AH700 will run
            string.Format("/{0}", socketCount),         // Can be 0, on command line will not disconnect all the programmers as long as AH700 doesn't unload. Needs to be a parameter if we have 2 gantries
        };
        }

        public void StartAH()
        {
            if (_isRunning)
            {
                Logger.Info("AH700 already running");
                return;
            }

            // Releases the Process object from an earlier run before a new one replaces it.
            if (_process != null)
                _process.Dispose();

            _process = new Process
            {
                StartInfo = {
                FileName = _fullName,
                Arguments = _arguments == null ? string.Empty : string.Join(" ", _arguments)
                             }
            };

            // Removes the previous run's timing file, so CreateReport sees only a TimeData.ini
            // written during this run. If none appears, CreateReport returns false.
            if (File.Exists(Path.Combine(_executableFolder, "TimeData.ini")))
            {
                File.Delete(Path.Combine(_executableFolder, "TimeData.ini"));
            }

            // Both helpers run before the process exists. If SetInitializedSites throws because
            // WinAH400.ini or its InitializedSites line is missing, nothing is started and
            // _isRunning stays false.
            CreateNetworkIni();
            SetInitializedSites();

            // The flag is raised before Start, and the handler is attached with
            // EnableRaisingEvents set, so an exit right after launch still clears it. The catch
            // below restores false and rethrows the start failure.
            _isRunning = true;
            _process.Exited += ProcessExited;
            _process.EnableRaisingEvents = true;
            try
            {
                _process.Start();
            }
            catch
            {
                _isRunning = false;
                throw;
            }

            Logger.Debug("AH700 started with arguments: {0}", _process.StartInfo.Arguments);
        }
        /// <summary>
        /// Any exception from Kill still propagates, including a NullReferenceException when
        /// StartAH never ran. The finally block clears the flag regardless.
        /// </summary>
        public void StopAH()
        {
            try
            {
                _process.Kill();
            }
            finally
            {
                _isRunning = false;
            }
        }
        /// <summary>
        /// A negative timeout waits without limit. Otherwise it waits up to timeout milliseconds,
        /// and the caller cannot tell whether the process actually ended.
        /// </summary>
        public void WaitOnAH(int timeout = -1)
        {
            if (timeout < 0)
            {
                _process.WaitForExit();
            }
            else
            {
                _process.WaitForExit(timeout);
            }
        }
        /// <summary>
        /// Create a job report from log files after AH run is finished
        /// </summary>
        public bool CreateReport(RunDetails runDetails, out string runReport)
        {
            // Stays true unless no device was counted as passed or failed. Missing input files
            // return false earlier.
            bool jobSucceeded = true;

            IniParser executableTimeInformation;
            try 
            { 
                // Each of the three input files is loaded before any report text is built. Any
                // exception while reading or parsing one is logged and gives false with an empty
                // report.
                executableTimeInformation = new IniParser(File.ReadAllText(Path.Combine(ExecutableFolder, "WinAH400.ini")));
            }
            catch (Exception)
            {
                Logger.Error(@"WinAH400.ini not found in folder '{0}'", ExecutableFolder);
                runReport = string.Empty;
                return false;
            }

            IniParser lotInformation;
            try 
            { 
                lotInformation = new IniParser(File.ReadAllText(Path.Combine(ExecutableFolder, @"lot", _job.Name.ToUpper() + ".Lot")));
            }
            catch (Exception)
            {
                Logger.Error(@"Lot file for job '{0}' not found", _job.Name);
                runReport = string.Empty;
                return false;
            }

            IniParser timeInformation;
            try 
            { 
                timeInformation = new IniParser(File.ReadAllText(Path.Combine(ExecutableFolder, @"TimeData.ini")));
            }
            catch (Exception)
            {
                Logger.Error(@"No TimeData.ini file found");
                runReport = string.Empty;
                return false;
            }

            // AH700 files parsed into memory. Now create tuples of information we need to put in report
            var report = new StringBuilder();
            report.AppendLine(string.Format("JobRunner Session Data Log - JobRunner {0}", GetVersion()));
            report.AppendLine();

            List<Tuple<string, string>> reportList = new List<Tuple<string, string>>();

            reportList.Add(MakeReportItem("Date Logged", DateTime.Now.ToString()));
            reportList.Add(MakeReportItem("Task Name", _job.Name));
            reportList.Add(MakeReportItem("User ID", "NOT IMPLEMENTED"));
            reportList.Add(MakeReportItem("System", "PSV7000"));
            try
            {
                // Only here is a KeyNotFoundException turned into a placeholder. A failed lookup
                // or parse further down propagates out of CreateReport.
                reportList.Add(MakeReportItem("Machine ID", executableTimeInformation["AH400"]["MachineSNID"]));
            }
            catch (KeyNotFoundException)
            {

                reportList.Add(MakeReportItem("Machine ID", "< none >"));
            }
            // An item with an empty description is printed by MakeReport as a blank separator
            // line.
            reportList.Add(MakeReportItem(string.Empty, string.Empty));

            reportList.Add(MakeReportItem("Device", string.Format("{0} {1} {2}", 
                 this._job.Driver.Manufacturer.Name,
                 this._job.Driver.DeviceMenuName,
                 this._job.Driver.DevicePackage)));
            reportList.Add(MakeReportItem(string.Empty, string.Empty));

            CreateMemoryRegionSummary(reportList);

            // bool.Parse accepts only True or False, ignoring case. Any other text throws
            // FormatException.
            bool systemAborted = bool.Parse(executableTimeInformation["AH400"]["SystemAborted"]);
            reportList.Add(MakeReportItem("Process Status", string.Format(@"Job Begin Status: {0}, Job End Status: {1}",
                                                                    executableTimeInformation["TLWin"]["Continue"],
                                                                    systemAborted ? "Crashed" : "Completed")));
            reportList.Add(MakeReportItem(string.Empty, string.Empty));

            reportList.Add(MakeReportItem("Job Start Time", runDetails.StartTime.ToString()));
            reportList.Add(MakeReportItem("Job End Time", runDetails.EndTime.ToString()));

            // These counts must be integer text, or long.Parse throws.
            var chipsToDo = long.Parse(lotInformation["LotInfo"]["ChipsToDo"]);
            var lastDone = long.Parse(lotInformation["LotInfo"]["LastDone"]);
            var lastFail = long.Parse(lotInformation["LotInfo"]["LastFail"]);

            // A run in which nothing passed or failed counts as unsuccessful, even though a report
            // is still produced.
            if (lastFail+lastDone == 0)
            {
                jobSucceeded = false;
            }

            reportList.Add(MakeReportItem("Devices Total", chipsToDo.ToString()));
            reportList.Add(MakeReportItem("Devices Passed", lastDone.ToString()));
            reportList.Add(MakeReportItem("Devices Failed", lastFail.ToString()));

            // Yield is passed divided by processed. For example, 45 passed and 5 failed give 90,
            // printed as 90%; 2 passed and 1 failed give 66.666…, printed as 66.67%. The zero
            // check avoids dividing by zero.
            var deviceYield = (lastDone + lastFail) == 0 ? 0 : (((double)lastDone / (lastDone + lastFail)) * 100);
            reportList.Add(MakeReportItem("Overall Device Yield", deviceYield == 0 ? "0%" : string.Format("{0:##0.##}%", deviceYield)));
            reportList.Add(MakeReportItem(string.Empty, string.Empty));

            reportList.Add(MakeReportItem("Job Description", _job.Description));
            reportList.Add(MakeReportItem(string.Empty, string.Empty));
            reportList.Add(MakeReportItem("Nominal throughput", lotInformation["LotInfo"]["NominalThroughput"]));
            reportList.Add(MakeReportItem("Job throughput", lotInformation["LotInfo"]["JobThroughput"]));

            var pickedFromInput = long.Parse(lotInformation["LotInfo"]["LastPickedFromInput"]);

            reportList.Add(MakeReportItem("Devices Picked Input", pickedFromInput.ToString()));
            reportList.Add(MakeReportItem("Devices Failed Vision", lotInformation["LotInfo"]["LastVisionRejected"]));
            reportList.Add(MakeReportItem("Devices Failed REST", lotInformation["LotInfo"]["Last REST Errors"]));
            // Absolute gap between devices picked and devices processed. For example, 52 picked
            // with 45 passed and 5 failed gives 2.
            reportList.Add(MakeReportItem("Devices Missing/In Use", Math.Abs(pickedFromInput - (lastDone + lastFail)).ToString()));
            reportList.Add(MakeReportItem("Devices Failed on Programmers", lotInformation["LotInfo"]["LastProgrammerErrors"]));
            reportList.Add(MakeReportItem("Devices Failed on Laser", lotInformation["LotInfo"]["LastLaserErrors"]));
            reportList.Add(MakeReportItem("Devices Failed on 3D System", lotInformation["LotInfo"]["Last3DErrors"]));
            reportList.Add(MakeReportItem("Devices Failed on all others", lotInformation["LotInfo"]["LastOtherErrors"]));
            reportList.Add(MakeReportItem(string.Empty, string.Empty));

            reportList.Add(MakeReportItem("Job Elapsed Time", FormatDateDaysHoursMinutesSeconds(runDetails.EndTime - runDetails.StartTime)));

            // Both timestamps are parsed with the current culture. Text in another format throws
            // FormatException.
            var processStart = DateTime.Parse(timeInformation["AH400"]["ProcessStart"]);
            var processEnd = DateTime.Parse(timeInformation["AH400"]["ProcessEnd"]);
            // AssistTime is taken as seconds and truncated to whole milliseconds. For example,
            // 12.3456 becomes 12345 ms.
            var assistTimeSeconds = double.Parse(timeInformation["AH400"]["AssistTime"]);
            var assistTimeFormat = new TimeSpan(0, 0, 0, 0, (int)(assistTimeSeconds * 1000.0));

            // The run is split into four phases. For example, with a run start of 10:00:00, a
            // ProcessStart of 10:02:00, a ProcessEnd of 10:32:00, an AssistTime of 300 and a run
            // end of 10:33:00, the results are setup 2 minutes, processing 25, assistance 5 and
            // shutdown 1.
            reportList.Add(MakeReportItem("Job Setup Time", FormatDateDaysHoursMinutesSeconds(processStart - runDetails.StartTime)));
            reportList.Add(MakeReportItem("Job Processing Time", FormatDateDaysHoursMinutesSeconds(processEnd - processStart - assistTimeFormat)));
            reportList.Add(MakeReportItem("Job Assistance Time", FormatDateDaysHoursMinutesSeconds(assistTimeFormat)));
            reportList.Add(MakeReportItem("Job Shutdown Time", FormatDateDaysHoursMinutesSeconds(runDetails.EndTime - processEnd)));

            reportList.Add(MakeReportItem(string.Empty, string.Empty));
            reportList.Add(MakeReportItem("Algorithm", _job.Driver.Name));
            reportList.Add(MakeReportItem("Algorithm Status", _job.Driver.ReleaseStatus.ToString()));
            reportList.Add(MakeReportItem("Algorithm Author", _job.Driver.AlgoVersioning.Author.GetDescription()));
            reportList.Add(MakeReportItem(string.Empty, string.Empty));

            reportList.Add(MakeReportItem("JobRunner Version", GetVersion()));
            reportList.Add(MakeReportItem("AH700 Version", lotInformation["Settings"]["AH700Version"]));

            reportList.Add(MakeReportItem(string.Empty, string.Empty));
            reportList.Add(MakeReportItem("Input Media", lotInformation["LotInfo"]["InputMedia"]));
            reportList.Add(MakeReportItem("Output Media", lotInformation["LotInfo"]["OutputMedia"]));
            reportList.Add(MakeReportItem("Reject 1", lotInformation["LotInfo"]["Reject 1"]));
            reportList.Add(MakeReportItem("Reject 2", lotInformation["LotInfo"]["Reject 2"]));

            // Now output to string to be printed to message box
            report.AppendLine(MakeReport(reportList));

            // The stat file section follows the aligned table. Any exception from STXParser is not
            // caught here.
            STXParser stxParser = new STXParser(_ahStatFile);
            report.AppendLine(stxParser.CreateReport());

            runReport = report.ToString();

            return jobSucceeded;
        }

        /// <summary>
        /// Exited can be raised on a thread other than the one that called StartAH. A nonzero exit
        /// code is only logged, and the flag is cleared in either case.
        /// </summary>
        private void ProcessExited(object sender, EventArgs e)
        {
            _isRunning = false;
            var p = sender as Process;
            if (p.ExitCode != 0)
            {
                Logger.Error("AH700 exited with ExitCode = {0}", p.ExitCode);
            }
        }

        /// <summary>
        /// Uses TimeSpan's component properties, so hours run 0–23 beside the day count and
        /// fractional seconds are dropped. For example, 1 day, 2 hours, 1 minute and 5 seconds
        /// gives "1 Day 2 Hours 1 Minute 5 Seconds". A count of 1 drops the plural s.
        /// </summary>
        private string FormatDateDaysHoursMinutesSeconds(TimeSpan time)
        {
            StringBuilder b = new StringBuilder();

            b.Append(string.Format("{0} Day{1}", time.Days, time.Days != 1 ? "s" : string.Empty));
            b.Append(string.Format(" {0} Hour{1}", time.Hours, time.Hours != 1 ? "s" : string.Empty));
            b.Append(string.Format(" {0} Minute{1}", time.Minutes, time.Minutes != 1 ? "s" : string.Empty));
            b.Append(string.Format(" {0} Second{1}", time.Seconds, time.Seconds != 1 ? "s" : string.Empty));

            return b.ToString();
        }

        /// <summary>
        /// Deletes and rewrites the ini at _ahJob, the path StartAH passes to AH700, then creates
        /// the matching .job file.
        /// </summary>
        public void CreateJobIni()
        {
            if (File.Exists(_ahJob))
            {
                File.Delete(_ahJob);
            }

            StringBuilder jobIniBuilder = new StringBuilder();
            // Items for supervisor to read
            // -----------------------------------
            // - Source files            - Constants -
            // - Volume of data          - Constants -
            // - Source path             - Config File - Gets copies through manifest xml
            // - Destination paths       - Config file
            // - SystemID                - AHSettings backed by config file
            // - PGMType                 - AHSettings
            // - Device Type (partnumber) - AHSettings - Used to identify the OPSTASK.INI to use (actually just needs to be in machine,job folder)
            // - use FF?                   - AHSettings
            // - FF File                  - AHSettings
            // - Use marker               - AHSettings
            // - UVim Part file           - AHSettings
            // - Use serial number        - AHSettings

            jobIniBuilder.AppendLine("[Job]");

            // Items to place into the job.ini file generated by VJR
            // -----------------------------------
            // See AH700 doc

            jobIniBuilder.AppendLine(MakeProperty("JobInterfaceVer", "1.0"));                                       // Determined by DOC
            jobIniBuilder.AppendLine(MakeProperty("ProgSystemUsed", "Viper"));                                     // Hardcoded always Viper
            jobIniBuilder.AppendLine(MakeProperty("TaskName", _job.Name));                                          // ViperJob.Name
            jobIniBuilder.AppendLine(MakeProperty("TaskDesc", _job.Description));                                   // ViperJob.Description
            // ToShortDateString follows the current culture's short date pattern.
            jobIniBuilder.AppendLine(MakeProperty("created", _job.Modified.ToShortDateString()));                   // ViperJob.Modified
            jobIniBuilder.AppendLine(MakeProperty("Amount", _settings.Amount.ToString()));                          // AH Settings
            jobIniBuilder.AppendLine(MakeProperty("Device", string.Format("{0} {1} {2}",
                                                        this._job.Driver.Manufacturer.Name,
                                                        this._job.Driver.DeviceMenuName,
                                                        this._job.Driver.DevicePackage)));

            // The enum is mapped to the literal Action text written to the ini. Any other value
            // throws before the file is written, and by then the old ini has already been deleted.
            switch (_settings.Action)
            {
                case AHSettings.ActionEnum.PROG: jobIniBuilder.AppendLine(MakeProperty("Action", "Programmierung")); break;
                case AHSettings.ActionEnum.VERIFY: jobIniBuilder.AppendLine(MakeProperty("Action", "NUR VERIFY")); break;
                default: throw new Exception("Invalid action in AHSettings");
            }
            jobIniBuilder.AppendLine(MakeProperty("UseProgrammer", _settings.UseProgrammer ? "1" : "0"));           // AH Settings
            jobIniBuilder.AppendLine(MakeProperty("DataFile", "demo.dat"));                                         // Doesn't appear to be dependant on anything.
            jobIniBuilder.AppendLine(MakeProperty("Checksum", "FB010000"));                                         // Only used for display with demo.dat. Not used for anything important
            // Only the file name of the configured package is written; its directory part is
            // discarded.
            jobIniBuilder.AppendLine(MakeProperty("Package", Path.GetFileName(_settings.Package)));                         // AH Settings: Primary file pointer for all job files and operations. Only given filename and generates path to file
            jobIniBuilder.AppendLine(MakeProperty("UVimPartFile", _settings.UVimPartFile));                         // AH Settings
            jobIniBuilder.AppendLine(MakeProperty("UseMarker", _settings.UseMarker ? "1" : "0"));                   // AH Settings
            jobIniBuilder.AppendLine(MakeProperty("MarkingJob", _settings.MarkingJob));                             // AH Settings
            jobIniBuilder.AppendLine(MakeProperty("UseSerialNumberOnMarker", _settings.UseSerialNumberOnMarker ? "1" : "0")); // AH Settings
            jobIniBuilder.AppendLine(MakeProperty("NetSerialUsed", "1"));
            jobIniBuilder.AppendLine(MakeProperty("FullJobPath", _job.FilePath));                                   // ViperJob.FilePath

            File.WriteAllText(_ahJob, jobIniBuilder.ToString());

            // AH needs a matching .job file in its Job folder in order to list the job.
            string jobsPath = Path.Combine(@"C:\Optsrvr\Machine1\Job", _job.Name + ".job");

            // File.Create creates the file or truncates an existing one. The empty using block
            // closes the handle at once, leaving a zero-length file.
            using (var temp = File.Create(jobsPath))
            {
            }
        }

        private void CreateNetworkIni()
        {
            // Generated every time so the IPs used during run time are current
            string networkFile = Path.Combine(_executableFolder, "LumenXNetwork.ini");
            int programmerPort = 8080;

            if (File.Exists(networkFile))
            {
                File.Delete(networkFile);
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("[Network]");

            for (int i = 0; i < _programmerIps.Length; i++)
            {
                // The key comes from the fourth address byte. IPAddress.Parse throws
                // FormatException on malformed text, and two addresses with the same last byte
                // produce duplicate keys.
                var bytes = IPAddress.Parse(_programmerIps[i]).GetAddressBytes();
                builder.AppendLine(MakeProperty(string.Format(@"Prog{0}", bytes[3]), _programmerIps[i]));
            }

            builder.AppendLine(MakeProperty("PGPort", programmerPort.ToString()));

            // File.WriteAllText replaces the whole file. The earlier delete only ensures no old
            // file is left.
            File.WriteAllText(networkFile, builder.ToString());

            // The same content is also written under the Viper file name
            networkFile = Path.Combine(_executableFolder, "ViperNetwork.ini");
            if (File.Exists(networkFile))
            {
                File.Delete(networkFile);
            }

            File.WriteAllText(networkFile, builder.ToString());
        }
        /// <summary>
        /// Reads WinAH400.ini and rewrites a single line with the programmers' last address bytes.
        /// All other lines are written back unchanged.
        /// </summary>
        private void SetInitializedSites()
        {
            string winAh400Path = Path.Combine(ExecutableFolder, "WinAH400.ini");

            if (!File.Exists(winAh400Path))
            {
                throw new FileNotFoundException(string.Format("{0} not found", winAh400Path));
            }

            string[] ah400IniData = File.ReadAllLines(winAh400Path);

            int initializedSitesLine = -1;
            for (int i = 0; i < ah400IniData.Length; ++i)
            {
                // Matches the first line beginning with InitializedSites, whatever section it sits
                // in. A longer key sharing that prefix would match too.
                if (ah400IniData[i].StartsWith("InitializedSites"))
                {
                    initializedSitesLine = i;
                    break;
                }
            }

            if (initializedSitesLine == -1)
            {
                throw new Exception(string.Format("InitializedSites property not found in file {0}", winAh400Path));
            }

            List<int> ips = new List<int>();
            for (int i = 0; i < _programmerIps.Length; i++)
            {
                var bytes = IPAddress.Parse(_programmerIps[i]).GetAddressBytes();
                ips.Add(bytes[3]);
            }

            ips.Sort();

            ah400IniData[initializedSitesLine] = string.Format("InitializedSites={0}", string.Join(",", ips.ToArray()));
            File.WriteAllLines(winAh400Path, ah400IniData);
        }

        private string MakeProperty(string property, string value)
        {
            return string.Format("{0}={1}", property, value);
        }
        private Tuple<string, string> MakeReportItem(string description, string value)
        {
            return new Tuple<string, string>(description, value);
        }
        /// <summary>
        /// Aligns values by padding each description to the longest one. With "Devices Failed on
        /// Programmers" (29 characters) as the longest, "Region" is followed by a colon, 23 pad
        /// spaces and one separating space. A null or empty value is shown as "&lt; none &gt;". An
        /// empty list would make Max throw InvalidOperationException.
        /// </summary>
        private string MakeReport(List<Tuple<string, string>> list)
        {
            StringBuilder b = new StringBuilder();

            // First find the longest one so we can align the strings
            int length = list.Max(x => x.Item1.Length);

            foreach (Tuple<string, string> t in list)
            {
                if (t.Item1 == string.Empty)
                {
                    b.AppendLine(); // Completly empty line.
                }
                else
                {
                    var item1Padded = t.Item1 + ":" + new string(' ', length - t.Item1.Length);
                    b.AppendLine(string.Format(@"{0} {1}", item1Padded, string.IsNullOrEmpty(t.Item2) ? "< none >" : t.Item2));
                }
            }

            return b.ToString();
        }
        private string GetVersion()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            string fullName = a.FullName;
            string[] assemblyInfo = fullName.Split(',');

            return assemblyInfo[1].Trim(); // Works as long as the FullName format doesn't change
        }
        /// <summary>
        /// Adds one block per memory range of the job and resolves region and operation names
        /// through the driver's MemoryRegions by index. An index out of range throws.
        /// </summary>
        private void CreateMemoryRegionSummary(List<Tuple<string, string>> reportList)
        {
            if (_job == null)
            {
                return;
            }

            foreach (MemoryRange m in _job.Ranges)
            {
                reportList.Add(MakeReportItem("Data Source", m.UserDataPath));
                reportList.Add(MakeReportItem("User Checksum", m.UserChecksum));
                reportList.Add(MakeReportItem("Region", _job.Driver.MemoryRegions[m.MemoryRegionIndex].Name));
                reportList.Add(MakeReportItem("Region start offset", m.StartByteOffset.ToString()));
                // End offset is start plus length, so it points one byte past the range. For
                // example, a start of 256 with 256 bytes gives 512.
                reportList.Add(MakeReportItem("Region end offset", (m.StartByteOffset + m.ByteLength).ToString()));
               
                    
                var operations = new List<string>();
                // Only the enabled operation indexes are listed, joined with commas in the order
                // the range holds them.
                foreach (var operationIndex in m.EnabledOperationIndexes)
                {
                    operations.Add(_job.Driver.MemoryRegions[m.MemoryRegionIndex].Operations[operationIndex].Name);
                }


                reportList.Add(MakeReportItem("Process", string.Join(", ", operations.ToArray())));
                reportList.Add(MakeReportItem(string.Empty, string.Empty));
            }
        }
    }
}

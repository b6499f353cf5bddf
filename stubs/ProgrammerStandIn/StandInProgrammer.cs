// Stand-in for a networked programmer (a device): its file system, its WCF service and its command port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Xml.Linq;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.Versioning;

namespace ProgrammerStandIn
{
    /// <summary>
    /// One programmer on a loopback address: the project's simulated programmer configured as a real one (no
    /// licence, versions read from its files), served over WCF at http://&lt;ip&gt;:8080/Programmer, with its
    /// command port (<see cref="CommandServer"/>). Remote paths such as /media/boot/boot.xml are files under
    /// <see cref="RootFolder"/>.
    /// </summary>
    public class StandInProgrammer
    {
        /// <summary>
        /// The part of each log file sent when the host asks for the recent logs only.
        /// </summary>
        private const int RecentLogBytes = 1024 * 1024;

        /// <summary>
        /// The WCF host, while serving.
        /// </summary>
        private ServiceHost host;

        /// <summary>
        /// The command port server, while serving.
        /// </summary>
        private CommandServer commands;

        /// <summary>
        /// Creates the programmer: writes its initial files under the root folder and configures its service.
        /// </summary>
        public StandInProgrammer(StandInOptions options)
        {
            this.IpAddress = options.IpAddress;
            this.RootFolder = options.RootFolder;
            this.WriteInitialFiles(options);

            this.Service = new SimulatedProgrammer(options.IpAddress)
                {
                    License = new ControllerInfo { SerialNumber = options.SerialNumber }.Serialize(),
                    InterposerLicense = new ControllerInfo { SerialNumber = options.SerialNumber }.Serialize(),
                    LogSink = this.AppendSyslog,
                    VersionSource = this.ReadVersions,
                    LogFileSource = this.LogFiles
                };

            for (var socket = 1; socket <= SimulatedProgrammer.SocketCount; socket++)
            {
                this.Service.AdapterIds[socket] = options.AdapterId;
                this.Service.SetDevicePresent(socket, !options.EmptySockets.Contains(socket));
                if (options.DeviceImage != null && !options.EmptySockets.Contains(socket))
                {
                    this.Service.WriteDevice(socket, 0, 0, File.ReadAllBytes(options.DeviceImage));
                }
            }

            this.Serial = options.SerialNumber;
            SimulatedProgrammer.Register(this.Service);
            this.Service.Log("Programmer {0} powered up, serial {1}", this.IpAddress, this.Serial);
        }

        /// <summary>
        /// The programmer's address.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// The folder holding the programmer's files.
        /// </summary>
        public string RootFolder { get; private set; }

        /// <summary>
        /// The serial number.
        /// </summary>
        public string Serial { get; private set; }

        /// <summary>
        /// The programmer's service and state.
        /// </summary>
        public SimulatedProgrammer Service { get; private set; }

        /// <summary>
        /// Starts the WCF service and the command port on the programmer's address.
        /// </summary>
        public void Start()
        {
            this.host = new ServiceHost(this.Service, new Uri(string.Format("http://{0}:8080/Programmer", this.IpAddress)));
            var binding = WcfProgrammerClient.CreateBinding();
            binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
            this.host.AddServiceEndpoint(typeof(IProgrammerService), binding, string.Empty);
            this.host.Open();
            this.commands = new CommandServer(this);
            this.commands.Start();
        }

        /// <summary>
        /// Stops the WCF service and the command port.
        /// </summary>
        public void Stop()
        {
            if (this.commands != null)
            {
                this.commands.Stop();
                this.commands = null;
            }

            if (this.host != null)
            {
                try
                {
                    this.host.Close();
                }
                catch (CommunicationException)
                {
                    this.host.Abort();
                }

                this.host = null;
            }
        }

        /// <summary>
        /// Moves the programmer to a new loopback address and restarts it there.
        /// </summary>
        public void ChangeAddress(string newIp)
        {
            this.Service.Log("IP address changes from {0} to {1}; rebooting", this.IpAddress, newIp);
            this.Stop();
            SimulatedProgrammer.Readdress(this.Service, newIp);
            this.IpAddress = newIp;
            this.Service.Restart();
            this.Start();
            new UpdatePortServer(newIp, this.RootFolder).Start();
        }

        /// <summary>
        /// The local file of a remote path (an absolute path on the programmer); null when it lies outside the root.
        /// </summary>
        public string LocalPath(string remotePath)
        {
            if (string.IsNullOrEmpty(remotePath) || !remotePath.StartsWith("/", StringComparison.Ordinal))
            {
                return null;
            }

            var root = Path.GetFullPath(this.RootFolder);
            var local = Path.GetFullPath(Path.Combine(root, remotePath.TrimStart('/')));
            return local.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? local : null;
        }

        /// <summary>
        /// Adds a line to /media/card/dev/logs/syslog.
        /// </summary>
        private void AppendSyslog(string line)
        {
            var syslog = this.LocalPath("/media/card/dev/logs/syslog");
            Directory.CreateDirectory(Path.GetDirectoryName(syslog));
            File.AppendAllText(syslog, line + "\n");
        }

        /// <summary>
        /// The log files to send: every file under /media/card/dev/logs, or their last megabyte each for the recent logs.
        /// </summary>
        private IEnumerable<string> LogFiles(bool fullSize)
        {
            var folder = this.LocalPath("/media/card/dev/logs");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            if (fullSize)
            {
                return files;
            }

            var recent = Path.Combine(Path.GetTempPath(), "ProgrammerStandIn-recent-" + this.IpAddress);
            Directory.CreateDirectory(recent);
            var result = new List<string>();
            foreach (var file in files)
            {
                var bytes = File.ReadAllBytes(file);
                var start = Math.Max(0, bytes.Length - RecentLogBytes);
                var copy = Path.Combine(recent, Path.GetFileName(file));
                File.WriteAllBytes(copy, bytes.Skip(start).ToArray());
                result.Add(copy);
            }

            return result;
        }

        /// <summary>
        /// The versions as the programmer's files give them now.
        /// </summary>
        private ViperVersionProviderWrapper ReadVersions()
        {
            var firmware = this.ReadXml("/media/card/viper/FirmwareVersion.xml");
            var system = this.ReadXml("/media/card/viper/SystemVersion.xml");
            var boot = this.ReadXml("/media/boot/boot.xml");
            var fpgaId = Value(boot, "FPGAId");
            var fpgaFolder = this.LocalPath("/media/boot/fpga");
            var fpgaIds = Directory.Exists(fpgaFolder) ? Directory.GetDirectories(fpgaFolder).Select(Path.GetFileName).ToList() : new List<string>();
            if (fpgaId != null && !fpgaIds.Contains(fpgaId))
            {
                fpgaIds.Add(fpgaId);
            }

            return new ViperVersionProviderWrapper
                {
                    FirmwareVersion = Value(firmware, "Version"),
                    FirmwareSystemConstraint = Value(firmware, "SystemConstraint"),
                    SystemVersion = Value(system, "Version"),
                    AlgorithmConstraint = Value(firmware, "AlgorithmConstraint") ?? Value(firmware, "Version"),
                    FpgaId = fpgaId,
                    FpgaIds = fpgaIds,
                    MainBoardVersion = Value(firmware, "MainBoardVersion"),
                    InterposerVersion = Value(firmware, "InterposerVersion"),
                    CacheModuleVersion = Value(firmware, "CacheModuleVersion"),
                    CacheCapacity = 65536,
                    SerialNumber = this.Serial,
                    ApsDate = DateTime.MinValue
                };
        }

        /// <summary>
        /// Reads a remote XML file; null when it is missing or not XML.
        /// </summary>
        private XDocument ReadXml(string remotePath)
        {
            var local = this.LocalPath(remotePath);
            try
            {
                return File.Exists(local) ? XDocument.Load(local) : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// The first element of the name in the document; null when there is none.
        /// </summary>
        private static string Value(XDocument document, string name)
        {
            var element = document == null ? null : document.Descendants(name).FirstOrDefault();
            return element == null ? null : element.Value;
        }

        /// <summary>
        /// Writes the files a programmer starts with: version and boot files from the options, an empty log folder.
        /// </summary>
        private void WriteInitialFiles(StandInOptions options)
        {
            if (Directory.Exists(this.RootFolder))
            {
                Directory.Delete(this.RootFolder, true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(this.LocalPath("/media/card/dev/logs/syslog")));
            Directory.CreateDirectory(Path.GetDirectoryName(this.LocalPath("/media/card/viper/Viper.exe")));
            Directory.CreateDirectory(this.LocalPath("/media/boot/fpga/" + options.FpgaId));
            Directory.CreateDirectory(this.LocalPath("/media/card/cache"));

            new XDocument(new XElement("UpdatePackage",
                new XElement("Type", "Firmware"),
                new XElement("Version", options.FirmwareVersion),
                new XElement("SystemConstraint", options.SystemVersion),
                new XElement("MainBoardVersion", "1.0"),
                new XElement("InterposerVersion", "1.0"),
                new XElement("CacheModuleVersion", "1.0"))).Save(this.LocalPath("/media/card/viper/FirmwareVersion.xml"));
            new XDocument(new XElement("UpdatePackage",
                new XElement("Type", "System"),
                new XElement("Version", options.SystemVersion))).Save(this.LocalPath("/media/card/viper/SystemVersion.xml"));
            new XDocument(new XElement("Boot", new XElement("FPGAId", options.FpgaId))).Save(this.LocalPath("/media/boot/boot.xml"));
            new XDocument(new XElement("BootImage", new XElement("Version", options.BootVersion))).Save(this.LocalPath("/media/boot/version.xml"));
        }
    }

    /// <summary>
    /// The stand-in's command line: ProgrammerStandIn &lt;ip&gt; [--root DIR] [--firmware V] [--system V] [--fpga ID]
    /// [--boot V] [--serial S] [--adapter ID] [--empty 2,3] [--device-image FILE].
    /// </summary>
    public class StandInOptions
    {
        /// <summary>The loopback address to serve on.</summary>
        public string IpAddress { get; set; }

        /// <summary>The folder holding the programmer's files (recreated at start).</summary>
        public string RootFolder { get; set; }

        /// <summary>Initial firmware version.</summary>
        public string FirmwareVersion { get; set; }

        /// <summary>Initial system version.</summary>
        public string SystemVersion { get; set; }

        /// <summary>Initial FPGA id (boot.xml).</summary>
        public string FpgaId { get; set; }

        /// <summary>Boot image version (version.xml).</summary>
        public string BootVersion { get; set; }

        /// <summary>Serial number.</summary>
        public string SerialNumber { get; set; }

        /// <summary>Id of the adapter in every socket.</summary>
        public uint AdapterId { get; set; }

        /// <summary>Sockets holding no device.</summary>
        public List<int> EmptySockets { get; set; }

        /// <summary>A file whose bytes are region 0 of each device; null for erased devices.</summary>
        public string DeviceImage { get; set; }

        /// <summary>
        /// Reads the command line; the address must be a loopback address.
        /// </summary>
        public static StandInOptions Parse(string[] args)
        {
            IPAddress address;
            if (args.Length < 1 || !IPAddress.TryParse(args[0], out address) || !IPAddress.IsLoopback(address))
            {
                throw new ArgumentException("The first argument must be a loopback address such as 127.0.0.2.");
            }

            var options = new StandInOptions
                {
                    IpAddress = args[0],
                    RootFolder = Path.Combine(Path.GetTempPath(), "ProgrammerStandIn", args[0]),
                    FirmwareVersion = "1.0.0.22",
                    SystemVersion = "1.0.2.0",
                    FpgaId = "1",
                    BootVersion = "1.0.0.5",
                    SerialNumber = "VP" + string.Concat(args[0].Split('.').Select(p => p.PadLeft(3, '0'))),
                    AdapterId = 1,
                    EmptySockets = new List<int>()
                };

            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--root": options.RootFolder = value; break;
                    case "--firmware": options.FirmwareVersion = value; break;
                    case "--system": options.SystemVersion = value; break;
                    case "--fpga": options.FpgaId = value; break;
                    case "--boot": options.BootVersion = value; break;
                    case "--serial": options.SerialNumber = value; break;
                    case "--adapter": options.AdapterId = uint.Parse(value); break;
                    case "--empty": options.EmptySockets = value.Split(',').Select(int.Parse).ToList(); break;
                    case "--device-image": options.DeviceImage = value; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            return options;
        }
    }
}

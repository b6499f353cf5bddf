using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerCommunications.Tcp;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Versioning;
using Ionic.Zip;
using ViperExceptions;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace AlbeRo.Viper.Programmer.Simulator
{
    /// <summary>
    /// A simulated programmer: the programmer service run in-process (simulators "sim1", "sim2"...), or hosted
    /// behind a WCF endpoint by the programmer stand-in. One instance per address keeps that programmer's state
    /// (sockets, LEDs, cache, job, metrics, licences, versions, device memory, log), so that what one call sets
    /// the next one reads. The job operations are in SimulatedProgrammer.Jobs.cs.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
#pragma warning disable 67
    public partial class SimulatedProgrammer : IProgrammerService
    {
        #region Constants

        /// <summary>
        /// The number of sockets (DUTs) of a programmer.
        /// </summary>
        public const int SocketCount = ProgrammerStatusV1.MAX_ADAPTERS - 1;

        /// <summary>
        /// The value of a device byte nothing has written (erased flash).
        /// </summary>
        public const byte ErasedByte = 0xFF;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Every simulated programmer of this process, by address host (case-insensitive).
        /// </summary>
        private static readonly Dictionary<string, SimulatedProgrammer> Registry = new Dictionary<string, SimulatedProgrammer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Device memory: socket number, then region index, then the bytes written so far.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, byte[]>> deviceMemory = new Dictionary<int, Dictionary<int, byte[]>>();

        /// <summary>
        /// The log text.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();

        #endregion Fields

        /// <summary>
        /// The FPGA image a simulator holds: the one the sample algorithm package (data/Algorithms) asks for.
        /// </summary>
        public const string DefaultFpgaId = "SAMPLE_FPGA";

        /// <summary>
        /// The adapter each socket of a simulator holds: the first adapter of the sample algorithm package.
        /// </summary>
        public const uint DefaultAdapterId = 1001;

        #region Constructors

        /// <summary>
        /// Creates a programmer at the given address with every socket holding an adapter and a device.
        /// Use <see cref="Get"/> to reach the one registered for an address.
        /// </summary>
        /// <param name="address">The address host: a simulator name ("sim1") or an IP address.</param>
        public SimulatedProgrammer(string address)
        {
            this.Address = address;
            // One instance serves every call, and calls may run at once (InstanceContextMode
            // Single, ConcurrencyMode Multiple), so the state is changed under this lock. The log
            // and the device memory have locks of their own.
            this.SyncRoot = new object();
            this.CreatedAt = DateTime.Now;
            this.CacheJobId = string.Empty;
            this.SocketsOpen = false;
            // The socket arrays have SocketCount + 1 entries so that a socket number indexes them
            // directly. Index 0 is no socket and holds no device.
            this.DevicePresent = Enumerable.Repeat(true, SocketCount + 1).ToArray();
            this.DevicePresent[0] = false;
            this.AdapterIds = Enumerable.Repeat(DefaultAdapterId, SocketCount + 1).ToArray();
            this.AdapterReady = Enumerable.Repeat(true, SocketCount + 1).ToArray();

            var serial = address.ToUpperInvariant().Replace(".", string.Empty) + "004501";
            this.Versions = new ViperVersionProviderWrapper
                {
                    FirmwareVersion = "1.0.0.22",
                    FirmwareSystemConstraint = "1.0.0.0",
                    SystemVersion = "1.0.0.0",
                    AlgorithmConstraint = "1.0.0.0",
                    FpgaId = DefaultFpgaId,
                    FpgaIds = new[] { DefaultFpgaId },
                    MainBoardVersion = "1",
                    InterposerVersion = "1",
                    CacheModuleVersion = "1",
                    CacheCapacity = 65536,
                    SerialNumber = serial
                };

            // A simulated programmer holds no licence: no features and no APS date.
            this.License = new ControllerInfo { SerialNumber = serial }.Serialize();
            this.InterposerLicense = new ControllerInfo { SerialNumber = serial + "-I" }.Serialize();

            // Both statuses must exist before RefreshSockets, which writes into each.
            this.RunStatus = NewStatus(false);
            this.CacheStatus = NewStatus(true);
            this.RefreshSockets(null, false);
            this.Log("Programmer service started @ {0}", address);
        }

        #endregion Constructors

        #region Events

        /// <summary>Not raised: the service object is always open.</summary>
        public event EventHandler Closed;

        /// <summary>Not raised: the service object is always open.</summary>
        public event EventHandler Closing;

        /// <summary>Not raised: the service object is always open.</summary>
        public event EventHandler Faulted;

        /// <summary>Not raised: the service object is always open.</summary>
        public event EventHandler Opened;

        /// <summary>Not raised: the service object is always open.</summary>
        public event EventHandler Opening;

        /// <summary>
        /// Raised by <see cref="SystemHalt"/>, so that a running job stops.
        /// </summary>
        public event EventHandler Halted;

        #endregion Events

        #region State

        /// <summary>
        /// The address host of this programmer ("sim1", "127.0.0.2").
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Lock held while reading or changing the state.
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// When the programmer was created (its power-up).
        /// </summary>
        public DateTime CreatedAt { get; private set; }

        /// <summary>
        /// True while a job executes.
        /// </summary>
        public bool Busy { get; set; }

        /// <summary>
        /// Id of the job held in the cache; empty when none.
        /// </summary>
        public string CacheJobId { get; set; }

        /// <summary>
        /// The job loaded on the programmer (set by the job operations); null when none.
        /// </summary>
        public object Job { get; set; }

        /// <summary>
        /// The run metrics.
        /// </summary>
        public ProgrammerStatusV1 RunStatus { get; private set; }

        /// <summary>
        /// The cache download metrics.
        /// </summary>
        public ProgrammerStatusV1 CacheStatus { get; private set; }

        /// <summary>
        /// True when the socket actuators are open (down).
        /// </summary>
        public bool SocketsOpen { get; private set; }

        /// <summary>
        /// How many times the LEDs were blinked.
        /// </summary>
        public int LedBlinkCount { get; private set; }

        /// <summary>
        /// How many times the programmer was halted.
        /// </summary>
        public int HaltCount { get; private set; }

        /// <summary>
        /// Whether each socket (index 1..8) holds a device.
        /// </summary>
        public bool[] DevicePresent { get; private set; }

        /// <summary>
        /// Id of the adapter in each socket (index 1..8).
        /// </summary>
        public uint[] AdapterIds { get; private set; }

        /// <summary>
        /// Whether the adapter in each socket (index 1..8) is ready.
        /// </summary>
        public bool[] AdapterReady { get; private set; }

        /// <summary>
        /// The versions; read through <see cref="VersionSource"/> when it is set.
        /// </summary>
        public ViperVersionProviderWrapper Versions { get; set; }

        /// <summary>
        /// Reads the versions afresh on each request (the stand-in reads its version files); null to use <see cref="Versions"/>.
        /// </summary>
        public Func<ViperVersionProviderWrapper> VersionSource { get; set; }

        /// <summary>
        /// The programmer's licence as XML; empty for none.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// The interposer's licence as XML.
        /// </summary>
        public string InterposerLicense { get; set; }

        /// <summary>
        /// The files sent by <see cref="RetrieveLogFiles"/>; null to send the log text as one file.
        /// </summary>
        public Func<bool, IEnumerable<string>> LogFileSource { get; set; }

        /// <summary>
        /// Also receives each log line (the stand-in writes them to its syslog); null for none.
        /// </summary>
        public Action<string> LogSink { get; set; }

        /// <summary>
        /// Difference between the programmer's clock and this host's clock.
        /// </summary>
        public TimeSpan ClockOffset { get; set; }

        /// <summary>
        /// The programmer's clock.
        /// </summary>
        public DateTime Now
        {
            // Every time in the metrics and the log comes from this clock, so ClockOffset shifts
            // them all together.
            get { return DateTime.Now + this.ClockOffset; }
        }

        /// <summary>
        /// The log text.
        /// </summary>
        public string LogText
        {
            get
            {
                // This takes the same lock as Log, so the text is not read while a line is being
                // appended.
                lock (this.log)
                {
                    return this.log.ToString();
                }
            }
        }

        /// <summary>
        /// Always opened: a service object is not a channel.
        /// </summary>
        public CommunicationState State
        {
            get { return CommunicationState.Opened; }
        }

        #endregion State

        #region Registry

        /// <summary>
        /// The simulated programmer at the address host, created on first use.
        /// </summary>
        /// <param name="address">A simulator name ("sim1") or an IP address.</param>
        public static SimulatedProgrammer Get(string address)
        {
            lock (Registry)
            {
                SimulatedProgrammer programmer;
                // Keys compare case-insensitively, so "SIM1" and "sim1" reach the same programmer.
                if (!Registry.TryGetValue(address, out programmer))
                {
                    programmer = new SimulatedProgrammer(address);
                    Registry.Add(address, programmer);
                }

                return programmer;
            }
        }

        /// <summary>
        /// Registers a programmer under its address, replacing the one there (the stand-in's own instance).
        /// </summary>
        public static void Register(SimulatedProgrammer programmer)
        {
            lock (Registry)
            {
                // This replaces any programmer registered at that address. Callers already holding
                // the previous one keep using it.
                Registry[programmer.Address] = programmer;
            }
        }

        /// <summary>
        /// Moves a programmer to a new address (a changed IP address).
        /// </summary>
        public static void Readdress(SimulatedProgrammer programmer, string newAddress)
        {
            lock (Registry)
            {
                // Any other programmer already at the new address is replaced. The address changes
                // under the registry lock only, not under SyncRoot.
                Registry.Remove(programmer.Address);
                programmer.Address = newAddress;
                Registry[newAddress] = programmer;
            }
        }

        #endregion Registry

        #region Status operations

        /// <summary>
        /// A copy of the run or cache metrics, with or without the sockets' status.
        /// </summary>
        public ProgrammerStatusV1 GetProgrammerStatus(bool cacheStatus, bool includeDutStatus)
        {
            lock (this.SyncRoot)
            {
                // The caller gets a copy, so it can neither change the metrics nor see them change
                // later. CurrentTime is set on the copy only.
                var status = Copy(cacheStatus ? this.CacheStatus : this.RunStatus);
                status.CurrentTime = this.Now;
                if (!includeDutStatus)
                {
                    status.DutStatus = null;
                }

                return status;
            }
        }

        /// <summary>
        /// Clears the metrics of the previous job.
        /// </summary>
        public void ResetProgrammerMetrics()
        {
            lock (this.SyncRoot)
            {
                // The run state is kept, so a running job still shows Running after a reset. Its
                // times, bytes, errors and socket results are cleared.
                var state = this.RunStatus.State;
                this.RunStatus = NewStatus(false);
                this.RunStatus.State = state;
                this.CacheStatus = NewStatus(true);
                this.RefreshSockets(null, false);
            }

            this.Log("Metrics reset");
        }

        /// <summary>
        /// Refreshes the device state of the given sockets (all when empty): Idle with a device, Empty without.
        /// </summary>
        public void RunEmptySocketCheck(int[] sockets)
        {
            lock (this.SyncRoot)
            {
                // With check set, every socket holding a device turns Installed, overriding Pass,
                // Fail or Busy. Socket numbers outside the range are ignored.
                this.RefreshSockets(sockets, true);
            }

            this.Log("Empty socket check on sockets {0}", sockets == null || sockets.Length == 0 ? "all" : string.Join(",", sockets));
        }

        /// <summary>
        /// True while a job executes.
        /// </summary>
        public bool IsBusy
        {
            get { return this.Busy; }
        }

        /// <summary>
        /// The versions of the programmer's software and hardware.
        /// </summary>
        public ViperVersionProviderWrapper VersionWrapper
        {
            get
            {
                var source = this.VersionSource;
                // A VersionSource is called on every read, so a change in what it reads shows at
                // once.
                return source != null ? source() : this.Versions;
            }
        }

        /// <summary>
        /// The programmer's address, serial number, firmware and state.
        /// </summary>
        public ProgrammerInfoV1 GetProgrammerInfo()
        {
            var versions = this.VersionWrapper;
            // The state comes from the run metrics only; a cache download does not show here.
            return new ProgrammerInfoV1
                {
                    IpAddress = this.Address,
                    Name = this.Address,
                    State = this.RunStatus.GetProgrammerStateForDisplay(),
                    FirmwareVersion = versions.FirmwareVersion,
                    SerialNumber = versions.SerialNumber
                };
        }

        /// <summary>
        /// Id of the job in the cache; empty when none.
        /// </summary>
        public string LoadJobDescription()
        {
            return this.CacheJobId ?? string.Empty;
        }

        #endregion Status operations

        #region Hardware operations

        /// <summary>
        /// Opens the socket actuators.
        /// </summary>
        public void OpenSockets()
        {
            this.SocketsOpen = true;
            this.Log("Sockets opened");
        }

        /// <summary>
        /// Closes the socket actuators.
        /// </summary>
        public void CloseSockets()
        {
            this.SocketsOpen = false;
            this.Log("Sockets closed");
        }

        /// <summary>
        /// Blinks the LEDs.
        /// </summary>
        public void BlinkLeds()
        {
            this.LedBlinkCount++;
            this.Log("LEDs blinked");
        }

        /// <summary>
        /// Stops the running job at once.
        /// </summary>
        public void SystemHalt()
        {
            lock (this.SyncRoot)
            {
                this.HaltCount++;
                // Busy and the states change before Halted is raised. The event is raised outside
                // the lock, so handlers may take it. The call returns without waiting for the job
                // thread, which sees the flag before its next operation and then writes its final
                // metrics.
                this.Busy = false;
                this.RunStatus.State = ProgrammerState.NotRunning;
                this.CacheStatus.State = ProgrammerState.NotRunning;
            }

            this.Log("System halt");
            // The delegate is copied to a local first, so a handler removed in the meantime cannot
            // leave a null to call.
            var halted = this.Halted;
            if (halted != null)
            {
                halted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Whether the adapter in the socket is ready.
        /// </summary>
        public bool GetAdapterReady(int dut)
        {
            CheckSocket(dut);
            // Ready needs both the AdapterReady flag and an adapter shown installed in the run
            // metrics.
            return this.AdapterReady[dut] && this.RunStatus.DutStatus[dut].AdapterState == AdapterState.Installed;
        }

        #endregion Hardware operations

        #region Licence operations

        /// <summary>
        /// The programmer's licence as XML.
        /// </summary>
        public string GetLicense()
        {
            return this.License ?? string.Empty;
        }

        /// <summary>
        /// The interposer's licence as XML.
        /// </summary>
        public string GetInterposerLicense()
        {
            return this.InterposerLicense ?? string.Empty;
        }

        /// <summary>
        /// The licence of the adapter in the socket, as XML; empty when the socket holds no adapter.
        /// </summary>
        public string GetAdapterLicense(int dut)
        {
            CheckSocket(dut);
            var status = this.RunStatus.DutStatus[dut];
            if (status.AdapterState != AdapterState.Installed)
            {
                return string.Empty;
            }

            // For example, socket 3 holding adapter 1001 on "sim1" gives the serial
            // "SIM1004501-A3-1001".
            var programmer = ControllerInfo.Deserialize(this.License, true);
            return new ControllerInfo { SerialNumber = string.Format("{0}-A{1}-{2}", programmer.SerialNumber, dut, status.AdapterId) }.Serialize();
        }

        /// <summary>
        /// Refuses the licence with a fault: a simulated programmer takes none.
        /// </summary>
        public void UpdateLicense(string license)
        {
            // Logged before the fault, so the refusal appears in the log the host retrieves.
            this.Log("Licence update refused");
            throw new FaultException(string.Format("Programmer {0} does not accept a licence.", this.Address));
        }

        #endregion Licence operations

        #region Log operations

        /// <summary>
        /// Packs the log files into a zip archive and pushes it over TCP to the host's <see cref="TcpReceiver"/>.
        /// Only addresses of this machine are contacted.
        /// </summary>
        public void RetrieveLogFiles(string hostIp, bool fullSize)
        {
            IPAddress host;
            // Only an address of this machine is accepted. A parse failure or any other host gives
            // a fault before anything is packed.
            if (!IPAddress.TryParse(hostIp, out host) || !IsThisMachine(host))
            {
                throw new FaultException(string.Format("Host {0} is not reachable from {1}.", hostIp, this.Address));
            }

            this.Log("Sending {0} logs to {1}", fullSize ? "full" : "recent", hostIp);
            var archive = new MemoryStream();
            using (var zip = new ZipFile())
            {
                var source = this.LogFileSource;
                if (source == null)
                {
                    zip.AddEntry("simulator.log", this.LogText);
                }
                else
                {
                    foreach (var file in source(fullSize).Where(File.Exists))
                    {
                        zip.AddEntry(Path.GetFileName(file), File.ReadAllBytes(file));
                    }
                }

                zip.Save(archive);
            }

            // Pushed after the call returns: the host reads the push only then.
            System.Threading.Tasks.Task.Run(() =>
                {
                    // The archive stays in memory until this task has pushed it, after the call
                    // has returned.
                    using (var client = new TcpClient(host.AddressFamily))
                    {
                        client.Connect(host, TcpReceiver.Port);
                        using (var network = client.GetStream())
                        {
                            // Save left the stream at its end, so it is rewound before sending.
                            archive.Position = 0;
                            archive.CopyTo(network);
                        }
                    }
                });
        }

        #endregion Log operations

        #region Device memory

        /// <summary>
        /// Writes bytes into a region of the device in a socket (a programming operation).
        /// </summary>
        public void WriteDevice(int socket, int regionIndex, long startAddress, byte[] data)
        {
            CheckSocket(socket);
            // Device memory has its own lock, so the job thread writes and reads it without
            // holding SyncRoot.
            lock (this.deviceMemory)
            {
                Dictionary<int, byte[]> regions;
                if (!this.deviceMemory.TryGetValue(socket, out regions))
                {
                    regions = new Dictionary<int, byte[]>();
                    this.deviceMemory.Add(socket, regions);
                }

                byte[] memory;
                regions.TryGetValue(regionIndex, out memory);
                var end = startAddress + data.Length;
                // The region grows to the end of the write, with new bytes erased and old ones
                // copied. For example, 16 bytes written, then 8 more at address 12, give 20 bytes,
                // with the first 12 kept from before.
                if (memory == null || memory.LongLength < end)
                {
                    var grown = Enumerable.Repeat(ErasedByte, (int)end).ToArray();
                    if (memory != null)
                    {
                        Array.Copy(memory, grown, memory.Length);
                    }

                    memory = grown;
                    regions[regionIndex] = memory;
                }

                Array.Copy(data, 0, memory, startAddress, data.Length);
            }
        }

        /// <summary>
        /// Reads bytes from a region of the device in a socket; bytes never written read as <see cref="ErasedByte"/>.
        /// Fails when the socket holds no device.
        /// </summary>
        public byte[] ReadDeviceMemory(int socket, int regionIndex, long startAddress, long length)
        {
            CheckSocket(socket);
            // Unlike a write, a read needs a device in the socket, so a reading job fails a socket
            // whose device was taken out.
            if (!this.DevicePresent[socket])
            {
                throw new InvalidOperationException(string.Format("Socket {0} of {1} holds no device.", socket, this.Address));
            }

            // The result is filled with ErasedByte first, so only the part that overlaps written
            // memory is copied. With 100 bytes written, reading 50 at address 80 gives 20 written
            // bytes and 30 erased ones. A start at or past the end gives all erased bytes.
            var result = Enumerable.Repeat(ErasedByte, (int)length).ToArray();
            lock (this.deviceMemory)
            {
                Dictionary<int, byte[]> regions;
                byte[] memory;
                if (this.deviceMemory.TryGetValue(socket, out regions) && regions.TryGetValue(regionIndex, out memory) && startAddress < memory.LongLength)
                {
                    Array.Copy(memory, startAddress, result, 0, Math.Min(length, memory.LongLength - startAddress));
                }
            }

            this.Log("Read {0} bytes of region {1} at {2} from socket {3}", length, regionIndex, startAddress, socket);
            return result;
        }

        /// <summary>
        /// Puts a device into a socket or takes it out, and refreshes that socket's state.
        /// </summary>
        public void SetDevicePresent(int socket, bool present)
        {
            CheckSocket(socket);
            lock (this.SyncRoot)
            {
                this.DevicePresent[socket] = present;
                // Only this socket is refreshed, in both statuses.
                this.RefreshSockets(new[] { socket }, false);
            }
        }

        #endregion Device memory

        #region Log

        /// <summary>
        /// Adds a line to the log.
        /// </summary>
        public void Log(string format, params object[] args)
        {
            // With no arguments the text is used as it stands, so braces in a plain message do not
            // break the formatting.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.ffff}|INFO|{1}|{2}", this.Now, this.Address, args.Length == 0 ? format : string.Format(format, args));
            lock (this.log)
            {
                this.log.AppendLine(line);
                // The sink is called under the log lock, so it receives the lines in log order.
                var sink = this.LogSink;
                if (sink != null)
                {
                    sink(line);
                }
            }
        }

        /// <summary>
        /// Adds an error to the run metrics, as the programmer reports it in its status.
        /// </summary>
        public void RaiseFault(ErrorCodes code, string message)
        {
            lock (this.SyncRoot)
            {
                var fault = new ViperFault { ErrorCode = ViperException.GetErrorCodeValue(code), ErrorName = code.ToString(), ErrorFrom = this.Address, ErrorMessage = message };
                // The new error is appended after any already there; a null list counts as empty.
                this.RunStatus.Errors = (this.RunStatus.Errors ?? new ViperFault[0]).Concat(new[] { fault }).ToArray();
            }

            this.Log("Error {0}: {1}", code, message);
        }

        /// <summary>
        /// Restarts the programmer: the job, the metrics and the socket actuators are reset; cache, licences and
        /// device memory stay.
        /// </summary>
        public void Restart()
        {
            lock (this.SyncRoot)
            {
                // The cached job id and data stay, so a cached job can still be run after a
                // restart.
                this.Busy = false;
                this.Job = null;
                this.SocketsOpen = false;
                this.RunStatus = NewStatus(false);
                this.CacheStatus = NewStatus(true);
                this.RefreshSockets(null, false);
            }

            this.Log("Programmer restarted");
        }

        #endregion Log

        #region ICommunicationObject

        /// <summary>Does nothing: a service object is not a channel.</summary>
        public void Abort()
        {
        }

        /// <summary>Does nothing: a service object is not a channel.</summary>
        public void Close()
        {
        }

        /// <summary>Does nothing: a service object is not a channel.</summary>
        public void Close(TimeSpan timeout)
        {
        }

        /// <summary>Not supported.</summary>
        public IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        /// <summary>Not supported.</summary>
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        /// <summary>Not supported.</summary>
        public void EndClose(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        /// <summary>Does nothing: a service object is not a channel.</summary>
        public void Open()
        {
        }

        /// <summary>Does nothing: a service object is not a channel.</summary>
        public void Open(TimeSpan timeout)
        {
        }

        /// <summary>Not supported.</summary>
        public IAsyncResult BeginOpen(AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        /// <summary>Not supported.</summary>
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        /// <summary>Not supported.</summary>
        public void EndOpen(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        #endregion ICommunicationObject

        #region Helpers

        /// <summary>
        /// True when the address belongs to this machine (loopback or one of its interfaces).
        /// </summary>
        public static bool IsThisMachine(IPAddress address)
        {
            // Any loopback address counts. Other addresses must match a unicast address of a local
            // interface.
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.Equals(address));
        }

        /// <summary>
        /// A fresh status: not running, the programmer and every socket idle.
        /// </summary>
        private static ProgrammerStatusV1 NewStatus(bool cache)
        {
            // DutStatus has MAX_ADAPTERS entries, with DutId equal to the index, so a socket
            // number indexes it directly; entry 0 is no socket. The times start at
            // DateTime.MinValue.
            return new ProgrammerStatusV1
                {
                    IsCache = cache,
                    State = ProgrammerState.NotRunning,
                    Errors = new ViperFault[0],
                    DutStatus = Enumerable.Range(0, ProgrammerStatusV1.MAX_ADAPTERS).Select(i => new DutStatusV1 { DutId = i }).ToArray(),
                    StartTime = DateTime.MinValue,
                    EndTime = DateTime.MinValue
                };
        }

        /// <summary>
        /// A deep copy, as the status would be after crossing the wire.
        /// </summary>
        private static ProgrammerStatusV1 Copy(ProgrammerStatusV1 status)
        {
            // A DataContractSerializer round trip gives a copy that shares no object with the
            // original, as a WCF client's copy would.
            var serializer = new DataContractSerializer(typeof(ProgrammerStatusV1));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, status);
                stream.Position = 0;
                return (ProgrammerStatusV1)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Fails for a socket number outside 1..8.
        /// </summary>
        private static void CheckSocket(int socket)
        {
            if (socket < 1 || socket > SocketCount)
            {
                // A FaultException, so a WCF client receives the message as a fault.
                throw new FaultException(string.Format("There is no socket {0}.", socket));
            }
        }

        /// <summary>
        /// Sets the adapter and device state of the given sockets (all when null or empty) in both statuses:
        /// Empty without a device; with one, Installed after an empty-socket check, else Idle unless a job left its state.
        /// Call under <see cref="SyncRoot"/>.
        /// </summary>
        private void RefreshSockets(int[] sockets, bool check)
        {
            // Null or empty means all sockets. Numbers outside 1..SocketCount are skipped, not
            // rejected.
            var which = sockets == null || sockets.Length == 0 ? Enumerable.Range(1, SocketCount).ToArray() : sockets;
            foreach (var socket in which.Where(s => s >= 1 && s <= SocketCount))
            {
                foreach (var status in new[] { this.RunStatus, this.CacheStatus })
                {
                    var dut = status.DutStatus[socket];
                    dut.AdapterId = this.AdapterIds[socket];
                    // The adapter is always shown as installed; AdapterReady plays no part here.
                    dut.AdapterState = AdapterState.Installed;
                    if (!this.DevicePresent[socket])
                    {
                        dut.DutState = DutState.Empty;
                    }
                    else if (check)
                    {
                        dut.DutState = DutState.Installed;
                    }
                    else if (dut.DutState == DutState.Empty || dut.DutState == DutState.Unknown)
                    {
                        // Without a check, a socket holding a device keeps the state a job left
                        // (Busy, Pass, Fail, Installed). Only Empty or Unknown becomes Idle.
                        dut.DutState = DutState.Idle;
                    }
                }
            }
        }

        #endregion Helpers
    }
}

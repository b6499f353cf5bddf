// Stand-in for a programmer's command port: the commands of Utils.ViperExecutor and ReadDevice.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using AlbeRo.Viper.Programmer.Simulator;
using Utils;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace ProgrammerStandIn
{
    /// <summary>
    /// Serves the command port (<see cref="ViperExecutor.CommandPort"/>) of one programmer: one command line per
    /// connection (tab-separated), answered with "OK &lt;length&gt;" and the result bytes, or "ERROR &lt;message&gt;".
    /// </summary>
    public class CommandServer
    {
        /// <summary>
        /// The programmer the commands act on.
        /// </summary>
        private readonly StandInProgrammer programmer;

        /// <summary>
        /// The listening socket.
        /// </summary>
        private readonly TcpListener listener;

        /// <summary>
        /// Creates the server on the programmer's address.
        /// </summary>
        public CommandServer(StandInProgrammer programmer)
        {
            this.programmer = programmer;
            this.listener = new TcpListener(IPAddress.Parse(programmer.IpAddress), ViperExecutor.CommandPort);
        }

        /// <summary>
        /// Starts accepting commands.
        /// </summary>
        public void Start()
        {
            Program.AcceptConnections(this.listener, "Commands " + this.programmer.IpAddress, this.Serve);
        }

        /// <summary>
        /// Stops accepting commands.
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
        }

        /// <summary>
        /// Reads one command, runs it and answers; a command that must act after its answer (reset, new address) does so then.
        /// </summary>
        private void Serve(TcpClient client)
        {
            Action after = null;
            using (client)
            using (var stream = client.GetStream())
            {
                byte[] result;
                string error = null;
                try
                {
                    var command = ReadLine(stream).Split('\t');
                    result = this.Run(command, out after);
                }
                catch (Exception ex)
                {
                    result = null;
                    error = ex.Message.Replace('\n', ' ');
                    this.programmer.Service.Log("Command failed: {0}", error);
                }

                var header = Encoding.UTF8.GetBytes(error == null ? string.Format(CultureInfo.InvariantCulture, "OK {0}\n", result.Length) : "ERROR " + error + "\n");
                stream.Write(header, 0, header.Length);
                if (result != null)
                {
                    stream.Write(result, 0, result.Length);
                }
            }

            if (after != null)
            {
                after();
            }
        }

        /// <summary>
        /// Runs one command and returns its result bytes.
        /// </summary>
        private byte[] Run(string[] command, out Action after)
        {
            after = null;
            var service = this.programmer.Service;
            service.Log("Command {0}", string.Join(" ", command));
            switch (command[0])
            {
                case "RESET":
                    after = service.Restart;
                    return new byte[0];

                case "SETIP":
                    IPAddress address;
                    if (!IPAddress.TryParse(command[1], out address) || !IPAddress.IsLoopback(address))
                    {
                        throw new ArgumentException(string.Format("{0} is not a loopback address.", command[1]));
                    }

                    after = () => this.programmer.ChangeAddress(command[1]);
                    return new byte[0];

                case "READFILE":
                    return File.ReadAllBytes(this.ExistingFile(command[1]));

                case "CLEARCACHE":
                    service.CacheJobId = string.Empty;
                    foreach (var file in Directory.GetFiles(this.programmer.LocalPath("/media/card/cache")))
                    {
                        File.Delete(file);
                    }

                    return new byte[0];

                case "SETCLOCK":
                    service.ClockOffset = DateTime.Parse(command[1], CultureInfo.InvariantCulture, DateTimeStyles.None) - DateTime.Now;
                    return new byte[0];

                case "CRC":
                    using (var file = File.OpenRead(this.ExistingFile(command[1])))
                    {
                        var crc = new Ionic.Crc.CRC32().GetCrc32(file);
                        return Encoding.ASCII.GetBytes(crc.ToString("x8", CultureInfo.InvariantCulture));
                    }

                case "BACKUPBOOT":
                    var boot = this.programmer.LocalPath("/media/boot");
                    var backup = this.programmer.LocalPath("/media/boot/backup");
                    Directory.CreateDirectory(backup);
                    foreach (var file in Directory.GetFiles(boot))
                    {
                        File.Copy(file, Path.Combine(backup, Path.GetFileName(file)), true);
                    }

                    return new byte[0];

                case "CHANGEBOOT":
                    var bootXml = this.programmer.LocalPath("/media/boot/boot.xml");
                    var document = File.Exists(bootXml) ? XDocument.Load(bootXml) : new XDocument(new XElement("Boot"));
                    var fpga = document.Root.Element("FPGAId");
                    if (fpga == null)
                    {
                        document.Root.Add(new XElement("FPGAId", command[1]));
                    }
                    else
                    {
                        fpga.Value = command[1];
                    }

                    document.Save(bootXml);
                    return new byte[0];

                case "READDEVICE":
                    return this.ReadDevice(
                        uint.Parse(command[1], CultureInfo.InvariantCulture),
                        int.Parse(command[2], CultureInfo.InvariantCulture),
                        long.Parse(command[3], CultureInfo.InvariantCulture),
                        long.Parse(command[4], CultureInfo.InvariantCulture));

                default:
                    throw new ArgumentException("Unknown command " + command[0]);
            }
        }

        /// <summary>
        /// Reads from the device in the first socket holding the adapter: a socket without a device is reported as
        /// an error in the programmer's status.
        /// </summary>
        private byte[] ReadDevice(uint adapterId, int region, long start, long length)
        {
            var service = this.programmer.Service;
            var socket = Enumerable.Range(1, SimulatedProgrammer.SocketCount).FirstOrDefault(s => service.AdapterIds[s] == adapterId);
            if (socket == 0)
            {
                throw new ArgumentException(string.Format("No socket holds adapter {0}.", adapterId));
            }

            if (!service.DevicePresent[socket])
            {
                var message = string.Format("Socket {0} holds no device.", socket);
                service.RaiseFault(ErrorCodes.SocketNotPopulated, message);
                throw new InvalidOperationException(message);
            }

            return service.ReadDeviceMemory(socket, region, start, length);
        }

        /// <summary>
        /// Reads the command line, up to '\n', as UTF-8.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                bytes.WriteByte((byte)b);
            }

            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        /// <summary>
        /// The local file of a remote path; fails when there is none.
        /// </summary>
        private string ExistingFile(string remotePath)
        {
            var local = this.programmer.LocalPath(remotePath);
            if (local == null || !File.Exists(local))
            {
                throw new FileNotFoundException(string.Format("{0}: no such file", remotePath));
            }

            return local;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using AlbeRo.Logger;

namespace Utils.FirmwareUpdate
{
    /// <summary>
    /// Sends an update package's files to a programmer over its update port. Each file must be
    /// acknowledged before the next one is sent.
    /// </summary>
    public class SendUpdateFiles
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private enum Command
        {
            UPDATE,
            CONTINUE,
            NEXT,
            ENDS,
            VERSION,
        }

        /// <summary>
        /// Every command goes on the wire as exactly these ASCII bytes, and the writes below send 4
        /// bytes. Each code must therefore stay four characters long.
        /// </summary>
        private static Dictionary<Command, string> commandMap = new Dictionary<Command, string>
        {
            {Command.UPDATE, "UPDT"},
            {Command.CONTINUE, "CONT"},
            {Command.NEXT, "NEXT"},
            {Command.ENDS, "ENDS"},
            {Command.VERSION, "VERS"}
        };

        private enum UpdaterVersion
        {
            Unknown,
            V1_01,
            V1_02
        }

        /// <summary>
        /// This map is also the reverse lookup for the reported text. An unlisted reply gives the
        /// default key, Unknown, because Unknown is the first enum value.
        /// </summary>
        private static Dictionary<UpdaterVersion, string> versionMap = new Dictionary<UpdaterVersion, string>
        {
            { UpdaterVersion.Unknown, "Unknown" },
            { UpdaterVersion.V1_01, "1.01" },
            { UpdaterVersion.V1_02, "1.02" },
        };

        private const int Port = 50021;

        public static void SendUpdateFilesToProgrammer(List<FirmwareFile> files, string programmerIp)
        {
            // GetVersion opens its own connection before the update connection. Every known
            // version, and Unknown, uses the V1 exchange.
            switch (GetVersion(programmerIp))
            {
                case UpdaterVersion.Unknown:
                case UpdaterVersion.V1_01:
                case UpdaterVersion.V1_02:
                    SendUpdateFilesToProgrammerV1(files, programmerIp);
                    break;
                default:
                    return;

            }
        }


        private static void SendUpdateFilesToProgrammerV1(List<FirmwareFile> files, string programmerIp)
        {
            using (var client = new TcpClient(programmerIp, Port))
            using (var stream = client.GetStream())
            {
                // Tell the programmer we want to update
                stream.Write(Encoding.ASCII.GetBytes(commandMap[Command.UPDATE]), 0, 4);
                // The file count is 4 bytes in machine byte order.
                stream.Write(BitConverter.GetBytes(files.Count), 0, 4);

                foreach( var file in files)
                {
                    try
                    {
                        // Send a header for each file saying what we are going to send
                        // along with what the programmer should do with it when it
                        // receives it.
                        var sendHeader = Encoding.ASCII.GetBytes(file.GetFormattedString());
                        stream.Write(sendHeader, 0, sendHeader.Length);

                        // The programmer reads back what the action is, we in put
                        // a sanity check to make sure the programmer understood us.

                        ExpectReply(stream, Command.CONTINUE, string.Format("Programmer {0} did not accept the header of {1}.", programmerIp, file.Name));

                        // The file header was received ok, so now we send the file.
                        using (var updaterStream = new FileStream(file.Location, FileMode.Open, FileAccess.Read))
                        {
                            // The bytes follow the header with no terminator. The programmer
                            // counts FileSize bytes, so the file on disk must still have that
                            // size.
                            updaterStream.CopyTo(stream);
                        }

                        // The programmer reads back what the action is, we in put
                        // a sanity check to make sure the programmer understood us.
                        ExpectReply(stream, Command.NEXT, string.Format("Programmer {0} did not accept {1}.", programmerIp, file.Name));
                    }
                    catch (Exception)
                    {
                        // The failing file is logged and the error is rethrown. The remaining
                        // files are not sent, and the connection closes with the using blocks.
                        Logger.Debug("Failed to send {0} to programmer.", file.Name);
                        throw;
                    }
                }

                // Tell the programmer to stop updating.
                stream.Write(Encoding.ASCII.GetBytes(commandMap[Command.ENDS]), 0, 4);
                // The programmer confirms the end by echoing ENDS.
                ExpectReply(stream, Command.ENDS, string.Format("Programmer {0} did not confirm the end of the update.", programmerIp));
            }
        }

        /// <summary>
        /// Reads the programmer's four-byte reply, waiting for all four, and throws when it is not the one expected.
        /// </summary>
        private static void ExpectReply(Stream stream, Command reply, string failure)
        {
            // If the connection closes, ReadBytes returns fewer than 4 bytes and the comparison
            // fails. The reader is not disposed, since that would close the network stream.
            if (!new BinaryReader(stream).ReadBytes(4).SequenceEqual(Encoding.ASCII.GetBytes(commandMap[reply])))
                throw new IOException(failure);
        }

        public static string GetUpdaterVersion(string ipAddress)
        {
            // Each call opens a new connection to the programmer.
            return versionMap[GetVersion(ipAddress)];
        }

        private static UpdaterVersion GetVersion(string ipAddress)
        {
            // Connection errors from the constructor are not caught here and reach the caller.
            TcpClient client = new TcpClient(ipAddress, Port);
            // A reply slower than one second ends in an IOException, which is caught below and
            // gives Unknown.
            client.ReceiveTimeout = 1000;
            using (var stream = client.GetStream())
            {

                var cmd = Encoding.ASCII.GetBytes("VERS");
                
                stream.Write(cmd, 0, cmd.Length);
                
                byte[] buffer = new byte[8];
                try
                {
                    // A single Read may return fewer than 8 bytes. The rest of the buffer stays
                    // zero and is stripped below, e.g. "1.02" plus four zero bytes gives "1.02".
                    stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    Logger.Error("Error reading back update version from programmer: {0}", ipAddress);
                    return UpdaterVersion.Unknown;
                }

                string version = Encoding.ASCII.GetString(buffer).Replace("\0", String.Empty);
                Logger.Info("Got updater version {0} from {1}", version, ipAddress);

                return versionMap.FirstOrDefault(x => x.Value == version).Key;
            }
        }
    }
}

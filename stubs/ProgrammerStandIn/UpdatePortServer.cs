// Stands in for the update service of a networked programmer: the listener on port 50021 that takes
// firmware and system update files from the PC client (Utils.FirmwareUpdate.SendUpdateFiles) and installs
// them on the programmer's file system, here a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProgrammerStandIn
{
    /// <summary>
    /// The programmer side of the update protocol on &lt;ip&gt;:50021. A connection starts with a 4-byte
    /// command: "VERS" is answered with the updater version; "UPDT" is followed by the file count (4-byte
    /// int, little-endian), then per file a header line "name|remote folder|size|crc\n" (answered "CONT"),
    /// the file's bytes (answered "NEXT"), and finally "ENDS" (answered "ENDS"). Each file is written to
    /// the root folder + remote folder + name, so the installed FirmwareVersion.xml or SystemVersion.xml
    /// is what the programmer reports afterwards.
    /// </summary>
    public class UpdatePortServer
    {
        #region Constants

        /// <summary>
        /// The update port.
        /// </summary>
        public const int Port = 50021;

        /// <summary>
        /// The updater version answered to "VERS".
        /// </summary>
        public const string UpdaterVersion = "1.02";

        #endregion Constants

        #region Fields

        private readonly string ip;

        private readonly string rootFolder;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdatePortServer"/> class.
        /// </summary>
        /// <param name="ip">The programmer's address to listen on.</param>
        /// <param name="rootFolder">The folder that stands for the programmer's file system root.</param>
        public UpdatePortServer(string ip, string rootFolder)
        {
            this.ip = ip;
            this.rootFolder = rootFolder;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Starts listening; each connection is served on its own background thread.
        /// </summary>
        public void Start()
        {
            Program.AcceptConnections(new TcpListener(IPAddress.Parse(this.ip), Port), "Updates " + this.ip, this.Serve);
        }

        /// <summary>
        /// Serves one connection: a version query or an update.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var command = Encoding.ASCII.GetString(ReadExactly(stream, 4));
                    if (command == "VERS")
                    {
                        Write(stream, UpdaterVersion);
                    }
                    else if (command == "UPDT")
                    {
                        this.ReceiveFiles(stream);
                    }
                    else
                    {
                        Console.WriteLine("Update port {0}: unknown command '{1}'", this.ip, command);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Update port {0}: {1}", this.ip, ex.Message);
            }
        }

        /// <summary>
        /// Receives the files of an update and installs them under the root folder.
        /// </summary>
        private void ReceiveFiles(NetworkStream stream)
        {
            var count = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            for (var i = 0; i < count; i++)
            {
                // name|remote folder|size|crc
                var header = ReadLine(stream).Split('|');
                var name = header[0];
                var remoteFolder = header[1].Trim('/');
                var size = long.Parse(header[2]);
                Write(stream, "CONT");

                var folder = Path.Combine(this.rootFolder, remoteFolder);
                Directory.CreateDirectory(folder);
                using (var file = new FileStream(Path.Combine(folder, name), FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    var left = size;
                    while (left > 0)
                    {
                        var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (read == 0)
                        {
                            throw new EndOfStreamException("Connection closed during " + name);
                        }

                        file.Write(buffer, 0, read);
                        left -= read;
                    }
                }

                Console.WriteLine("Update port {0}: installed /{1}/{2} ({3} bytes)", this.ip, remoteFolder, name, size);
                Write(stream, "NEXT");
            }

            if (Encoding.ASCII.GetString(ReadExactly(stream, 4)) == "ENDS")
            {
                Write(stream, "ENDS");
            }
        }

        /// <summary>
        /// Reads exactly <paramref name="count"/> bytes.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += read;
            }

            return buffer;
        }

        /// <summary>
        /// Reads an ASCII line ended by '\n', without the '\n'.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }

                line.Append((char)b);
            }

            return line.ToString();
        }

        /// <summary>
        /// Writes ASCII text.
        /// </summary>
        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        #endregion Methods
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Utils
{
    /// <summary>
    /// Remote commands executed on a networked programmer, over its command port: the host sends one line,
    /// the command and its arguments separated by tabs; the programmer answers "OK &lt;length&gt;" and that many
    /// bytes of result, or "ERROR &lt;message&gt;".
    /// </summary>
    public static class ViperExecutor
    {
        #region Constants

        /// <summary>
        /// The programmer's command port.
        /// </summary>
        public const int CommandPort = 50023;

        /// <summary>
        /// How long to wait for the programmer to accept the connection, in milliseconds.
        /// </summary>
        private const int ConnectTimeoutMs = 5000;

        /// <summary>
        /// How long to wait for each read or write, in milliseconds.
        /// </summary>
        private const int IoTimeoutMs = 120000;

        #endregion Constants

        #region Commands

        /// <summary>
        /// Restarts the programmer.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        public static void ResetProgrammer(string ip)
        {
            // Execute returns only after the programmer's "OK"; the result bytes are ignored.
            Execute(ip, "RESET");
        }

        /// <summary>
        /// Changes the programmer's IP address; the programmer restarts on the new address.
        /// </summary>
        /// <param name="oldIp">The current address.</param>
        /// <param name="newIp">The new address.</param>
        public static void ChangeProgrammerIp(string oldIp, string newIp)
        {
            // The command goes to the old address. Afterwards the programmer answers at newIp.
            Execute(oldIp, "SETIP", newIp);
        }

        /// <summary>
        /// Copies a file from the programmer into the stream, then puts a seekable stream back where the file starts.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="remotePath">The file's path on the programmer.</param>
        /// <param name="destination">Receives the file's bytes.</param>
        public static void ReadFile(string ip, string remotePath, Stream destination)
        {
            var data = Execute(ip, "READFILE", remotePath);
            // The start position is used only for a seekable stream.
            var start = destination.CanSeek ? destination.Position : 0;
            // Execute has already read the whole file into memory.
            destination.Write(data, 0, data.Length);
            if (destination.CanSeek)
            {
                destination.Position = start;
            }
        }

        /// <summary>
        /// Clears the programmer's job cache.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        public static void ClearCache(string ip)
        {
            Execute(ip, "CLEARCACHE");
        }

        /// <summary>
        /// Sets the programmer's clock.
        /// </summary>
        /// <param name="time">The time to set.</param>
        /// <param name="ip">The programmer's address.</param>
        public static void SynchronizeClock(DateTime time, string ip)
        {
            // No time zone or DateTimeKind is sent, so the caller decides whether local or UTC
            // time is passed.
            Execute(ip, "SETCLOCK", time.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Computes the CRC-32 of a file on the programmer and writes it into the stream as 8 hex digits.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="remotePath">The file's path on the programmer.</param>
        /// <param name="output">Receives the CRC text.</param>
        public static void CheckCrc(string ip, string remotePath, Stream output)
        {
            var data = Execute(ip, "CRC", remotePath);
            // The text is written at the current position, and unlike ReadFile the stream is not
            // moved back.
            output.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Backs up the programmer's boot files.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        public static void BackupBootFiles(string ip)
        {
            Execute(ip, "BACKUPBOOT");
        }

        /// <summary>
        /// Switches the programmer to the boot files of the given FPGA (boot.xml's FPGAId), used from its next start.
        /// </summary>
        /// <param name="fpgaId">The FPGA id.</param>
        /// <param name="ip">The programmer's address.</param>
        public static void ChangeBoot(string fpgaId, string ip)
        {
            Execute(ip, "CHANGEBOOT", fpgaId);
        }

        #endregion Commands

        #region Protocol

        /// <summary>
        /// Sends one command to the programmer and returns the bytes of its result.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="command">The command and its arguments.</param>
        /// <returns>The result bytes.</returns>
        internal static byte[] Execute(string ip, params string[] command)
        {
            using (var client = new TcpClient())
            {
                // IPAddress.Parse throws FormatException for a host name, so only literal
                // addresses work.
                var connect = client.ConnectAsync(IPAddress.Parse(ip), CommandPort);
                // A refused connection makes Wait throw an AggregateException. On a timeout the
                // pending connect is left, and the client is disposed by the using block.
                if (!connect.Wait(ConnectTimeoutMs))
                {
                    throw new TimeoutException(string.Format("Programmer {0} did not answer on port {1}.", ip, CommandPort));
                }

                // The timeouts apply to each blocking read or write, not to the whole command.
                client.ReceiveTimeout = IoTimeoutMs;
                client.SendTimeout = IoTimeoutMs;
                using (var stream = client.GetStream())
                {
                    // Tab and newline are the delimiters, so arguments must not contain them.
                    // Example: ("CRC", "/media/x") is sent as "CRC\t/media/x\n".
                    var line = Encoding.UTF8.GetBytes(string.Join("\t", command) + "\n");
                    stream.Write(line, 0, line.Length);

                    var reply = ReadLine(stream);
                    if (reply.StartsWith("OK ", StringComparison.Ordinal))
                    {
                        // "OK 12" means 12 result bytes follow. A non-numeric length throws
                        // FormatException.
                        var length = int.Parse(reply.Substring(3), CultureInfo.InvariantCulture);
                        return ReadExactly(stream, length);
                    }

                    // Any reply not starting with "OK " fails. The "ERROR " prefix is removed for
                    // the message; otherwise the whole reply is shown.
                    throw new IOException(string.Format("Programmer {0}: {1} failed: {2}", ip, command[0], reply.StartsWith("ERROR ", StringComparison.Ordinal) ? reply.Substring(6) : reply));
                }
            }
        }

        /// <summary>
        /// Reads one line ending with '\n' (not included) as UTF-8.
        /// </summary>
        internal static string ReadLine(Stream stream)
        {
            var bytes = new MemoryStream();
            int b;
            // Reading byte by byte keeps the result bytes after '\n' in the stream for
            // ReadExactly.
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                bytes.WriteByte((byte)b);
            }

            // If the connection closes after some bytes without '\n', the partial line is
            // returned. Only a close before any byte throws.
            if (b == -1 && bytes.Length == 0)
            {
                throw new EndOfStreamException("The connection closed without an answer.");
            }

            // A trailing '\r' is dropped, so CRLF replies parse the same way.
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        /// <summary>
        /// Reads exactly the given number of bytes.
        /// </summary>
        internal static byte[] ReadExactly(Stream stream, int length)
        {
            var data = new byte[length];
            var done = 0;
            // Read may return fewer bytes than asked, so the loop runs until all have arrived.
            // Length 0 returns an empty array.
            while (done < length)
            {
                var read = stream.Read(data, done, length - done);
                // 0 means the programmer closed the connection before sending the promised length.
                if (read == 0)
                {
                    throw new EndOfStreamException(string.Format("The connection closed after {0} of {1} bytes.", done, length));
                }

                done += read;
            }

            return data;
        }

        #endregion Protocol
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlbeRo.Viper.ProgrammerCommunications.TcpData
{
    /// <summary>
    /// Sends job data to one programmer over TCP: it connects to <see cref="Port"/> on the programmer and writes
    /// the job id (BinaryWriter string), the length (Int64) and the bytes; the programmer answers 1 once it holds
    /// the data, or 0 followed by the reason (string).
    /// </summary>
    public class TcpDataSender : IViperDataSender
    {
        /// <summary>
        /// The programmer's port for job data.
        /// </summary>
        public const int Port = 9070;

        /// <summary>
        /// Each read from the source and each write to the network moves at most 64 KiB.
        /// </summary>
        private const int BufferSize = 64 * 1024;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpDataSender"/> class. Nothing is connected until data is sent.
        /// </summary>
        /// <param name="ipAddress">The programmer's address.</param>
        public TcpDataSender(string ipAddress)
        {
            this.IpAddress = ipAddress;
        }

        /// <summary>
        /// Gets the programmer's address.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// Gets the number of bytes sent by the last or current <see cref="SendJobData(string, string, long, Stream)"/>.
        /// </summary>
        public long BytesSent { get; private set; }

        /// <summary>
        /// Sends a job's data to this sender's programmer.
        /// </summary>
        /// <param name="jobId">The job's id.</param>
        /// <param name="length">Bytes to send.</param>
        /// <param name="data">The data.</param>
        public void SendJobData(string jobId, long length, Stream data)
        {
            this.SendJobData(this.IpAddress, jobId, length, data);
        }

        /// <summary>
        /// Sends a job's data to the programmer at the address and waits for its answer.
        /// </summary>
        /// <param name="ipAddress">The programmer's address.</param>
        /// <param name="jobId">The job's id, as given to the programmer's LoadJob.</param>
        /// <param name="length">Bytes to send.</param>
        /// <param name="data">The data.</param>
        public void SendJobData(string ipAddress, string jobId, long length, Stream data)
        {
            // Reset before connecting, so a new send reports from 0; after a failure it holds the
            // bytes written so far.
            this.BytesSent = 0;
            using (var client = new TcpClient(AddressFamily.InterNetwork))
            {
                client.Connect(IPAddress.Parse(ipAddress), Port);
                using (var network = client.GetStream())
                using (var writer = new BinaryWriter(network, Encoding.UTF8, true))
                using (var reader = new BinaryReader(network, Encoding.UTF8, true))
                {
                    // A null job id is sent as an empty string; BinaryWriter prefixes the UTF-8
                    // bytes with their length.
                    writer.Write(jobId ?? string.Empty);
                    // The 8-byte length goes before the data so the programmer knows where the
                    // data ends.
                    writer.Write(length);

                    var buffer = new byte[BufferSize];
                    while (this.BytesSent < length)
                    {
                        // The cast cannot overflow because Math.Min caps it at 65536; for a length
                        // of 100000 the reads ask for 65536 and then 34464 bytes.
                        var read = data.Read(buffer, 0, (int)Math.Min(buffer.Length, length - this.BytesSent));
                        // A source shorter than the announced length throws, and the programmer
                        // then holds fewer bytes than announced.
                        if (read <= 0)
                        {
                            throw new EndOfStreamException(string.Format("The job data ended after {0} of {1} bytes.", this.BytesSent, length));
                        }

                        writer.Write(buffer, 0, read);
                        this.BytesSent += read;
                    }

                    // All data must be written out before blocking on the programmer's answer.
                    writer.Flush();
                    // Any byte other than 1 counts as a refusal and is followed by the reason
                    // string; a connection closed without an answer throws EndOfStreamException.
                    if (reader.ReadByte() != 1)
                    {
                        throw new IOException(string.Format("Programmer {0} did not take the job data: {1}", ipAddress, reader.ReadString()));
                    }
                }
            }
        }
    }
}

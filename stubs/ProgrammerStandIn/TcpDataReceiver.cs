// Stand-in for a programmer's end of the job data channel of the real job runner (TcpDataSender).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlbeRo.Logger;
using AlbeRo.Viper.ProgrammerCommunications.TcpData;

namespace ProgrammerStandIn
{
    /// <summary>
    /// The programmer's end of the TCP job data channel (see <see cref="TcpDataSender"/>): it listens on
    /// <see cref="TcpDataSender.Port"/> of the programmer's address and hands each job's data to a receiver
    /// (SimulatedProgrammer.ReceiveJobData in the programmer stand-in).
    /// </summary>
    public class TcpDataReceiver : IDisposable
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly TcpListener listener;
        private readonly Action<string, long, Stream> receiver;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpDataReceiver"/> class. Nothing listens until <see cref="Start"/>.
        /// </summary>
        /// <param name="ipAddress">The programmer's address.</param>
        /// <param name="receiver">Takes the job id, the length and the data.</param>
        public TcpDataReceiver(string ipAddress, Action<string, long, Stream> receiver)
        {
            this.listener = new TcpListener(IPAddress.Parse(ipAddress), TcpDataSender.Port);
            this.receiver = receiver;
        }

        /// <summary>
        /// Starts listening and serving senders on a background thread.
        /// </summary>
        /// <returns>This receiver.</returns>
        public TcpDataReceiver Start()
        {
            Program.AcceptConnections(this.listener, "TcpDataReceiver", this.Receive);
            return this;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            this.listener.Stop();
        }

        private void Receive(TcpClient client)
        {
            using (client)
            using (var network = client.GetStream())
            using (var reader = new BinaryReader(network, Encoding.UTF8, true))
            using (var writer = new BinaryWriter(network, Encoding.UTF8, true))
            {
                try
                {
                    var jobId = reader.ReadString();
                    var length = reader.ReadInt64();
                    this.receiver(jobId, length, network);
                    writer.Write((byte)1);
                }
                catch (Exception e)
                {
                    Logger.WarnException("Job data not received.", e);
                    try
                    {
                        writer.Write((byte)0);
                        writer.Write(e.Message);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}

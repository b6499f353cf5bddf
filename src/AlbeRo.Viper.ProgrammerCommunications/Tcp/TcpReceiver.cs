using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AlbeRo.Viper.ProgrammerCommunications.Tcp
{
    /// <summary>
    /// Receives one file pushed by a programmer (e.g. its log archive after <c>RetrieveLogFiles</c>):
    /// the programmer connects to <see cref="Port"/> on the host, writes the file and closes the connection.
    /// </summary>
    public class TcpReceiver
    {
        /// <summary>
        /// The TCP port on which the host waits for a pushed file.
        /// </summary>
        public const int Port = 50022;

        /// <summary>
        /// How long to wait for the programmer to connect, and for each read.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The listening socket, while connected.
        /// </summary>
        private TcpListener listener;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpReceiver"/> class.
        /// </summary>
        public TcpReceiver()
        {
        }

        /// <summary>
        /// Starts listening on <see cref="Port"/> on all addresses of the host.
        /// </summary>
        public void Connect()
        {
            // Calling Connect again while already listening keeps the existing listener and does
            // not rebind the port.
            if (this.listener != null)
            {
                return;
            }

            var newListener = new TcpListener(IPAddress.Any, Port);
            // Lets the port be bound again right after a previous listener was stopped, while its
            // old connections may still be closing.
            newListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // A backlog of 1: only one programmer is expected to push a file at a time.
            newListener.Start(1);
            // Stored only after Start succeeds, so a failed bind leaves the receiver disconnected
            // and Connect can be retried.
            this.listener = newListener;
        }

        /// <summary>
        /// Waits for a programmer to connect and writes everything it sends into the file, until it closes the connection.
        /// </summary>
        /// <param name="path">The file to write; it is created or overwritten.</param>
        public void ReceiveToFile(string path)
        {
            if (this.listener == null)
            {
                throw new InvalidOperationException("TcpReceiver is not connected.");
            }

            var acceptTask = this.listener.AcceptTcpClientAsync();
            // A programmer that never connects ends this call with a TimeoutException after 60 s.
            if (!acceptTask.Wait(Timeout))
            {
                throw new TimeoutException(string.Format("No programmer connected to port {0} within {1}.", Port, Timeout));
            }

            using (var client = acceptTask.Result)
            {
                // The timeout applies to each read, not to the whole transfer: a steady transfer
                // may take longer than 60 s, but a 60 s stall makes CopyTo throw IOException.
                client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                using (var network = client.GetStream())
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    network.CopyTo(file);
                }
            }
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Disconnect()
        {
            if (this.listener == null)
            {
                return;
            }

            this.listener.Stop();
            // Cleared so that a later Connect starts a new listener.
            this.listener = null;
        }
    }
}

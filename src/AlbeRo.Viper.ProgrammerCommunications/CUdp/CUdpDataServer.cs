using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Viper.ProgrammerCommunications.TcpData;
using AlbeRo.Viper.ProgrammerCommunications.Udp;

namespace AlbeRo.Viper.ProgrammerCommunications.CUdp
{
    /// <summary>
    /// The data server that the real job runner uses to send job data to networked programmers: one
    /// <see cref="TcpDataSender"/> per programmer, all at once, with the progress the job progress shows.
    /// </summary>
    public class CUdpDataServer
    {
        private readonly object statusLock = new object();
        private string[] clients = new string[0];
        private TcpDataSender[] senders = new TcpDataSender[0];
        private CLIENT_DOWNLOAD_STATUS[] clientStatus = new CLIENT_DOWNLOAD_STATUS[0];
        private long totalBytes;
        private DateTime startTime;
        private bool sending;

        /// <summary>
        /// Initializes a new instance of the <see cref="CUdpDataServer"/> class. Nothing is opened until a job runs.
        /// </summary>
        public CUdpDataServer()
        {
        }

        /// <summary>
        /// Sends a job's data to every programmer at once and returns when all have it or failed.
        /// </summary>
        /// <param name="ipAddresses">The programmers' addresses.</param>
        /// <param name="jobId">The job's id.</param>
        /// <param name="length">Bytes to send.</param>
        /// <param name="openData">Opens the job's data; called once per programmer.</param>
        /// <returns>The failure of each programmer that did not get the data, by address.</returns>
        public IDictionary<string, Exception> Send(string[] ipAddresses, string jobId, long length, Func<Stream> openData)
        {
            // All six fields are replaced together under the lock that GetStatus takes, so a
            // status never pairs one job's clients with another job's senders or statuses.
            lock (this.statusLock)
            {
                this.clients = ipAddresses.ToArray();
                // Index i of clients, senders and clientStatus always refers to ipAddresses[i].
                this.senders = ipAddresses.Select(ip => new TcpDataSender(ip)).ToArray();
                this.clientStatus = ipAddresses.Select(ip => CLIENT_DOWNLOAD_STATUS.WAITING).ToArray();
                this.totalBytes = length;
                this.startTime = DateTime.Now;
                this.sending = true;
            }

            // The parallel bodies share this dictionary, so every write to it is made under lock
            // (failures).
            var failures = new Dictionary<string, Exception>();
            try
            {
                // Parallel.For returns only when every programmer has finished. Each body catches
                // its own exceptions, so one programmer's failure does not stop the others and is
                // not raised as an AggregateException.
                Parallel.For(0, ipAddresses.Length, i =>
                    {
                        this.SetStatus(i, CLIENT_DOWNLOAD_STATUS.DOWNLOADING);
                        try
                        {
                            // Each programmer gets its own stream from openData, so their reads
                            // never share a position. The stream is disposed even when sending
                            // fails.
                            using (var data = openData())
                            {
                                this.senders[i].SendJobData(jobId, length, data);
                            }

                            this.SetStatus(i, CLIENT_DOWNLOAD_STATUS.COMPLETE);
                        }
                        catch (Exception e)
                        {
                            this.SetStatus(i, CLIENT_DOWNLOAD_STATUS.FAILED);
                            lock (failures)
                            {
                                // Failures are keyed by address, so a duplicated address keeps
                                // only the last failure.
                                failures[ipAddresses[i]] = e;
                            }
                        }
                    });
            }
            finally
            {
                // From here on GetStatus returns null, even though the arrays still hold the
                // finished job.
                this.sending = false;
            }

            return failures;
        }

        /// <summary>
        /// Gets the progress of the running download: the bytes the slowest programmer has had so far.
        /// </summary>
        /// <returns>The progress, or null when no download runs.</returns>
        public UdpDownloadStatus GetStatus()
        {
            lock (this.statusLock)
            {
                if (!this.sending)
                {
                    return null;
                }

                return new UdpDownloadStatus
                    {
                        ClientIPAddesses = this.clients.ToArray(),
                        NumberOfClients = this.clients.Length,
                        ClientStatus = this.clientStatus.ToArray(),
                        TotalBytesToSend = this.totalBytes,
                        BytesSentSoFar = this.senders.Length == 0 ? 0 : this.senders.Min(s => s.BytesSent),
                        StartTime = this.startTime
                    };
            }
        }

        /// <summary>
        /// This takes the same lock as GetStatus, so a status copy never catches the array
        /// mid-update.
        /// </summary>
        private void SetStatus(int index, CLIENT_DOWNLOAD_STATUS status)
        {
            lock (this.statusLock)
            {
                this.clientStatus[index] = status;
            }
        }
    }
}

using System;

namespace AlbeRo.Viper.ProgrammerCommunications.Udp
{
    /// <summary>
    /// The state of one programmer in a multicast job download.
    /// </summary>
    public enum CLIENT_DOWNLOAD_STATUS
    {
        /// <summary>Not started yet.</summary>
        WAITING,

        /// <summary>Receiving data.</summary>
        DOWNLOADING,

        /// <summary>All data received.</summary>
        COMPLETE,

        /// <summary>The download failed.</summary>
        FAILED
    }

    /// <summary>
    /// Progress of a multicast job download to several programmers.
    /// </summary>
    public class UdpDownloadStatus
    {
        /// <summary>
        /// Gets or sets the IP addresses of the receiving programmers (spelling as used by the callers).
        /// </summary>
        public string[] ClientIPAddesses { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes to send in total.
        /// </summary>
        public long TotalBytesToSend { get; set; }

        /// <summary>
        /// Gets or sets the number of receiving programmers.
        /// </summary>
        public int NumberOfClients { get; set; }

        /// <summary>
        /// Gets or sets the state of each receiving programmer, in the order of <see cref="ClientIPAddesses"/>.
        /// </summary>
        public CLIENT_DOWNLOAD_STATUS[] ClientStatus { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes sent so far.
        /// </summary>
        public long BytesSentSoFar { get; set; }

        /// <summary>
        /// Gets or sets the time the download started.
        /// </summary>
        public DateTime StartTime { get; set; }
    }
}

namespace AlbeRo.Viper.ProgrammerCommunications.TcpData
{
    /// <summary>
    /// Sends job data to one programmer over TCP.
    /// </summary>
    public class TcpDataSender : IViperDataSender
    {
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
    }
}

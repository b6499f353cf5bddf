namespace AlbeRo.Viper.ProgrammerCommunications.Udp
{
    /// <summary>
    /// The sending end of the UDP job data channel.
    /// </summary>
    public class UdpDataServer
    {
        /// <summary>
        /// Stops sending and releases the socket. Job data goes over <see cref="CUdp.CUdpDataServer"/>, which opens
        /// a connection per download and keeps none, so there is nothing to release.
        /// </summary>
        public void Disconnect()
        {
        }
    }
}

using System;

namespace AlbeRo.Viper.ProgrammerCommunications.Udp
{
    /// <summary>
    /// The sending end of the UDP job data channel.
    /// </summary>
    public class UdpDataServer
    {
        /// <summary>
        /// Stops sending and releases the socket.
        /// </summary>
        public void Disconnect()
        {
            throw new NotImplementedException("Issue #7: UdpDataServer.Disconnect");
        }
    }
}

using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlbeRo.Viper.ProgrammerCommunications.Udp
{
    /// <summary>
    /// The receiving end of the job data channel; also used by the simulated programmer client.
    /// </summary>
    public class UdpDataClient
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UdpDataClient"/> class.
        /// </summary>
        public UdpDataClient()
        {
        }

        /// <summary>
        /// Gets the IPv4 address of this host that programmers can reach (first operational
        /// non-loopback interface), or 127.0.0.1 when the host has none.
        /// </summary>
        /// <returns>The address as text.</returns>
        public static string LocalIpAddress()
        {
            try
            {
                // Interfaces are taken in the order the system lists them, and the first IPv4
                // address found wins, so on a host with several adapters the result depends on
                // that order.
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));

                if (address != null)
                {
                    return address.ToString();
                }
            }
            catch (NetworkInformationException)
            {
            }

            // Also reached when the interface list cannot be read; programmers on other hosts
            // cannot reach this address.
            return IPAddress.Loopback.ToString();
        }
    }
}

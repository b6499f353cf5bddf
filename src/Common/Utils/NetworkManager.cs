using System;
using System.Net.NetworkInformation;
using AlbeRo.Logger;

namespace Utils
{
    /// <summary>
    /// Network helpers.
    /// </summary>
    public static class NetworkManager
    {
        /// <summary>
        /// How long a ping waits for the echo reply, in milliseconds.
        /// </summary>
        public const int PingTimeoutMs = 1000;

        private static readonly FENBENOLogger Logger = FENBENOLogManager.GetLogger("Utils.NetworkManager");

        /// <summary>
        /// Pings a host (ICMP echo).
        /// </summary>
        /// <param name="ip">The address or host name.</param>
        /// <returns>true when it answers, false when it does not, null when the ping cannot be sent (network unusable).</returns>
        public static bool? CanPing(string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }

            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(ip, PingTimeoutMs);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Logger.DebugException(string.Format("Cannot ping {0}", ip), ex);
                return null;
            }
        }
    }
}

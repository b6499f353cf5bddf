using System;
using System.Net;
using System.Net.NetworkInformation;
using AlbeRo.Viper.ProgrammerInterface.Data;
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

        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Pings a host (ICMP echo).
        /// </summary>
        /// <param name="ip">The programmer's address; a simulator's name is always present (it runs in-process).</param>
        /// <returns>true when it answers, false when it does not, null when the ping cannot be sent (network unusable).</returns>
        public static bool? CanPing(string ip)
        {
            // The simulator check comes first, because a simulator's name is not an IP address and
            // would fail the parse below.
            if (new ProgrammerInfoV1 { IpAddress = ip }.IsSimulator)
            {
                return true;
            }

            IPAddress address;
            // A null, empty or non-literal address, such as a host name, returns false without
            // pinging.
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out address))
            {
                return false;
            }

            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(address, PingTimeoutMs);
                    // Any status other than Success, including a timeout after PingTimeoutMs,
                    // counts as no answer.
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // An exception, e.g. no usable network, returns null, which callers can tell apart
                // from false.
                Logger.DebugException(string.Format("Cannot ping {0}", ip), ex);
                return null;
            }
        }
    }
}

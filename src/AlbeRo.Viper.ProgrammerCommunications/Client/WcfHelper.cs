using System;
using System.ServiceModel;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.ProgrammerCommunications.Client
{
    /// <summary>
    /// Helpers for WCF channels to programmers.
    /// </summary>
    public static class WcfHelper
    {
        /// <summary>
        /// Closes the channel, or aborts it when it is faulted or closing fails.
        /// </summary>
        /// <param name="service">The channel returned by <see cref="IProgrammerClient.Connect"/>.</param>
        public static void Close(IProgrammerService service)
        {
            // Objects that are not WCF channels, such as in-process simulators, have nothing to
            // close and are left alone.
            var channel = service as ICommunicationObject;
            if (channel == null)
            {
                return;
            }

            try
            {
                // Close throws on a faulted channel. Abort releases it without the closing
                // handshake.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else if (channel.State != CommunicationState.Closed)
                {
                    channel.Close();
                }
            }
            catch (CommunicationException)
            {
                channel.Abort();
            }
            catch (TimeoutException)
            {
                channel.Abort();
            }
            catch (Exception)
            {
                // Any other error also frees the channel, but it reaches the caller.
                channel.Abort();
                throw;
            }
        }
    }
}

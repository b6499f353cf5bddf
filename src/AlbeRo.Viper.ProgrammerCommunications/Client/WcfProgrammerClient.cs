using System;
using System.ServiceModel;
using System.Threading;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.ProgrammerCommunications.Client
{
    /// <summary>
    /// Connects to a networked programmer's WCF service over <see cref="BasicHttpBinding"/>.
    /// </summary>
    public class WcfProgrammerClient : IProgrammerClient
    {
        /// <summary>
        /// The number of channels opened by this class and not yet closed or aborted.
        /// </summary>
        public static int channelCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="WcfProgrammerClient"/> class.
        /// </summary>
        public WcfProgrammerClient()
        {
        }

        /// <summary>
        /// Creates a channel to the programmer service at the given address.
        /// </summary>
        /// <param name="address">The endpoint, e.g. http://&lt;ip&gt;:8080/Programmer; a simulator's name gives the simulator.</param>
        /// <returns>The service channel; it also implements <see cref="ICommunicationObject"/>.</returns>
        public IProgrammerService Connect(EndpointAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            // A ProgrammerInfoV1 is built only to ask IsSimulator of the host name. Simulators get
            // no factory and are not counted in channelCount.
            if (new ProgrammerInfoV1 { IpAddress = address.Uri.Host }.IsSimulator)
            {
                // Simulated programmers run in-process; they have no endpoint.
                return SimulatedProgrammer.Get(address.Uri.Host);
            }

            // Each channel gets its own factory, which lives as long as the channel and is
            // released when the channel closes.
            var factory = new ChannelFactory<IProgrammerService>(CreateBinding(), address);
            IProgrammerService channel;
            try
            {
                channel = factory.CreateChannel();
            }
            catch
            {
                // If CreateChannel throws, nothing else holds the factory, so it is released here
                // before rethrowing.
                factory.Abort();
                throw;
            }

            var communicationObject = channel as ICommunicationObject;
            if (communicationObject != null)
            {
                // Only channels that are ICommunicationObject are counted, since only they raise
                // Closed to undo the count.
                Interlocked.Increment(ref channelCount);
                // This flag belongs to this channel alone. Interlocked.Exchange lets only the
                // first Closed event decrement the count and release the factory.
                var released = 0;
                communicationObject.Closed += (sender, e) =>
                    {
                        if (Interlocked.Exchange(ref released, 1) == 0)
                        {
                            Interlocked.Decrement(ref channelCount);
                            // The factory's only channel is already closed, so it is aborted
                            // instead of closed.
                            factory.Abort();
                        }
                    };
            }

            return channel;
        }

        /// <summary>
        /// Creates the binding of the programmer service: large messages (job data, logs) and generous timeouts.
        /// </summary>
        /// <returns>The binding.</returns>
        public static BasicHttpBinding CreateBinding()
        {
            // The size limits are at int.MaxValue so that job data and logs are not rejected for
            // size. SendTimeout bounds each call, LoadJob and RunJob included, to 5 minutes.
            var binding = new BasicHttpBinding
                {
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxBufferSize = int.MaxValue,
                    MaxBufferPoolSize = int.MaxValue,
                    OpenTimeout = TimeSpan.FromSeconds(30),
                    CloseTimeout = TimeSpan.FromSeconds(30),
                    SendTimeout = TimeSpan.FromMinutes(5),
                    ReceiveTimeout = TimeSpan.FromMinutes(10)
                };

            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = 64;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            return binding;
        }
    }
}

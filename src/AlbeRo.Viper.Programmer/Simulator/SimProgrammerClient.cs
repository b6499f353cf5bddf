using System;
using System.ServiceModel;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.Programmer.Simulator
{
    /// <summary>
    /// Connects to a simulated programmer, which runs in-process.
    /// </summary>
    public class SimProgrammerClient : IProgrammerClient
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimProgrammerClient"/> class.
        /// </summary>
        /// <param name="dataClient">The data channel of the simulated programmer.</param>
        /// <param name="flag">Option passed by the callers (the presenters always pass false).</param>
        public SimProgrammerClient(UdpDataClient dataClient, bool flag)
        {
            // Nothing is opened here. The simulator is looked up only when Connect is called.
            this.DataClient = dataClient;
            this.Flag = flag;
        }

        /// <summary>
        /// Gets the data channel of the simulated programmer.
        /// </summary>
        public UdpDataClient DataClient { get; private set; }

        /// <summary>
        /// Gets the option given to the constructor.
        /// </summary>
        public bool Flag { get; private set; }

        /// <summary>
        /// Connects to the simulated programmer named by the address.
        /// </summary>
        /// <param name="address">The simulator's endpoint address.</param>
        /// <returns>The simulated programmer's service.</returns>
        public IProgrammerService Connect(EndpointAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            // Only the URI's host selects the simulator; scheme, port and path are ignored.
            // DataClient and Flag play no part here.
            return SimulatedProgrammer.Get(address.Uri.Host);
        }
    }
}

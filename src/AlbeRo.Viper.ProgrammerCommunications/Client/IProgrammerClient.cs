using System.ServiceModel;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.ProgrammerCommunications.Client
{
    /// <summary>
    /// Opens a channel to a programmer's service (a networked programmer or a simulated one).
    /// </summary>
    public interface IProgrammerClient
    {
        /// <summary>
        /// Connects to the programmer service at the given address.
        /// </summary>
        /// <param name="address">The endpoint, e.g. http://&lt;ip&gt;:8080/Programmer.</param>
        /// <returns>The programmer service channel; close it with <c>Close()</c> or <see cref="WcfHelper.Close"/>.</returns>
        IProgrammerService Connect(EndpointAddress address);
    }
}

using System.IO;
using AlbeRo.Viper.Programmer.Simulator;

namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// The in-process data channel between the host and simulated programmers; it is both the
    /// sending and the receiving end.
    /// </summary>
    public class ViperLocalData : IViperDataSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViperLocalData"/> class.
        /// </summary>
        public ViperLocalData()
        {
        }

        /// <summary>
        /// Hands a job's data to the simulated programmer at the address.
        /// </summary>
        /// <param name="ipAddress">The simulator's address ("sim1", "127.0.0.2").</param>
        /// <param name="jobId">The job's id, as given to the programmer's LoadJob.</param>
        /// <param name="length">Bytes to send.</param>
        /// <param name="data">The data.</param>
        public void SendJobData(string ipAddress, string jobId, long length, Stream data)
        {
            // No network is involved: the call runs on the caller's thread and returns only when
            // the simulated programmer's ReceiveJobData has returned.
            SimulatedProgrammer.Get(ipAddress).ReceiveJobData(jobId, length, data);
        }
    }
}

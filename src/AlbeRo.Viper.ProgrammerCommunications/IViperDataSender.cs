using System.IO;

namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// A channel that carries job data from the host to programmers.
    /// </summary>
    public interface IViperDataSender
    {
        /// <summary>
        /// Sends a job's data to one programmer and returns once the programmer holds it.
        /// </summary>
        /// <param name="ipAddress">The programmer's address.</param>
        /// <param name="jobId">The job's id, as given to the programmer's LoadJob.</param>
        /// <param name="length">Bytes to send.</param>
        /// <param name="data">The data; <paramref name="length"/> bytes are read from it.</param>
        void SendJobData(string ipAddress, string jobId, long length, Stream data);
    }
}

namespace AlbeRo.Viper.ProgrammerCommunications.CUdp
{
    /// <summary>
    /// The data server that the real job runner uses to send job data to networked programmers.
    /// </summary>
    public class CUdpDataServer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CUdpDataServer"/> class. Nothing is opened until a job runs.
        /// </summary>
        public CUdpDataServer()
        {
        }
    }
}

using System.Runtime.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data.Metrics
{
    /// <summary>
    /// What a programmer is doing.
    /// </summary>
    [DataContract]
    public enum ProgrammerState
    {
        /// <summary>No job is executing.</summary>
        [EnumMember]
        NotRunning = 0,

        /// <summary>Job data is being downloaded into the programmer's cache.</summary>
        [EnumMember]
        Caching = 1,

        /// <summary>A job is executing on the sockets.</summary>
        [EnumMember]
        Running = 2
    }
}

using System.Runtime.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data.Metrics
{
    /// <summary>
    /// How a job is run. Job Runner names the same four values by what the user asked for
    /// (CacheAndRun, StreamFromIndex, CopyToCache, ReadFromDevice); the job progress names them by what the
    /// programmers do (Start, Run, Cache, Read). The second names are aliases of the first.
    /// </summary>
    [DataContract]
    public enum RunType
    {
        /// <summary>Stream the job data to the programmers while they program.</summary>
        [EnumMember]
        Run = 0,

        /// <summary>Only download the job into the programmers' caches.</summary>
        [EnumMember]
        Cache = 1,

        /// <summary>Download the job into the caches unless they hold it already, then run from the cache.</summary>
        [EnumMember]
        Start = 2,

        /// <summary>Read the device contents back.</summary>
        [EnumMember]
        Read = 3,

        /// <summary>Job Runner's name for <see cref="Start"/>.</summary>
        CacheAndRun = Start,

        /// <summary>Job Runner's name for <see cref="Run"/>.</summary>
        StreamFromIndex = Run,

        /// <summary>Job Runner's name for <see cref="Cache"/>.</summary>
        CopyToCache = Cache,

        /// <summary>Job Runner's name for <see cref="Read"/>.</summary>
        ReadFromDevice = Read
    }
}

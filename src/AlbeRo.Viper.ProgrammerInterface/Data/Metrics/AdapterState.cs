using System.Runtime.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data.Metrics
{
    /// <summary>
    /// Whether a socket holds an adapter.
    /// </summary>
    [DataContract]
    public enum AdapterState
    {
        /// <summary>No adapter in the socket.</summary>
        [EnumMember]
        Empty = 0,

        /// <summary>An adapter is installed; its id is in DutStatusV1.AdapterId.</summary>
        [EnumMember]
        Installed = 1
    }
}

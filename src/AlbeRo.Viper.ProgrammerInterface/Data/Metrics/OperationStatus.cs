using System;
using System.Runtime.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data.Metrics
{
    /// <summary>
    /// Progress of one operation of one memory region on one socket.
    /// </summary>
    [DataContract]
    public class OperationStatus
    {
        /// <summary>
        /// Index of the operation in its region's operation list.
        /// </summary>
        [DataMember]
        public int OperationIndex { get; set; }

        /// <summary>
        /// Index of the memory region.
        /// </summary>
        [DataMember]
        public int RegionIndex { get; set; }

        /// <summary>
        /// Time spent in the operation so far.
        /// </summary>
        [DataMember]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Bytes the operation has processed so far.
        /// </summary>
        [DataMember]
        public long BytesExecuted { get; set; }
    }

    /// <summary>
    /// Time a socket spent in the operations before or after the memory regions.
    /// </summary>
    [DataContract]
    public class RegionStatus
    {
        /// <summary>
        /// Time spent.
        /// </summary>
        [DataMember]
        public TimeSpan Duration { get; set; }
    }
}

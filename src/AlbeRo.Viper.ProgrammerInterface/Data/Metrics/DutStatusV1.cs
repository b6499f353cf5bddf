using System.Collections.Generic;
using System.Runtime.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.ProgrammerInterface.Data.Metrics
{
    /// <summary>
    /// Status of one socket (DUT) of a programmer. Element 0 of ProgrammerStatusV1.DutStatus is the
    /// programmer itself (its cache download); sockets are numbered from 1.
    /// </summary>
    [DataContract]
    public class DutStatusV1
    {
        /// <summary>
        /// Creates an idle, empty socket status.
        /// </summary>
        public DutStatusV1()
        {
            // Only statuses built in code get these empty parts. DataContractSerializer does not
            // call constructors, so members absent from a received message stay null.
            this.PreRegion = new RegionStatus();
            this.PostRegion = new RegionStatus();
            this.Operations = new List<OperationStatus>();
        }

        /// <summary>
        /// Socket number, 1-based (0 stands for the programmer).
        /// </summary>
        [DataMember]
        public int DutId { get; set; }

        /// <summary>
        /// State of the device in the socket.
        /// </summary>
        [DataMember]
        public DutState DutState { get; set; }

        /// <summary>
        /// Id of the adapter in the socket.
        /// </summary>
        [DataMember]
        public uint AdapterId { get; set; }

        /// <summary>
        /// Whether the socket holds an adapter.
        /// </summary>
        [DataMember]
        public AdapterState AdapterState { get; set; }

        /// <summary>
        /// Time spent before the memory regions.
        /// </summary>
        [DataMember]
        public RegionStatus PreRegion { get; set; }

        /// <summary>
        /// Time spent after the memory regions.
        /// </summary>
        [DataMember]
        public RegionStatus PostRegion { get; set; }

        /// <summary>
        /// Progress of each operation run on this socket.
        /// </summary>
        [DataMember]
        public List<OperationStatus> Operations { get; set; }
    }
}

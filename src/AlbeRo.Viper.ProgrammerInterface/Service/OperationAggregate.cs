using System;

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// The metrics of one operation of one memory region, summed over the sockets.
    /// </summary>
    public class OperationAggregate
    {
        /// <summary>
        /// Gets or sets the memory region's index.
        /// </summary>
        public int RegionIndex { get; set; }

        /// <summary>
        /// Gets or sets the operation's index within the region.
        /// </summary>
        public int OperationIndex { get; set; }

        /// <summary>
        /// Gets or sets the time the operation took.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Gets or sets the bytes the operation processed.
        /// </summary>
        public long BytesExecuted { get; set; }

        /// <summary>
        /// Gets or sets the operation's speed in bytes per second.
        /// </summary>
        public long BytesPerSecond { get; set; }
    }
}

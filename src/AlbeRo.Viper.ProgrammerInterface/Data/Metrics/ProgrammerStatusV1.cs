using System;
using System.Linq;
using System.Runtime.Serialization;
using ViperExceptions;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace AlbeRo.Viper.ProgrammerInterface.Data.Metrics
{
    /// <summary>
    /// A programmer's status and metrics, as the programmer service reports them (GetProgrammerStatus).
    /// </summary>
    [DataContract]
    public class ProgrammerStatusV1
    {
        #region Constants

        /// <summary>
        /// Length of a full <see cref="DutStatus"/> array: the programmer itself (element 0) and its 8 sockets.
        /// </summary>
        public const int MAX_ADAPTERS = 9;

        #endregion Constants

        #region Properties

        /// <summary>
        /// True when this status describes a download into the programmer's cache, false for a run.
        /// </summary>
        [DataMember]
        public bool IsCache { get; set; }

        /// <summary>
        /// What the programmer is doing.
        /// </summary>
        [DataMember]
        public ProgrammerState State { get; set; }

        /// <summary>
        /// Errors and completion codes raised since the metrics were last reset.
        /// </summary>
        [DataMember]
        public ViperFault[] Errors { get; set; }

        /// <summary>
        /// Status of the programmer (element 0) and of each socket.
        /// </summary>
        [DataMember]
        public DutStatusV1[] DutStatus { get; set; }

        /// <summary>
        /// Bytes downloaded (cache) or programmed (run) so far.
        /// </summary>
        [DataMember]
        public long TotalBytes { get; set; }

        /// <summary>
        /// When the download or run started.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The programmer's clock when this status was taken.
        /// </summary>
        [DataMember]
        public DateTime CurrentTime { get; set; }

        /// <summary>
        /// When the download or run ended; DateTime.MinValue while it goes on.
        /// </summary>
        [DataMember]
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Download speed in MB/s.
        /// </summary>
        [DataMember]
        public double NetworkSpeed { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The programmer's state as the programmer list shows it: "Idle", "Caching" or "Running".
        /// </summary>
        public string GetProgrammerStateForDisplay()
        {
            // NotRunning, and any number outside the three named states, shows as "Idle".
            switch (this.State)
            {
                case ProgrammerState.Caching:
                    return "Caching";
                case ProgrammerState.Running:
                    return "Running";
                default:
                    return "Idle";
            }
        }

        /// <summary>
        /// The job's state on this programmer as the progress view shows it: "Error" when an error other than
        /// a completion code was raised, else "Complete" when it reported the job complete, "Caching" or
        /// "Running" while the programmer works, "Idle" otherwise.
        /// </summary>
        public string GetJobStatusForDisplay()
        {
            // A null Errors array and null entries both count as no faults.
            var faults = (this.Errors ?? new ViperFault[0]).Where(e => e != null).ToList();
            // These three codes report progress, not failure. Every other code turns the display
            // to "Error".
            var complete = ViperException.GetErrorCodeValue(ErrorCodes.ProgrammingJobComplete);
            var pass = ViperException.GetErrorCodeValue(ErrorCodes.DutPass);
            var idle = ViperException.GetErrorCodeValue(ErrorCodes.ProgrammingJobIdle);

            // Error wins over Complete: one other code next to ProgrammingJobComplete still shows
            // "Error".
            if (faults.Any(e => e.ErrorCode != complete && e.ErrorCode != pass && e.ErrorCode != idle))
            {
                return "Error";
            }

            // Complete wins over State, so a finished job shows "Complete" even while State is
            // still Running.
            if (faults.Any(e => e.ErrorCode == complete))
            {
                return "Complete";
            }

            // With only DutPass or ProgrammingJobIdle raised and State Running, this shows
            // "Running".
            return this.State != ProgrammerState.NotRunning ? this.GetProgrammerStateForDisplay() : "Idle";
        }

        #endregion Methods
    }
}

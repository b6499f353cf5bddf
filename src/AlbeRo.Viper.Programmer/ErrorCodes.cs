namespace AlbeRo.Viper.Programmer
{
    /// <summary>
    /// Codes a programmer reports in its status (ViperFault.ErrorCode through
    /// ViperException.GetErrorCodeValue). Completion codes (ProgrammingJobComplete, ProgrammingJobIdle,
    /// DutPass) are reported the same way as errors. Numbered from 1000, clear of the presenter's codes.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>The job finished on every socket.</summary>
        ProgrammingJobComplete = 1000,

        /// <summary>No job is loaded or running.</summary>
        ProgrammingJobIdle = 1001,

        /// <summary>A device was programmed and verified.</summary>
        DutPass = 1002,

        /// <summary>A socket of the job holds no device.</summary>
        SocketNotPopulated = 1100,

        /// <summary>The external power supply is too weak for the sockets.</summary>
        InsufficientExternalPowerError = 1101,

        /// <summary>A device was taken out of its socket during an operation.</summary>
        IcWasRemovedDuringOperation = 1102
    }
}

using System.ComponentModel;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// What a job does when a programmer's software (firmware, system, FPGA image) differs from the version
    /// the job pins. A job stores the index of the option (IProgrammingJob.FirmwareMismatchMode); the
    /// software is updated to the pinned version in both cases.
    /// </summary>
    public enum VersionControlFirmwareOption
    {
        /// <summary>Show the mismatches, then update (0: the mismatch is reported before the run).</summary>
        [Description("Warn, then update the programmers to the job's versions")]
        WarnAndUpdate = 0,

        /// <summary>Update without asking.</summary>
        [Description("Update the programmers to the job's versions without warning")]
        Update = 1
    }

    /// <summary>
    /// What a job does when a programmer's hardware (mainboard, interposer, cache module) differs from the
    /// revision the job pins. A job stores the index of the option (IProgrammingJob.HardwareMismatchMode):
    /// 0, 1 and 3 report the mismatch before the run, 0 and 3 exclude the programmer, 3 stops the run.
    /// </summary>
    public enum VersionControlHardwareOption
    {
        /// <summary>Report, then run without the mismatched programmers.</summary>
        [Description("Warn, then run without the mismatched programmers")]
        ExcludeProgrammer = 0,

        /// <summary>Report, then run on all programmers.</summary>
        [Description("Warn, then run on all programmers")]
        Warn = 1,

        /// <summary>Run on all programmers without a report.</summary>
        [Description("Ignore hardware differences")]
        Ignore = 2,

        /// <summary>Report and do not run.</summary>
        [Description("Warn and stop the job")]
        Abort = 3
    }

    /// <summary>
    /// Mismatch mode given to a job that pins nothing yet (a new or duplicated job). Its values are indexes
    /// valid for both <see cref="VersionControlFirmwareOption"/> and <see cref="VersionControlHardwareOption"/>.
    /// </summary>
    public enum VersionMismatchMode
    {
        /// <summary>Bring the programmers to the job's versions, reporting differences first (index 0).</summary>
        [Description("Match the job's versions")]
        MatchLatest = 0
    }
}

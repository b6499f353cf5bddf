using System.ComponentModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// State of one socket (DUT) of a programmer.
    /// DutMetricsPresenter shows <c>Enum.GetNames(typeof(DutState))[(int)state]</c>, so every member's value is
    /// its index among the names: each alias takes the value of the state it names and is declared right after
    /// it, and the next state skips the alias's index.
    /// </summary>
    public enum DutState
    {
        /// <summary>Available to be processed.</summary>
        Idle = 0,

        /// <summary>Processing.</summary>
        Busy = 1,

        /// <summary>Continuity failure; the socket can be processed again.</summary>
        ContinuityFailure = 2,

        /// <summary>Alias of <see cref="ContinuityFailure"/> ("cont" in the metrics report).</summary>
        Continue = 2,

        /// <summary>Processing succeeded.</summary>
        Success = 4,

        /// <summary>Alias of <see cref="Success"/>.</summary>
        Pass = 4,

        /// <summary>Failed while processing or verifying.</summary>
        Failure = 6,

        /// <summary>Alias of <see cref="Failure"/>.</summary>
        Fail = 6,

        /// <summary>Socket not populated.</summary>
        Empty = 8,

        /// <summary>Unexpected device in the socket.</summary>
        DutNotMatching = 9,

        /// <summary>Overcurrent condition; the device may be shorted.</summary>
        Overcurrent = 10,

        /// <summary>Alias of <see cref="Overcurrent"/>.</summary>
        OverCurrent = 10,

        /// <summary>Unknown state.</summary>
        Unknown = 12,

        /// <summary>A device is in the socket (empty-socket check), not processed yet.</summary>
        Installed = 13
    }

    /// <summary>
    /// Archive state of a job, as stored (as an int) in <c>IProgrammingJob.ArchiveMode</c>:
    /// 0 = not archived, 1 = archive (editable), 2 = archive/read-only, ready to run.
    /// </summary>
    public enum ArchiveMode
    {
        /// <summary>Not an archive job.</summary>
        [Description("None")]
        None = 0,

        /// <summary>Archived with its driver and versions; still editable.</summary>
        [Description("Archive")]
        DriverArchived = 1,

        /// <summary>Archived with the device versions; read-only, ready for programming.</summary>
        [Description("Archive/Read-Only")]
        ArchivedWithDevice = 2
    }

    /// <summary>
    /// Release state of an algorithm.
    /// </summary>
    public enum ReleaseStatus
    {
        /// <summary>In development.</summary>
        Development = 0,

        /// <summary>Released for evaluation.</summary>
        Beta = 1
    }

    /// <summary>
    /// Who wrote an algorithm.
    /// </summary>
    public enum Author
    {
        /// <summary>The programmer's maker.</summary>
        [Description("AlbeRo")]
        AlbeRo = 0
    }

    /// <summary>
    /// Access class of a device setting; a user sees the settings whose class is in his access level.
    /// </summary>
    public enum ConfigurationAccess
    {
        /// <summary>Every user.</summary>
        Basic = 0,

        /// <summary>Experienced users.</summary>
        Advanced = 1,

        /// <summary>Settings that tune speed.</summary>
        Performance = 2
    }

    /// <summary>
    /// How a device setting is presented.
    /// </summary>
    public enum ConfigurationPresentation
    {
        /// <summary>Shown and editable.</summary>
        Normal = 0,

        /// <summary>Not shown.</summary>
        Hidden = 2
    }

    /// <summary>
    /// What a device setting applies to.
    /// </summary>
    public enum InputType
    {
        /// <summary>The whole device (job settings).</summary>
        Device = 0,

        /// <summary>One memory region (DriverInput.Index is the region index).</summary>
        Region = 1
    }
}

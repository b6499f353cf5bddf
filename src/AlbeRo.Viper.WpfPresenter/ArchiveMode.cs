using System.ComponentModel;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Archive mode of a job as the presenters show it. The numbers are those stored in
    /// <c>IProgrammingJob.ArchiveMode</c> (0 = none, 1 = archive, 2 = archive/read-only); Active and
    /// ReadyForProgramming are the job list's names for 0 and 2.
    /// </summary>
    public enum ArchiveMode
    {
        /// <summary>Not an archive job.</summary>
        [Description("None")]
        None = 0,

        /// <summary>Archived with its driver and versions; still editable.</summary>
        [Description("Archive")]
        DriverArchived = 1,

        /// <summary>Archived read-only with the device versions.</summary>
        [Description("Archive/Read-Only")]
        ArchivedWithDevice = 2,

        /// <summary>A normal (not archived) job in the job list: alias of <see cref="None"/>.</summary>
        [Description("None")]
        Active = 0,

        /// <summary>An archived job that is ready to run: alias of <see cref="ArchivedWithDevice"/>.</summary>
        [Description("Archive/Read-Only")]
        ReadyForProgramming = 2
    }
}

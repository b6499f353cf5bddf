namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// Names of <see cref="IProgrammingJob.ArchiveMode"/> values used by the Job Creator; the same numbers as
    /// <see cref="AlbeRo.Viper.DriverInterface.Driver.ArchiveMode"/>.
    /// </summary>
    public static class JobArchiveMode
    {
        /// <summary>Not archived (<c>ArchiveMode.None</c>).</summary>
        public const int Disabled = (int)AlbeRo.Viper.DriverInterface.Driver.ArchiveMode.None;

        /// <summary>Archived read-only, ready to run (<c>ArchiveMode.ArchivedWithDevice</c>).</summary>
        public const int ReadyToPerform = (int)AlbeRo.Viper.DriverInterface.Driver.ArchiveMode.ArchivedWithDevice;
    }

    /// <summary>
    /// Compression of job packages; the value is the index in the Job Creator's combo box.
    /// </summary>
    public enum JobCompressionLevel
    {
        /// <summary>Store only.</summary>
        None = 0,

        /// <summary>Fastest compression.</summary>
        Low = 1,

        /// <summary>Default compression.</summary>
        Normal = 2,

        /// <summary>High compression.</summary>
        High = 3,

        /// <summary>Maximum compression.</summary>
        Ultra = 4
    }
}

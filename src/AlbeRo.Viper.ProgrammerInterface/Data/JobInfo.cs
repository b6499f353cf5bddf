using System;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// One row of the job index and of the job list.
    /// </summary>
    [CLSCompliant(false)]
    public class JobInfo
    {
        /// <summary>Creates an empty row.</summary>
        public JobInfo()
        {
            // Every text field starts empty rather than null, so a row built in code has no null
            // text to guard against.
            this.JobId = string.Empty;
            this.JobName = string.Empty;
            this.JobLocation = string.Empty;
            this.Description = string.Empty;
            this.Notes = string.Empty;
            this.Keywords = string.Empty;
            this.Manufacturer = string.Empty;
            this.DeviceMenuName = string.Empty;
            this.DevicePackage = string.Empty;
            // None is archive mode 0, the same number as a job's default
            // IProgrammingJob.ArchiveMode.
            this.ArchiveMode = AlbeRo.Viper.WpfPresenter.ArchiveMode.None;
        }

        /// <summary>Job id (a GUID).</summary>
        public string JobId { get; set; }

        /// <summary>Job name.</summary>
        public string JobName { get; set; }

        /// <summary>Path of the job package.</summary>
        public string JobLocation { get; set; }

        /// <summary>Archive mode of the job (the same numbers as IProgrammingJob.ArchiveMode).</summary>
        public AlbeRo.Viper.WpfPresenter.ArchiveMode ArchiveMode { get; set; }

        /// <summary>Description.</summary>
        public string Description { get; set; }

        /// <summary>Operator notes.</summary>
        public string Notes { get; set; }

        /// <summary>Search keywords.</summary>
        public string Keywords { get; set; }

        /// <summary>Last save time.</summary>
        public DateTime Modified { get; set; }

        /// <summary>Device maker.</summary>
        public string Manufacturer { get; set; }

        /// <summary>Part name.</summary>
        public string DeviceMenuName { get; set; }

        /// <summary>Device package.</summary>
        public string DevicePackage { get; set; }

        /// <summary>Driver id of the job's algorithm.</summary>
        public ulong DriverId { get; set; }

        /// <summary>Socket adapter of the job.</summary>
        public uint AdapterId { get; set; }

        /// <summary>Name and part of the job.</summary>
        public override string ToString()
        {
            // Blank device fields still leave their spaces: a job named "Boot" with no device
            // shows as "Boot (  )".
            return string.Format("{0} ({1} {2} {3})", this.JobName, this.Manufacturer, this.DeviceMenuName, this.DevicePackage);
        }
    }
}

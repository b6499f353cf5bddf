using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// A programming job: a driver with its settings, the images placed in its memory regions, and the
    /// archive (version-control) settings.
    /// </summary>
    public interface IProgrammingJob
    {
        /// <summary>Job name.</summary>
        string Name { get; set; }

        /// <summary>Description.</summary>
        string Description { get; set; }

        /// <summary>Last save time.</summary>
        DateTime Modified { get; set; }

        /// <summary>Path of the job package (.jobpkg), empty for a new job.</summary>
        string FilePath { get; set; }

        /// <summary>The job's driver.</summary>
        IDriver Driver { get; }

        /// <summary>Images placed in the driver's memory regions.</summary>
        IList<MemoryRange> Ranges { get; }

        /// <summary>Job id (a GUID).</summary>
        string JobId { get; set; }

        /// <summary>Search keywords.</summary>
        string Keywords { get; set; }

        /// <summary>Operator notes.</summary>
        string Notes { get; set; }

        /// <summary>
        /// Archive mode as stored in the job: 0 = none, 1 = archive, 2 = archive/read-only (the values of
        /// <see cref="AlbeRo.Viper.DriverInterface.Driver.ArchiveMode"/> and <see cref="JobArchiveMode"/>).
        /// </summary>
        int ArchiveMode { get; set; }

        /// <summary>Oldest Job Runner/Creator version that can open the job.</summary>
        Version MinRuntimeVersion { get; set; }

        /// <summary>Index of the <see cref="VersionControlFirmwareOption"/> applied on a software mismatch.</summary>
        int FirmwareMismatchMode { get; set; }

        /// <summary>Index of the <see cref="VersionControlHardwareOption"/> applied on a hardware mismatch.</summary>
        int HardwareMismatchMode { get; set; }

        /// <summary>Component versions an archived job pins.</summary>
        Collection<VersionControl> VersionControls { get; set; }

        /// <summary>Checks the job; adds each problem to <paramref name="errors"/>.</summary>
        /// <returns>True when the job has errors.</returns>
        bool Validate(Collection<DriverValidationError> errors);
    }
}

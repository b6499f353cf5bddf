/*
 * Builds the flat index entries for a job or a driver. Each mapper throws on a null argument.
 * Every text field it sets falls back to an empty string, so a null name, note or manufacturer
 * never reaches the index. Driver-derived fields are filled only when a driver is present, and
 * part names only for a DeviceDriver.
 */
using System;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.DriverManagement.Mapper
{
    /// <summary>
    /// Maps a job to its index entry.
    /// </summary>
    public static class JobMapper
    {
        /// <summary>
        /// Gets the index entry of a job.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <returns>Its index entry.</returns>
        public static JobInfo ToJobInfo(ProgrammingJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            // Each nullable job text becomes an empty string. The archive mode is converted by its
            // underlying number, not by name, so job value 2 becomes presenter value 2.
            var info = new JobInfo
            {
                JobId = job.JobId ?? string.Empty,
                JobName = job.Name ?? string.Empty,
                JobLocation = job.FilePath ?? string.Empty,
                ArchiveMode = (AlbeRo.Viper.WpfPresenter.ArchiveMode)job.ArchiveMode,
                Description = job.Description ?? string.Empty,
                Notes = job.Notes ?? string.Empty,
                Keywords = job.Keywords ?? string.Empty,
                Modified = job.Modified
            };

            // A job without a driver leaves the manufacturer, device, package, driver and adapter
            // fields at the JobInfo defaults.
            if (job.Driver != null)
            {
                // This guards two levels: a missing manufacturer and a manufacturer with a null
                // name both give an empty string.
                info.Manufacturer = job.Driver.Manufacturer == null ? string.Empty : job.Driver.Manufacturer.Name ?? string.Empty;
                info.DeviceMenuName = job.Driver.DeviceMenuName ?? string.Empty;
                info.DevicePackage = job.Driver.DevicePackage ?? string.Empty;
                info.DriverId = job.Driver.DriverId;
                info.AdapterId = job.Driver.AdapterId;
            }

            return info;
        }
    }

    /// <summary>
    /// Maps a driver to its index entry.
    /// </summary>
    public static class DriverMapper
    {
        /// <summary>
        /// Gets the index entry of a driver (without its location, which the caller knows).
        /// </summary>
        /// <param name="driver">The driver.</param>
        /// <returns>Its index entry.</returns>
        public static DriverInfo ToDriverInfo(this IDriver driver)
        {
            if (driver == null)
            {
                throw new ArgumentNullException("driver");
            }

            var info = new DriverInfo
            {
                DriverId = driver.DriverId,
                Name = driver.Name ?? string.Empty,
                DriverFeature = driver.DriverFeature ?? string.Empty,
                Manufacturer = driver.Manufacturer == null ? string.Empty : driver.Manufacturer.Name ?? string.Empty,
                DeviceMenuName = driver.DeviceMenuName ?? string.Empty,
                DevicePackage = driver.DevicePackage ?? string.Empty,
                AdapterId = driver.AdapterId,
                ReleaseStatus = driver.ReleaseStatus
            };

            // Only a DeviceDriver carries part names. Any other IDriver, or a DeviceDriver whose
            // list is null, adds none.
            var deviceDriver = driver as DeviceDriver;
            if (deviceDriver != null && deviceDriver.PartNames != null)
            {
                // The part names are appended to the entry's existing PartNames list; the list
                // itself is not replaced.
                info.PartNames.AddRange(deviceDriver.PartNames);
            }

            return info;
        }
    }
}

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
            throw new NotImplementedException("Issue #4: JobMapper.ToJobInfo");
        }
    }

    /// <summary>
    /// Maps a driver to its index entry.
    /// </summary>
    public static class DriverMapper
    {
        /// <summary>
        /// Gets the index entry of a driver.
        /// </summary>
        /// <param name="driver">The driver.</param>
        /// <returns>Its index entry.</returns>
        public static DriverInfo ToDriverInfo(this IDriver driver)
        {
            throw new NotImplementedException("Issue #4: DriverMapper.ToDriverInfo");
        }
    }
}

using System;
using System.Collections.Generic;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.ProgrammerInterface.Service.DataProvider
{
    /// <summary>
    /// Keeps the index of job packages.
    /// </summary>
    public interface IProgrammingJobProvider
    {
        /// <summary>
        /// Adds or replaces a job's index entry.
        /// </summary>
        /// <param name="job">The job's index entry.</param>
        void IndexJob(JobInfo job);

        /// <summary>
        /// Removes the index entry of a job package.
        /// </summary>
        /// <param name="jobLocation">The path of the job package.</param>
        void RemoveJob(string jobLocation);

        /// <summary>
        /// Gets every indexed job.
        /// </summary>
        /// <returns>The jobs, by name.</returns>
        IEnumerable<JobInfo> GetAllJobs();

        /// <summary>
        /// Gets the indexed jobs whose names, description, notes, keywords or device contain every word of a search text.
        /// </summary>
        /// <param name="query">The search text.</param>
        /// <returns>The matching jobs, by name.</returns>
        IEnumerable<JobInfo> SearchJobIndex(string query);

        /// <summary>
        /// Gets the indexed job packages and their file times (UTC) when they were indexed.
        /// </summary>
        /// <returns>File time by package path.</returns>
        IDictionary<string, DateTime> GetIndexedJobFiles();
    }
}

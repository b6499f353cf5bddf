using System.Collections.Generic;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.UI.Service
{
    /// <summary>
    /// Indexes, lists and loads job packages.
    /// </summary>
    public interface IJobService
    {
        /// <summary>
        /// Indexes the job packages in the folders.
        /// </summary>
        /// <param name="directories">The job folders.</param>
        void IndexJobs(string[] directories);

        /// <summary>
        /// Indexes one job package.
        /// </summary>
        /// <param name="path">The job package.</param>
        void IndexJob(string path);

        /// <summary>
        /// Gets every indexed job.
        /// </summary>
        /// <returns>The jobs' index entries.</returns>
        IEnumerable<JobInfo> GetAllJobs();

        /// <summary>
        /// Gets the indexed jobs matching a search text.
        /// </summary>
        /// <param name="query">The search text.</param>
        /// <returns>The matching jobs' index entries.</returns>
        IEnumerable<JobInfo> SearchJobIndex(string query);

        /// <summary>
        /// Tells whether the job folders changed since they were last indexed.
        /// </summary>
        /// <returns>True when they did.</returns>
        bool HasJobsChanged();

        /// <summary>
        /// Loads a job.
        /// </summary>
        /// <param name="jobId">The job's id.</param>
        /// <returns>The job.</returns>
        IProgrammingJob GetJob(string jobId);
    }
}

using System;
using System.Collections.Generic;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;

namespace AlbeRo.Viper.UI.Service
{
    /// <summary>
    /// Indexes, lists and loads job packages through a job index.
    /// </summary>
    public class JobService : IJobService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JobService"/> class.
        /// </summary>
        /// <param name="jobPackager">Reads the job packages.</param>
        /// <param name="jobProvider">The job index.</param>
        public JobService(JobPackager jobPackager, IProgrammingJobProvider jobProvider)
        {
            this.JobPackager = jobPackager;
            this.JobProvider = jobProvider;
        }

        /// <summary>
        /// Gets the packager that reads the job packages.
        /// </summary>
        public JobPackager JobPackager { get; private set; }

        /// <summary>
        /// Gets the job index.
        /// </summary>
        public IProgrammingJobProvider JobProvider { get; private set; }

        /// <inheritdoc />
        public void IndexJobs(string[] directories)
        {
            throw new NotImplementedException("Issue #5: JobService.IndexJobs");
        }

        /// <inheritdoc />
        public void IndexJob(string path)
        {
            throw new NotImplementedException("Issue #5: JobService.IndexJob");
        }

        /// <inheritdoc />
        public IEnumerable<JobInfo> GetAllJobs()
        {
            throw new NotImplementedException("Issue #5: JobService.GetAllJobs");
        }

        /// <inheritdoc />
        public IEnumerable<JobInfo> SearchJobIndex(string query)
        {
            throw new NotImplementedException("Issue #5: JobService.SearchJobIndex");
        }

        /// <inheritdoc />
        public bool HasJobsChanged()
        {
            throw new NotImplementedException("Issue #5: JobService.HasJobsChanged");
        }

        /// <inheritdoc />
        public IProgrammingJob GetJob(string jobId)
        {
            throw new NotImplementedException("Issue #5: JobService.GetJob");
        }
    }
}

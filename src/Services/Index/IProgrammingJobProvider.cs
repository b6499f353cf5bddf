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
    }
}

using System.Collections.Generic;
using System.Threading;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using ViperExceptions;

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// Moves a job's data to programmers and runs it there.
    /// </summary>
    public interface IJobRunner
    {
        /// <summary>
        /// Gets the errors the programmers reported during the last operation.
        /// </summary>
        IEnumerable<ViperException> ProgrammerExceptions { get; }

        /// <summary>
        /// Gets the event set when every programmer has loaded the job into its cache.
        /// </summary>
        EventWaitHandle CacheLoaded { get; }

        /// <summary>
        /// Streams the job to the programmers and runs it.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="programmers">The programmers to run on.</param>
        /// <param name="disabledDuts">The sockets not to program.</param>
        void ExecuteJob(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts);

        /// <summary>
        /// Downloads the job into the programmers' caches.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="programmers">The programmers.</param>
        /// <param name="disabledDuts">The sockets not to program.</param>
        void LoadCache(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts);

        /// <summary>
        /// Runs the job from the programmers' caches.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="programmers">The programmers.</param>
        /// <param name="disabledDuts">The sockets not to program.</param>
        void RunCache(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts);

        /// <summary>
        /// Reads the devices with the job's algorithm.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="programmers">The programmers.</param>
        /// <param name="disabledDuts">The sockets not to read.</param>
        void ReadDevice(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts);

        /// <summary>
        /// Tells whether a multicast download is running.
        /// </summary>
        /// <returns>True while the download runs.</returns>
        bool IsDownloadInProgress();

        /// <summary>
        /// Gets the progress of the running multicast download.
        /// </summary>
        /// <returns>The progress, or null when there is none.</returns>
        UdpDownloadStatus GetDownloadStatus();

        /// <summary>
        /// Gets a programmer's status.
        /// </summary>
        /// <param name="programmer">The programmer.</param>
        /// <param name="cache">True for the cache download status, false for the socket status.</param>
        /// <returns>The status, or null when the programmer did not answer.</returns>
        ProgrammerStatusV1 GetProgrammerStatus(ProgrammerInfoV1 programmer, bool cache);

        /// <summary>
        /// Sums the sockets' operation metrics per region and operation.
        /// </summary>
        /// <param name="dutStatus">The sockets' status.</param>
        /// <returns>One element per region and operation.</returns>
        IList<OperationAggregate> AggregateByOperation(DutStatusV1[] dutStatus);
    }
}

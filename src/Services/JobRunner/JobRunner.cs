using System;
using System.Threading;
using AlbeRo.Viper.ProgrammerCommunications.CUdp;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.WpfPresenter;

namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// Creates the job runners for networked and for simulated programmers.
    /// </summary>
    public static class JobRunner
    {
        /// <summary>
        /// Creates the runner for networked programmers.
        /// </summary>
        /// <param name="notificationHelper">Reports problems to the user.</param>
        /// <param name="archiveFactory">Reads the job package.</param>
        /// <param name="dataServer">Sends the job data.</param>
        /// <param name="cancellationTokenSource">Cancels the run.</param>
        /// <returns>The job runner.</returns>
        public static IJobRunner CreateRealJobRunner(NotificationHelper notificationHelper, IArchiveFactory archiveFactory, CUdpDataServer dataServer, CancellationTokenSource cancellationTokenSource)
        {
            throw new NotImplementedException("Issue #8: JobRunner.CreateRealJobRunner");
        }

        /// <summary>
        /// Creates the runner for simulated programmers.
        /// </summary>
        /// <param name="notificationHelper">Reports problems to the user.</param>
        /// <param name="archiveFactory">Reads the job package.</param>
        /// <param name="sender">The sending end of the in-process data channel.</param>
        /// <param name="receiver">The receiving end of the in-process data channel.</param>
        /// <param name="cancellationTokenSource">Cancels the run.</param>
        /// <param name="flag">Option passed by the callers (false in the first commit).</param>
        /// <returns>The job runner.</returns>
        public static IJobRunner CreateSimJobRunner(NotificationHelper notificationHelper, IArchiveFactory archiveFactory, ViperLocalData sender, ViperLocalData receiver, CancellationTokenSource cancellationTokenSource, bool flag)
        {
            throw new NotImplementedException("Issue #8: JobRunner.CreateSimJobRunner");
        }
    }
}

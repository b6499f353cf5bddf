using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Logger;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.WpfPresenter;
using ViperExceptions;

namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// Runs jobs on programmers: it tells each programmer what the job is (IProgrammerService.LoadJob /
    /// RunJob) and sends the job's data over a data channel. Created by <see cref="JobRunner"/>, for networked
    /// programmers (WCF and the TCP data server) or for simulated ones (in-process).
    /// </summary>
    public class ProgrammerJobRunner : IJobRunner
    {
        #region Members

        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly NotificationHelper notificationHelper;
        private readonly IArchiveFactory archiveFactory;
        private readonly IProgrammerClient client;
        private readonly Func<string[], string, long, Func<Stream>, IDictionary<string, Exception>> sendData;
        private readonly Func<UdpDownloadStatus> downloadStatus;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Report runs on parallel threads, so the list is always read and written under lock on
        /// itself.
        /// </summary>
        private readonly List<ViperException> programmerExceptions = new List<ViperException>();
        /// <summary>
        /// This is a manual-reset event: once set it stays set until the next LoadCache, so a
        /// waiter that arrives after loading has finished does not block.
        /// </summary>
        private readonly ManualResetEvent cacheLoaded = new ManualResetEvent(false);

        #endregion Members

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgrammerJobRunner"/> class.
        /// </summary>
        /// <param name="notificationHelper">Reports problems to the user.</param>
        /// <param name="archiveFactory">Reads the job package.</param>
        /// <param name="client">Connects to the programmers' service.</param>
        /// <param name="sendData">Sends the data (addresses, job id, length, opener) and returns the failures by address.</param>
        /// <param name="downloadStatus">The progress of a running download to several programmers; null when there is none.</param>
        /// <param name="cancellationTokenSource">Cancels the run.</param>
        public ProgrammerJobRunner(NotificationHelper notificationHelper, IArchiveFactory archiveFactory, IProgrammerClient client, Func<string[], string, long, Func<Stream>, IDictionary<string, Exception>> sendData, Func<UdpDownloadStatus> downloadStatus, CancellationTokenSource cancellationTokenSource)
        {
            this.notificationHelper = notificationHelper;
            this.archiveFactory = archiveFactory;
            this.client = client;
            this.sendData = sendData;
            this.downloadStatus = downloadStatus;
            // A null source is replaced by one that is never cancelled, so cancellation checks
            // need no null test.
            this.cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the errors the programmers reported during the last operation.
        /// </summary>
        public IEnumerable<ViperException> ProgrammerExceptions
        {
            get
            {
                lock (this.programmerExceptions)
                {
                    // A copy is returned so that callers can enumerate it while parallel reports
                    // are still being added.
                    return this.programmerExceptions.ToList();
                }
            }
        }

        /// <summary>
        /// Gets the event set when every programmer has loaded the job into its cache.
        /// </summary>
        public EventWaitHandle CacheLoaded
        {
            get { return this.cacheLoaded; }
        }

        #endregion Properties

        #region Job operations

        /// <summary>
        /// Streams the job to the programmers, which program their sockets once they have the data.
        /// </summary>
        public void ExecuteJob(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts)
        {
            this.Download(job, programmers, RunType.Run, disabledDuts);
        }

        /// <summary>
        /// Downloads the job into the programmers' caches, then sets <see cref="CacheLoaded"/>.
        /// </summary>
        public void LoadCache(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts)
        {
            // The event is reset first so that waiters do not take the previous load's signal. It
            // is set even when programmers failed, since their errors are in ProgrammerExceptions,
            // but not when Download throws.
            this.cacheLoaded.Reset();
            this.Download(job, programmers, RunType.Cache, disabledDuts);
            this.cacheLoaded.Set();
        }

        /// <summary>
        /// Runs the job held in the programmers' caches.
        /// </summary>
        public void RunCache(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts)
        {
            this.Run(job, programmers, RunType.Start, disabledDuts);
        }

        /// <summary>
        /// Reads the devices with the job's operations.
        /// </summary>
        public void ReadDevice(IProgrammingJob job, ProgrammerInfoV1[] programmers, int[] disabledDuts)
        {
            this.Run(job, programmers, RunType.Read, disabledDuts);
        }

        #endregion Job operations

        #region Status

        /// <summary>
        /// Tells whether a download to several programmers is running.
        /// </summary>
        public bool IsDownloadInProgress()
        {
            return this.GetDownloadStatus() != null;
        }

        /// <summary>
        /// Gets the progress of the running download; null when there is none.
        /// </summary>
        public UdpDownloadStatus GetDownloadStatus()
        {
            // This is null for the simulated runner, which is built without a status delegate.
            return this.downloadStatus == null ? null : this.downloadStatus();
        }

        /// <summary>
        /// Gets a programmer's status with its sockets' status; null when it does not answer.
        /// </summary>
        public ProgrammerStatusV1 GetProgrammerStatus(ProgrammerInfoV1 programmer, bool cache)
        {
            IProgrammerService service = null;
            try
            {
                service = this.Connect(programmer);
                return service.GetProgrammerStatus(cache, true);
            }
            catch (Exception e)
            {
                Logger.DebugException(string.Format("No status from {0}.", programmer.IpAddress), e);
                return null;
            }
            finally
            {
                // The channel is closed whether the call succeeded or not. A null service means
                // Connect itself failed.
                if (service != null)
                {
                    WcfHelper.Close(service);
                }
            }
        }

        /// <summary>
        /// Sums the sockets' bytes per region and operation, with the longest time a socket spent in it (the sockets
        /// run side by side) and the speed that gives.
        /// </summary>
        public IList<OperationAggregate> AggregateByOperation(DutStatusV1[] dutStatus)
        {
            if (dutStatus == null)
            {
                return new List<OperationAggregate>();
            }

            // Null entries, DutId of 0 or less, and entries without Operations are skipped.
            // Sockets of 1000 bytes in 2 s and 3000 bytes in 4 s give 4000 bytes in 4 s, that is
            // 1000 bytes per second.
            return dutStatus
                .Where(d => d != null && d.DutId > 0 && d.Operations != null)
                .SelectMany(d => d.Operations)
                .GroupBy(o => new { o.RegionIndex, o.OperationIndex })
                .OrderBy(g => g.Key.RegionIndex).ThenBy(g => g.Key.OperationIndex)
                .Select(g =>
                    {
                        var duration = g.Max(o => o.Duration);
                        var bytes = g.Sum(o => o.BytesExecuted);
                        return new OperationAggregate
                            {
                                RegionIndex = g.Key.RegionIndex,
                                OperationIndex = g.Key.OperationIndex,
                                Duration = duration,
                                BytesExecuted = bytes,
                                BytesPerSecond = duration.TotalSeconds > 0 ? (long)(bytes / duration.TotalSeconds) : bytes
                            };
                    })
                .ToList();
        }

        #endregion Status

        #region Helpers

        /// <summary>
        /// Tells each programmer about the job, then sends the data to those that accepted it.
        /// </summary>
        private void Download(IProgrammingJob job, ProgrammerInfoV1[] programmers, RunType runType, int[] disabledDuts)
        {
            // Errors are cleared so that ProgrammerExceptions holds only this download's errors.
            this.ClearExceptions();
            var request = JobRequestV1.FromJob(job, runType, disabledDuts);
            // LoadJob comes first. Programmers that fail it are reported and get no data.
            var ready = this.ForEachProgrammer(programmers, "Job Download Error", service => service.LoadJob(request));
            // Nothing is sent when no programmer accepted the job or the run was cancelled.
            if (ready.Length == 0 || this.cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            Logger.Info("Sending {0} bytes of job {1} to {2}.", request.DataLength, job.JobId, string.Join(", ", ready.Select(p => p.IpAddress)));
            // An opener is passed instead of a stream, so each programmer reads its own
            // JobDataStream from the start.
            var failures = this.sendData(ready.Select(p => p.IpAddress).ToArray(), job.JobId, request.DataLength, () => new JobDataStream(job, this.archiveFactory));
            foreach (var failure in failures)
            {
                // Failures come back keyed by address and are matched to the programmer to be
                // reported.
                var programmer = ready.First(p => p.IpAddress == failure.Key);
                this.Report(programmer, "Job Download Error", failure.Value);
            }
        }

        /// <summary>
        /// Tells each programmer to run the job.
        /// </summary>
        private void Run(IProgrammingJob job, ProgrammerInfoV1[] programmers, RunType runType, int[] disabledDuts)
        {
            this.ClearExceptions();
            var request = JobRequestV1.FromJob(job, runType, disabledDuts);
            this.ForEachProgrammer(programmers, "Job Start Error", service => service.RunJob(request));
        }

        /// <summary>
        /// Calls each programmer at once; reports those that fail.
        /// </summary>
        /// <returns>The programmers that did not fail.</returns>
        private ProgrammerInfoV1[] ForEachProgrammer(ProgrammerInfoV1[] programmers, string errorName, Action<IProgrammerService> action)
        {
            var done = new List<ProgrammerInfoV1>();
            Parallel.ForEach(programmers, programmer =>
                {
                    // Cancellation is checked only before a programmer's call starts, so a running
                    // call is not interrupted. Skipped programmers are neither reported nor
                    // returned.
                    if (this.cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    IProgrammerService service = null;
                    try
                    {
                        service = this.Connect(programmer);
                        action(service);
                        // Bodies run in parallel, so adds to done are made under its lock.
                        lock (done)
                        {
                            done.Add(programmer);
                        }
                    }
                    catch (Exception e)
                    {
                        this.Report(programmer, errorName, e);
                    }
                    finally
                    {
                        if (service != null)
                        {
                            WcfHelper.Close(service);
                        }
                    }
                });

            // Filtering the input keeps the callers' order of programmers, which the parallel
            // completion order does not.
            return programmers.Where(done.Contains).ToArray();
        }

        private IProgrammerService Connect(ProgrammerInfoV1 programmer)
        {
            // Every programmer is reached at port 8080, path /Programmer. The client treats a
            // simulator's host name on its own.
            return this.client.Connect(new EndpointAddress(string.Format("http://{0}:8080/Programmer", programmer.IpAddress)));
        }

        /// <summary>
        /// Keeps a programmer's error in <see cref="ProgrammerExceptions"/> and shows it to the user.
        /// </summary>
        private void Report(ProgrammerInfoV1 programmer, string errorName, Exception error)
        {
            // For an AggregateException, the inner exception's message is shown instead of the
            // wrapper's.
            var message = error is AggregateException ? error.InnerException.Message : error.Message;
            var exception = new ViperException(PresenterErrorCodes.JobCannotStart)
                {
                    ErrorName = errorName,
                    ErrorFrom = programmer.DisplayName,
                    ErrorMessage = string.Format("Programmer {0}: {1}", programmer.IpAddress, message)
                };

            Logger.Warn("{0} on {1}: {2}", errorName, programmer.IpAddress, message);
            lock (this.programmerExceptions)
            {
                this.programmerExceptions.Add(exception);
            }

            // Without a notification helper, the error is still logged and kept in
            // ProgrammerExceptions.
            if (this.notificationHelper != null)
            {
                this.notificationHelper.Notify(exception.ErrorName, exception.ErrorMessage, exception.ErrorCode, exception.ErrorFrom);
            }
        }

        private void ClearExceptions()
        {
            lock (this.programmerExceptions)
            {
                this.programmerExceptions.Clear();
            }
        }

        #endregion Helpers
    }
}

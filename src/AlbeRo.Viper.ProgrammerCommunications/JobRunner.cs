using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Viper.Programmer.Simulator;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerCommunications.CUdp;
using AlbeRo.Viper.ProgrammerCommunications.Udp;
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
            // The server's Send and GetStatus become the runner's delegates, so download progress
            // comes from the running CUdpDataServer.
            return new ProgrammerJobRunner(
                notificationHelper,
                archiveFactory,
                new WcfProgrammerClient(),
                dataServer.Send,
                dataServer.GetStatus,
                cancellationTokenSource);
        }

        /// <summary>
        /// Creates the runner for simulated programmers.
        /// </summary>
        /// <param name="notificationHelper">Reports problems to the user.</param>
        /// <param name="archiveFactory">Reads the job package.</param>
        /// <param name="sender">The sending end of the in-process data channel.</param>
        /// <param name="receiver">The receiving end of the in-process data channel (the same object as the sender: it hands the data to the simulator).</param>
        /// <param name="cancellationTokenSource">Cancels the run.</param>
        /// <param name="flag">Option passed by the callers (they pass false), handed to the simulator client.</param>
        /// <returns>The job runner.</returns>
        public static IJobRunner CreateSimJobRunner(NotificationHelper notificationHelper, IArchiveFactory archiveFactory, ViperLocalData sender, ViperLocalData receiver, CancellationTokenSource cancellationTokenSource, bool flag)
        {
            // With no status delegate, IsDownloadInProgress is always false for simulated
            // programmers.
            return new ProgrammerJobRunner(
                notificationHelper,
                archiveFactory,
                new SimProgrammerClient(new UdpDataClient(), flag),
                (addresses, jobId, length, openData) => SendLocal(sender, addresses, jobId, length, openData),
                null,
                cancellationTokenSource);
        }

        /// <summary>
        /// Hands the data to each simulated programmer at once.
        /// </summary>
        /// <returns>The failure of each programmer that did not get the data, by address.</returns>
        private static IDictionary<string, Exception> SendLocal(IViperDataSender sender, string[] addresses, string jobId, long length, Func<Stream> openData)
        {
            // The parallel bodies share this dictionary, so each write is made under lock
            // (failures).
            var failures = new Dictionary<string, Exception>();
            // ForEach returns only after every address is done. Each body catches its own
            // exception, so one failure does not stop the rest.
            Parallel.ForEach(addresses, address =>
                {
                    try
                    {
                        // Each address opens its own stream, so concurrent sends never share a
                        // read position.
                        using (var data = openData())
                        {
                            sender.SendJobData(address, jobId, length, data);
                        }
                    }
                    catch (Exception e)
                    {
                        lock (failures)
                        {
                            // Failures are keyed by address, so a duplicated address keeps only
                            // the last failure.
                            failures[address] = e;
                        }
                    }
                });

            return failures;
        }
    }
}

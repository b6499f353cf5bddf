using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.WpfPresenter;
using ViperExceptions;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace AlbeRo.Viper.Programmer.Simulator
{
    /// <summary>
    /// The job operations of the simulated programmer: it takes a job (LoadJob), receives its data from the data
    /// channel into its cache (ReceiveJobData), and programs or reads the enabled sockets that hold a device,
    /// one operation after the other, keeping each socket's state, bytes and times in the run metrics. The
    /// metrics keep the state of the job they describe (Caching, Running) once it has ended, with its end time
    /// and completion codes, until the next job or reset; <see cref="IsBusy"/> tells whether a job executes.
    /// </summary>
    public partial class SimulatedProgrammer
    {
        #region Fields

        /// <summary>
        /// The data in the cache (for the job <see cref="CacheJobId"/> names).
        /// </summary>
        private byte[] cacheData = new byte[0];

        #endregion Fields

        #region Job operations

        /// <summary>
        /// Takes a job whose data comes next over the data channel: into the cache, or to program at once (RunType Run).
        /// </summary>
        /// <param name="request">The job.</param>
        public void LoadJob(JobRequestV1 request)
        {
            lock (this.SyncRoot)
            {
                this.CheckNotBusy();
                this.Job = request;
                // Busy stays set until the data has arrived (and, for Run, until the job ends), so
                // no other job can load or run meanwhile. ReceiveJobData accepts data only while
                // it is set.
                this.Busy = true;
                this.CacheStatus = NewStatus(true);
                this.CacheStatus.State = ProgrammerState.Caching;
                this.CacheStatus.StartTime = this.Now;
                // For RunType Run the data goes straight to execution, so the cache keeps the job
                // it holds. Otherwise the cache is emptied first, so a failed download leaves no
                // job in it.
                if (request.RunType != RunType.Run)
                {
                    this.CacheJobId = string.Empty;
                    this.cacheData = new byte[0];
                }

                // The fresh CacheStatus starts with default socket states, and this fills in the
                // adapters and device states.
                this.RefreshSockets(null, false);
            }

            this.Log("Job {0} ({1}) loading for {2}, {3} bytes", request.JobId, request.JobName, request.RunType, request.DataLength);
        }

        /// <summary>
        /// Runs a job: from the cache, which must hold it (RunType Start), or reading the devices (RunType Read).
        /// </summary>
        /// <param name="request">The job.</param>
        public void RunJob(JobRequestV1 request)
        {
            byte[] data;
            lock (this.SyncRoot)
            {
                this.CheckNotBusy();
                // A Read job reads the devices and needs no cached data. Any other job must be the
                // one whose data was last received in full.
                if (request.RunType != RunType.Read && request.JobId != this.CacheJobId)
                {
                    throw new FaultException(string.Format("The cache of {0} does not hold job {1}.", this.Address, request.JobId));
                }

                this.Job = request;
                this.Busy = true;
                data = this.cacheData;
            }

            this.StartExecution(request, data);
        }

        /// <summary>
        /// Receives the data of the job given to <see cref="LoadJob"/> (called by the data channel: ViperLocalData
        /// in-process, TcpDataReceiver in the programmer stand-in). Returns once the data is in the cache.
        /// </summary>
        /// <param name="jobId">The job's id.</param>
        /// <param name="length">Bytes to receive.</param>
        /// <param name="data">The data.</param>
        public void ReceiveJobData(string jobId, long length, Stream data)
        {
            var request = this.Job as JobRequestV1;
            // Data is accepted only for the job LoadJob took, and only while that job still holds
            // the programmer.
            if (request == null || request.JobId != jobId || !this.Busy)
            {
                throw new InvalidOperationException(string.Format("Programmer {0} expects no data for job {1}.", this.Address, jobId));
            }

            var received = new byte[length];
            long count = 0;
            try
            {
                // A stream may return fewer bytes than asked, so reading goes on in chunks of at
                // most 64 KiB until length bytes are in.
                while (count < length)
                {
                    var read = data.Read(received, (int)count, (int)Math.Min(64 * 1024, length - count));
                    if (read <= 0)
                    {
                        throw new EndOfStreamException(string.Format("The job data ended after {0} of {1} bytes.", count, length));
                    }

                    count += read;
                    lock (this.SyncRoot)
                    {
                        this.CacheStatus.TotalBytes = count;
                        var seconds = (this.Now - this.CacheStatus.StartTime).TotalSeconds;
                        // Megabytes (2^20 bytes) per second since the StartTime LoadJob set, so
                        // any wait before the data arrives counts. For example, 2,097,152 bytes
                        // after 2 s give 1.0.
                        this.CacheStatus.NetworkSpeed = seconds > 0 ? count / seconds / 0x100000 : 0;
                    }
                }
            }
            catch (Exception e)
            {
                lock (this.SyncRoot)
                {
                    // Any failure ends the download. The cache status shows NotRunning with a
                    // lost-connection error, Busy is cleared so a new job can load, and the
                    // exception goes back to the data channel.
                    this.CacheStatus.State = ProgrammerState.NotRunning;
                    this.CacheStatus.EndTime = this.Now;
                    this.CacheStatus.Errors = new[] { this.Fault(ViperException.GetErrorCodeValue(PresenterErrorCodes.LostConnection), "Download Error", e.Message) };
                    this.Busy = false;
                }

                this.Log("Job {0} download failed: {1}", jobId, e.Message);
                throw;
            }

            lock (this.SyncRoot)
            {
                this.CacheStatus.EndTime = this.Now;
                // The cache takes the job only once every byte is in. For Run, Busy stays set so
                // no other job can start before StartExecution.
                if (request.RunType != RunType.Run)
                {
                    this.cacheData = received;
                    this.CacheJobId = jobId;
                    this.Busy = false;
                }
            }

            this.Log("Job {0}: {1} bytes received", jobId, length);
            if (request.RunType == RunType.Run)
            {
                this.StartExecution(request, received);
            }
        }

        #endregion Job operations

        #region Execution

        /// <summary>
        /// Resets the run metrics, marks the sockets that take part busy and runs the job on a background thread.
        /// </summary>
        private void StartExecution(JobRequestV1 request, byte[] data)
        {
            int[] sockets;
            lock (this.SyncRoot)
            {
                // A new RunStatus drops the previous job's metrics. RefreshSockets then fills in
                // its adapters and device states.
                this.RunStatus = NewStatus(false);
                this.RefreshSockets(null, false);
                this.RunStatus.State = ProgrammerState.Running;
                this.RunStatus.StartTime = this.Now;
                // Only sockets that hold a device and are not disabled take part. The others keep
                // the state RefreshSockets gives them.
                sockets = Enumerable.Range(1, SocketCount)
                    .Where(s => this.DevicePresent[s] && !request.DisabledDuts.Contains(s))
                    .ToArray();
                foreach (var socket in sockets)
                {
                    this.RunStatus.DutStatus[socket].DutState = DutState.Busy;
                }
            }

            this.Log("Job {0}: {1} on sockets {2}", request.JobId, request.RunType, string.Join(",", sockets));
            // A background thread does not keep the process alive, and the service call returns as
            // soon as the job has started.
            new Thread(() => this.Execute(request, data, sockets)) { IsBackground = true, Name = "Simulated job " + this.Address }.Start();
        }

        /// <summary>
        /// Runs the pre-region operations, each operation of each range on every socket, and the post-region
        /// operations, then reports each socket's result.
        /// </summary>
        private void Execute(JobRequestV1 request, byte[] data, int[] sockets)
        {
            var halted = false;
            // The handler only sets a flag that the loop checks. It runs on the thread that called
            // SystemHalt.
            EventHandler onHalt = (sender, e) => halted = true;
            this.Halted += onHalt;
            var faults = new List<ViperFault>();
            var failed = new HashSet<int>();
            try
            {
                this.Pause(sockets, d => d.PreRegion);

                long offset = 0;
                foreach (var range in request.Ranges)
                {
                    foreach (var operation in range.OperationIndexes)
                    {
                        // A halt is only noticed here, before each operation, so an operation
                        // already under way completes on all its sockets.
                        if (halted)
                        {
                            break;
                        }

                        var start = this.Now;
                        foreach (var socket in sockets.Where(s => !failed.Contains(s)))
                        {
                            try
                            {
                                // The offset is passed by value, so each operation of a range
                                // starts again at the range's first data byte. A range that reads
                                // the device, or a Read job, reads back and does not use the data.
                                this.ExecuteOperation(socket, range, range.ReadsDevice || request.RunType == RunType.Read, data, offset);
                            }
                            catch (Exception e)
                            {
                                // Any exception on one socket drops only that socket from the
                                // remaining operations and reports it as the IC-removed error.
                                // This includes a read from a socket whose device was taken out,
                                // or job data too short for the blocks.
                                failed.Add(socket);
                                faults.Add(this.Fault(ViperException.GetErrorCodeValue(ErrorCodes.IcWasRemovedDuringOperation), "Programming Error", string.Format("DUT {0}: {1}", socket, e.Message)));
                            }
                        }

                        // The sleep runs once per operation for all sockets together. Every socket
                        // that has not failed records the same duration, which covers the socket
                        // work and this sleep.
                        Thread.Sleep(OperationTime(range.DataLength));
                        var duration = this.Now - start;
                        lock (this.SyncRoot)
                        {
                            foreach (var socket in sockets.Where(s => !failed.Contains(s)))
                            {
                                this.RunStatus.DutStatus[socket].Operations.Add(new OperationStatus { RegionIndex = range.RegionIndex, OperationIndex = operation, Duration = duration, BytesExecuted = range.DataLength });
                            }
                        }
                    }

                    // The data offset moves by the range's DataLength, not by its block lengths,
                    // so the ranges' data follow each other in request order.
                    offset += range.DataLength;
                    lock (this.SyncRoot)
                    {
                        this.RunStatus.TotalBytes += range.DataLength;
                    }
                }

                this.Pause(sockets, d => d.PostRegion);
            }
            finally
            {
                // Unsubscribed first, so a later halt no longer touches this job's flag. Being in
                // finally, Busy is cleared even when the job throws.
                this.Halted -= onHalt;
                lock (this.SyncRoot)
                {
                    foreach (var socket in sockets)
                    {
                        // After a halt every socket that took part returns to Idle, even one that
                        // had already failed. Without a halt, a socket that failed any operation
                        // ends as Fail and the others end as Pass.
                        this.RunStatus.DutStatus[socket].DutState = halted ? DutState.Idle : failed.Contains(socket) ? DutState.Fail : DutState.Pass;
                    }

                    if (halted)
                    {
                        faults.Add(this.Fault(ViperException.GetErrorCodeValue(PresenterErrorCodes.UnknownError), "Programmer Halted", string.Format("Job {0} was halted.", request.JobId)));
                    }
                    else
                    {
                        // A job that ran to the end reports DutPass for each passing socket and
                        // ProgrammingJobComplete for every socket, failed ones included. A halted
                        // job reports only the halt.
                        foreach (var socket in sockets.Where(s => !failed.Contains(s)))
                        {
                            faults.Add(this.Fault(ViperException.GetErrorCodeValue(ErrorCodes.DutPass), "DUT Pass", string.Format("DUT {0} passed.", socket)));
                        }

                        foreach (var socket in sockets)
                        {
                            faults.Add(this.Fault(ViperException.GetErrorCodeValue(ErrorCodes.ProgrammingJobComplete), "Job Complete", string.Format("DUT {0} done.", socket)));
                        }
                    }

                    this.RunStatus.Errors = faults.ToArray();
                    this.RunStatus.EndTime = this.Now;
                    // Busy is cleared after the end time and codes are set, so a status read once
                    // IsBusy is false sees them.
                    this.Busy = false;
                }

                this.Log("Job {0}: {1} done, {2} socket(s) failed", request.JobId, request.RunType, failed.Count);
            }
        }

        /// <summary>
        /// Writes the range's data into the device in the socket, or reads it back for an operation that reads.
        /// </summary>
        private void ExecuteOperation(int socket, JobRangeV1 range, bool read, byte[] data, long offset)
        {
            foreach (var block in range.Blocks)
            {
                if (read)
                {
                    this.ReadDeviceMemory(socket, range.RegionIndex, block.StartAddress, block.ByteLength);
                }
                else
                {
                    var bytes = new byte[block.ByteLength];
                    // This throws when the job data is shorter than the offset plus the block
                    // length. Execute records that as a failure of this socket.
                    Array.Copy(data, offset, bytes, 0, block.ByteLength);
                    this.WriteDevice(socket, range.RegionIndex, block.StartAddress, bytes);
                }

                offset += block.ByteLength;
            }
        }

        /// <summary>
        /// Spends the time of the pre- or post-region operations and records it on each socket.
        /// </summary>
        private void Pause(int[] sockets, Func<DutStatusV1, RegionStatus> region)
        {
            // The pre- and post-region take the same fixed 20 ms on every socket.
            var time = TimeSpan.FromMilliseconds(20);
            Thread.Sleep(time);
            lock (this.SyncRoot)
            {
                foreach (var socket in sockets)
                {
                    region(this.RunStatus.DutStatus[socket]).Duration = time;
                }
            }
        }

        /// <summary>
        /// The time one operation takes: 100 ms plus 1 ms per 10 kB, at most 300 ms.
        /// </summary>
        private static TimeSpan OperationTime(long bytes)
        {
            // Integer division: 9,999 bytes give 100 ms, 500,000 bytes give 150 ms, and from
            // 2,000,000 bytes on the time stays at 300 ms.
            return TimeSpan.FromMilliseconds(Math.Min(300, 100 + (bytes / 10000)));
        }

        /// <summary>
        /// A fault (error or completion code) from this programmer.
        /// </summary>
        private ViperFault Fault(int code, string name, string message)
        {
            return new ViperFault { ErrorCode = code, ErrorName = name, ErrorFrom = this.Address, ErrorMessage = message };
        }

        /// <summary>
        /// Fails when a job executes.
        /// </summary>
        private void CheckNotBusy()
        {
            if (this.Busy)
            {
                throw new FaultException(string.Format("Programmer {0} is busy.", this.Address));
            }
        }

        #endregion Execution
    }
}

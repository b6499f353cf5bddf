using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// What a programmer needs to run a job (IProgrammerService.LoadJob / RunJob). The job's data itself goes
    /// over the data channel: the bytes of every block of every range, in order.
    /// </summary>
    [DataContract]
    public class JobRequestV1
    {
        /// <summary>
        /// Creates an empty request.
        /// </summary>
        public JobRequestV1()
        {
            // Both lists start non-null so that DataLength works on a request built field by
            // field. DataContractSerializer does not run this constructor when deserialising.
            this.DisabledDuts = new int[0];
            this.Ranges = new List<JobRangeV1>();
        }

        /// <summary>
        /// The job's id; the cache keeps it (LoadJobDescription).
        /// </summary>
        [DataMember]
        public string JobId { get; set; }

        /// <summary>
        /// The job's name, for the programmer's log.
        /// </summary>
        [DataMember]
        public string JobName { get; set; }

        /// <summary>
        /// How the job is run.
        /// </summary>
        [DataMember]
        public RunType RunType { get; set; }

        /// <summary>
        /// Socket numbers (1-based) not to program.
        /// </summary>
        [DataMember]
        public int[] DisabledDuts { get; set; }

        /// <summary>
        /// The job's ranges, in the order their data is sent.
        /// </summary>
        [DataMember]
        public List<JobRangeV1> Ranges { get; set; }

        /// <summary>
        /// Bytes of data sent over the data channel.
        /// </summary>
        public long DataLength
        {
            // Sums the block lengths of all ranges. For example, blocks of 256 and 512 in one
            // range and 1024 in another give 1792. A null Ranges throws. Enumerable.Sum over long
            // is checked and throws on overflow.
            get { return this.Ranges.Sum(r => r.DataLength); }
        }

        /// <summary>
        /// Describes a job for a programmer.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="runType">How it is run.</param>
        /// <param name="disabledDuts">Socket numbers (1-based) not to program.</param>
        /// <returns>The request.</returns>
        public static JobRequestV1 FromJob(IProgrammingJob job, RunType runType, int[] disabledDuts)
        {
            // A null disabledDuts becomes an empty array, which means no socket is disabled.
            var request = new JobRequestV1
                {
                    JobId = job.JobId,
                    JobName = job.Name,
                    RunType = runType,
                    DisabledDuts = disabledDuts ?? new int[0]
                };

            // Ranges keep the job's order, which is the order their data is streamed. Reordering
            // them would break the match with the data channel.
            foreach (var range in job.Ranges)
            {
                // The enabled operation indexes point into this region's list, and an index
                // outside it throws.
                var operations = job.Driver.MemoryRegions[range.MemoryRegionIndex].Operations;
                // ReadsDevice is true when any enabled operation implements IProduceData, and
                // false when no operation is enabled. A block address is the range start plus the
                // sub-range offset, e.g. 0x1000 + 0x200 = 0x1200.
                request.Ranges.Add(new JobRangeV1
                    {
                        RegionIndex = range.MemoryRegionIndex,
                        OperationIndexes = range.EnabledOperationIndexes.ToList(),
                        ReadsDevice = range.EnabledOperationIndexes.Select(i => operations[i]).Any(o => o is IProduceData),
                        Blocks = range.SubRangeIndexes.Select(s => new JobBlockV1 { StartAddress = range.StartByteOffset + s.FileOffset, ByteLength = s.ByteLength }).ToList()
                    });
            }

            return request;
        }
    }

    /// <summary>
    /// One range of a job: where its data goes in a memory region and which operations run on it.
    /// </summary>
    [DataContract]
    public class JobRangeV1
    {
        /// <summary>
        /// Creates an empty range.
        /// </summary>
        public JobRangeV1()
        {
            // Starts non-null so that DataLength is 0 for a new range.
            this.OperationIndexes = new List<int>();
            this.Blocks = new List<JobBlockV1>();
        }

        /// <summary>
        /// Index of the memory region.
        /// </summary>
        [DataMember]
        public int RegionIndex { get; set; }

        /// <summary>
        /// Indexes of the region's operations run on the range, in order.
        /// </summary>
        [DataMember]
        public List<int> OperationIndexes { get; set; }

        /// <summary>
        /// True when the operations read the device rather than write it.
        /// </summary>
        [DataMember]
        public bool ReadsDevice { get; set; }

        /// <summary>
        /// The non-blank pieces of the range, in the order their data is sent.
        /// </summary>
        [DataMember]
        public List<JobBlockV1> Blocks { get; set; }

        /// <summary>
        /// Bytes of data of the range.
        /// </summary>
        public long DataLength
        {
            // An empty Blocks list gives 0.
            get { return this.Blocks.Sum(b => b.ByteLength); }
        }
    }

    /// <summary>
    /// A non-blank piece of a range.
    /// </summary>
    [DataContract]
    public class JobBlockV1
    {
        /// <summary>
        /// Address of the piece in its memory region.
        /// </summary>
        [DataMember]
        public long StartAddress { get; set; }

        /// <summary>
        /// Length of the piece in bytes.
        /// </summary>
        [DataMember]
        public long ByteLength { get; set; }
    }
}

/*
 * Builds one fixed programming job whose driver, region and operations all live in memory, so
 * views can show a job without a real device. The presenter's constructor stores the result of
 * CreateMockJob as its selected job. That job wraps a MockDriver with a single MockRegion listing
 * three operations, and the job's only range points at region 0 and enables those operations by
 * their positions. Each call to CreateMockJob makes a new job and a new driver, so callers never
 * share the job or the driver.
 */
using System;
using System.Collections.Generic;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.WpfPresenter.DesignData
{
    /// <summary>
    /// A job with known properties (design data, and the Job Creator's debug "mock job"):
    /// one 4 MiB region with erase, program and verify, and one range over its first 64 KiB.
    /// </summary>
    [CLSCompliant(false)]
    public class MockJobPresenter : SingleJobPresenter
    {
        /// <summary>
        /// Creates the presenter holding the mock job.
        /// </summary>
        public MockJobPresenter()
        {
            this.SelectedJob = CreateMockJob();
        }

        /// <summary>
        /// Builds the mock job.
        /// </summary>
        public static IProgrammingJob CreateMockJob()
        {
            var job = new ProgrammingJob(new MockDriver());
            job.Name = "Mock Job";
            // The constant id and Modified date make every mock job look the same, whenever and
            // however often it is built.
            job.JobId = "00000000-0000-0000-0000-000000000001";
            job.Description = "A job with known properties.";
            job.Keywords = "mock";
            job.Notes = "Operator notes of the mock job.";
            job.FilePath = string.Empty;
            job.Modified = new DateTime(2001, 1, 1, 18, 0, 0);
            // The range covers bytes 0x0 to 0xFFFF of region 0: 65,536 bytes, which is 128 slices
            // of 0x200, 16 blocks of SubRangeMinSize 0x1000, and 1/64 of the region. Indexes 0, 1
            // and 2 are positions in MockRegion.Operations.
            job.Ranges.Add(new MemoryRange
            {
                MemoryRegionIndex = 0,
                StartByteOffset = 0,
                ByteLength = 0x10000,
                FileStart = 0,
                UserDataPath = string.Empty,
                UserChecksum = string.Empty,
                JobDataLocation = string.Empty,
                EnabledOperationIndexes = new List<int> { 0, 1, 2 },
                SubRangeIndexes = new List<MemorySubRange>()
            });

            return job;
        }

        /// <summary>
        /// The mock job's driver.
        /// </summary>
        private class MockDriver : IDriver
        {
            private readonly Manufacturer manufacturer = new Manufacturer { Name = "AlbeRo" };
            /// <summary>
            /// The driver has only one region, so MemoryRegionIndex 0 is the only index a range of
            /// this job can use.
            /// </summary>
            private readonly IList<IMemoryRegion> memoryRegions = new List<IMemoryRegion> { new MockRegion() };
            private readonly IList<IRun> preRegionOperations = new List<IRun>();
            private readonly IList<IRun> postRegionOperations = new List<IRun>();
            private readonly IList<DriverInput> inputs = new List<DriverInput>();
            private readonly AlgoVersioning algoVersioning = new AlgoVersioning();

            public ulong DriverId { get { return 0x0001000100010001UL; } }

            public string Name { get { return "Mock eMMC"; } }

            public string DriverFeature { get { return "eMMC programming"; } }

            public Manufacturer Manufacturer { get { return this.manufacturer; } }

            /// <summary>
            /// DeviceMenuName and AdapterId are the only settable driver properties. Every other
            /// property returns a fixed value.
            /// </summary>
            public string DeviceMenuName { get; set; } = "MOCK-EMMC-4G";

            public string DevicePackage { get { return "BGA153"; } }

            public uint AdapterId { get; set; } = 1;

            public ReleaseStatus ReleaseStatus { get { return ReleaseStatus.Development; } }

            public AlgoVersioning AlgoVersioning { get { return this.algoVersioning; } }

            public string FootNotes { get { return "Important: this is a mock device."; } }

            public IList<IMemoryRegion> MemoryRegions { get { return this.memoryRegions; } }

            public IList<IRun> PreRegionOperations { get { return this.preRegionOperations; } }

            public IList<IRun> PostRegionOperations { get { return this.postRegionOperations; } }

            public IList<DriverInput> Inputs { get { return this.inputs; } }

            public void InitOnce()
            {
            }

            public string GetFullDriverIdentifier()
            {
                // With the default values this returns "AlbeRo MOCK-EMMC-4G BGA153 Mock eMMC".
                // Setting DeviceMenuName changes the second word.
                return string.Format("{0} {1} {2} {3}", this.Manufacturer.Name, this.DeviceMenuName, this.DevicePackage, this.Name);
            }
        }

        /// <summary>
        /// The mock driver's region.
        /// </summary>
        private class MockRegion : IMemoryRegion
        {
            /// <summary>
            /// The order of this list matters: the range's EnabledOperationIndexes select Erase,
            /// Program and Verify by position, so reordering or inserting entries changes which
            /// operations the mock range enables.
            /// </summary>
            private readonly IList<ISliceOperation> operations = new List<ISliceOperation>
            {
                new MockOperation("Erase"),
                new MockOperation("Program"),
                new MockOperation("Verify")
            };

            public string Name { get { return "User Area"; } }

            /// <summary>
            /// 0x400000 bytes is 4,194,304 bytes (4 MiB). Split into 0x200-byte (512-byte) slices,
            /// that gives 8,192 slices.
            /// </summary>
            public long ByteLength { get { return 0x400000; } }

            public long SliceSizeBytes { get { return 0x200; } }

            public byte BlankState { get { return 0xFF; } }

            public long SubRangeMinSize { get { return 0x1000; } }

            public bool SingleImagePerRegion { get { return false; } }

            public long MemoryMapOffset { get { return 0; } }

            public IList<ISliceOperation> Operations { get { return this.operations; } }
        }

        /// <summary>
        /// An operation of the mock region.
        /// </summary>
        private class MockOperation : ISliceOperation
        {
            public MockOperation(string name)
            {
                this.Name = name;
            }

            public string Name { get; private set; }
        }
    }
}

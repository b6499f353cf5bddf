using System.Collections.Generic;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// One image placed in a memory region of a job: where it goes in the region, which part of which file,
    /// the operations run on it and, once packaged, the non-blank pieces stored in the job package.
    /// </summary>
    public class MemoryRange
    {
        /// <summary>Creates an empty range.</summary>
        public MemoryRange()
        {
            // Both lists start empty rather than null. A new range therefore runs no operations
            // and has no stored pieces.
            this.EnabledOperationIndexes = new List<int>();
            this.SubRangeIndexes = new List<MemorySubRange>();
        }

        /// <summary>Image file the user chose.</summary>
        public string UserDataPath { get; set; }

        /// <summary>Checksum the user entered or computed for the range.</summary>
        public string UserChecksum { get; set; }

        /// <summary>Index of the region in the driver's MemoryRegions.</summary>
        public int MemoryRegionIndex { get; set; }

        /// <summary>Start of the range in the region, in bytes.</summary>
        public long StartByteOffset { get; set; }

        /// <summary>Length of the range in bytes.</summary>
        public long ByteLength { get; set; }

        /// <summary>Indexes of the region operations run on the range.</summary>
        public List<int> EnabledOperationIndexes { get; set; }

        /// <summary>Where the range's data is: the image file, or the job package once saved.</summary>
        public string JobDataLocation { get; set; }

        /// <summary>Offset in the image file where the range's data starts.</summary>
        public long FileStart { get; set; }

        /// <summary>Whether the range is padded with the fill value.</summary>
        public bool Fill { get; set; }

        /// <summary>Number of fill bytes.</summary>
        public long FillLength { get; set; }

        /// <summary>Whether the data is stored in the job package (sub-range files) rather than in UserDataPath.</summary>
        public bool IsJobPackage { get; set; }

        /// <summary>Non-blank pieces of the range, each stored as a file.</summary>
        public List<MemorySubRange> SubRangeIndexes { get; set; }
    }

    /// <summary>
    /// A non-blank piece of a memory range, stored as its own data file.
    /// </summary>
    public class MemorySubRange
    {
        /// <summary>Creates an empty sub-range (for XML).</summary>
        public MemorySubRange()
        {
        }

        /// <summary>Creates a sub-range.</summary>
        /// <param name="dataFile">File holding the piece's bytes.</param>
        /// <param name="rangeStartByteOffset">Start of the owning range in its region.</param>
        /// <param name="fileOffset">Offset of the piece from the start of the range's data.</param>
        /// <param name="byteLength">Length of the piece.</param>
        /// <param name="index">Index of the piece in its range.</param>
        public MemorySubRange(string dataFile, long rangeStartByteOffset, long fileOffset, long byteLength, int index)
        {
            // MemoryRegionIndex and MemoryRangeIndex are not set here. They stay 0 until the
            // caller assigns them, which also holds for the parameterless constructor.
            this.DataFile = dataFile;
            this.RangeStartByteOffset = rangeStartByteOffset;
            this.FileOffset = fileOffset;
            this.ByteLength = byteLength;
            // Index counts pieces within one range only, so it repeats across ranges.
            this.Index = index;
        }

        /// <summary>File holding the piece's bytes (a temporary file, or its entry name in the job package).</summary>
        public string DataFile { get; set; }

        /// <summary>Start of the owning range in its region.</summary>
        public long RangeStartByteOffset { get; set; }

        /// <summary>Offset of the piece from the start of the range's data.</summary>
        public long FileOffset { get; set; }

        /// <summary>Length of the piece in bytes.</summary>
        public long ByteLength { get; set; }

        /// <summary>Index of the piece in its range.</summary>
        public int Index { get; set; }

        /// <summary>Index of the region of the owning range.</summary>
        public int MemoryRegionIndex { get; set; }

        /// <summary>Index of the owning range in its region.</summary>
        public int MemoryRangeIndex { get; set; }
    }
}

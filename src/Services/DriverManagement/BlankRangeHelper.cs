using System;
using System.Collections.Generic;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Finds the runs of non-blank data in an image file.
    /// </summary>
    public class BlankRangeHelper
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlankRangeHelper"/> class.
        /// </summary>
        /// <param name="filePath">The image file.</param>
        /// <param name="blankState">The value of an erased byte.</param>
        /// <param name="minSubRegionSize">The shortest blank gap that splits two runs.</param>
        /// <param name="fileStartOffset">The first byte of the file to scan.</param>
        /// <param name="fileLoadLength">The number of bytes to scan.</param>
        public BlankRangeHelper(string filePath, byte blankState, long minSubRegionSize, long fileStartOffset, long fileLoadLength)
        {
            this.FilePath = filePath;
            this.BlankState = blankState;
            this.MinSubRegionSize = minSubRegionSize;
            this.FileStartOffset = fileStartOffset;
            this.FileLoadLength = fileLoadLength;
            this.TrimmedNonBlankRunList = new List<Run>();
        }

        /// <summary>
        /// Gets the image file.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets the value of an erased byte.
        /// </summary>
        public byte BlankState { get; private set; }

        /// <summary>
        /// Gets the shortest blank gap that splits two runs.
        /// </summary>
        public long MinSubRegionSize { get; private set; }

        /// <summary>
        /// Gets the first byte of the file to scan.
        /// </summary>
        public long FileStartOffset { get; private set; }

        /// <summary>
        /// Gets the number of bytes to scan.
        /// </summary>
        public long FileLoadLength { get; private set; }

        /// <summary>
        /// Gets the non-blank runs after <see cref="TrimBlankRuns"/>.
        /// </summary>
        public IList<Run> TrimmedNonBlankRunList { get; private set; }

        /// <summary>
        /// Scans the file for non-blank runs.
        /// </summary>
        public void ScanFile()
        {
            throw new NotImplementedException("Issue #4: BlankRangeHelper.ScanFile");
        }

        /// <summary>
        /// Joins runs separated by blank gaps shorter than <see cref="MinSubRegionSize"/>.
        /// </summary>
        public void TrimBlankRuns()
        {
            throw new NotImplementedException("Issue #4: BlankRangeHelper.TrimBlankRuns");
        }

        /// <summary>
        /// A run of non-blank bytes in the file.
        /// </summary>
        public class Run
        {
            /// <summary>
            /// Gets or sets the file offset of the run's first byte.
            /// </summary>
            public ulong StartOffset { get; set; }

            /// <summary>
            /// Gets or sets the file offset of the run's last byte.
            /// </summary>
            public ulong EndOffset { get; set; }

            /// <summary>
            /// Gets the number of bytes in the run.
            /// </summary>
            public long Length
            {
                get { return (long)(this.EndOffset - this.StartOffset) + 1; }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;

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
            // The run lists are created once and cleared by each scan or trim, so one instance can
            // be scanned again.
            this.FilePath = filePath;
            this.BlankState = blankState;
            this.MinSubRegionSize = minSubRegionSize;
            this.FileStartOffset = fileStartOffset;
            this.FileLoadLength = fileLoadLength;
            this.NonBlankRunList = new List<Run>();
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
        /// Gets the exact non-blank runs found by <see cref="ScanFile"/>.
        /// </summary>
        public IList<Run> NonBlankRunList { get; private set; }

        /// <summary>
        /// Gets the non-blank runs after <see cref="TrimBlankRuns"/>.
        /// </summary>
        public IList<Run> TrimmedNonBlankRunList { get; private set; }

        /// <summary>
        /// Scans the scanned part of the file (clipped to the file's end) for runs of bytes other than
        /// <see cref="BlankState"/>; fills <see cref="NonBlankRunList"/>.
        /// </summary>
        public void ScanFile()
        {
            // Cleared first so a second scan does not append to the first one's runs.
            this.NonBlankRunList.Clear();
            using (var file = new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The end is exclusive and clipped to the file. A start at or past the file's end
                // scans nothing and leaves the list empty.
                long end = Math.Min(file.Length, this.FileStartOffset + this.FileLoadLength);
                long position = this.FileStartOffset;
                file.Seek(position, SeekOrigin.Begin);

                // A run can span two buffer reads, because runStart and position carry over
                // between them.
                var buffer = new byte[1024 * 1024];
                // -1 means "not inside a run"; any value of 0 or more is the file offset where the
                // open run began.
                long runStart = -1;
                while (position < end)
                {
                    // The cast is in range because the count never exceeds the buffer length.
                    int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, end - position));
                    // Stops if the file ends early (e.g. it shrank after Length was read);
                    // otherwise the loop would never end.
                    if (read <= 0)
                    {
                        break;
                    }

                    for (int i = 0; i < read; i++, position++)
                    {
                        bool blank = buffer[i] == this.BlankState;
                        if (!blank && runStart < 0)
                        {
                            runStart = position;
                        }
                        else if (blank && runStart >= 0)
                        {
                            // EndOffset is inclusive: the byte before the first blank. Example:
                            // blank 0xFF and bytes FF 01 02 FF FF 03 give runs [1,2] and [5,5].
                            this.NonBlankRunList.Add(new Run { StartOffset = (ulong)runStart, EndOffset = (ulong)(position - 1) });
                            runStart = -1;
                        }
                    }
                }

                // A run still open at the end reaches the last scanned byte.
                if (runStart >= 0)
                {
                    this.NonBlankRunList.Add(new Run { StartOffset = (ulong)runStart, EndOffset = (ulong)(position - 1) });
                }
            }
        }

        /// <summary>
        /// Widens each run found by <see cref="ScanFile"/> to whole blocks of <see cref="MinSubRegionSize"/>
        /// (counted from <see cref="FileStartOffset"/>, clipped to <see cref="FileStartOffset"/> + <see cref="FileLoadLength"/>,
        /// which may reach past the file's end into the 4 KiB padding the caller rounds to) and joins runs that then
        /// touch, i.e. that were separated by less than one block of blank bytes; fills <see cref="TrimmedNonBlankRunList"/>.
        /// </summary>
        public void TrimBlankRuns()
        {
            this.TrimmedNonBlankRunList.Clear();
            // At least 1, so a zero or negative size never divides by zero. With block 1 the runs
            // come out as found, since scanned runs are always split by a blank.
            long block = Math.Max(1, this.MinSubRegionSize);
            long scanEnd = this.FileStartOffset + this.FileLoadLength - 1;
            if (this.NonBlankRunList.Count > 0)
            {
                scanEnd = Math.Max(scanEnd, (long)this.NonBlankRunList[this.NonBlankRunList.Count - 1].EndOffset);
            }

            Run current = null;
            foreach (var run in this.NonBlankRunList)
            {
                // Blocks are counted from FileStartOffset, not from file offset 0.
                long start = this.FileStartOffset + ((((long)run.StartOffset - this.FileStartOffset) / block) * block);
                // Example: FileStartOffset 0x100, block 0x1000, run [0x1234,0x1300] widens to
                // [0x1100,0x20FF].
                long end = this.FileStartOffset + (((((long)run.EndOffset - this.FileStartOffset) / block) + 1) * block) - 1;
                // Keeps the last block from passing the requested scan length.
                end = Math.Min(end, scanEnd);

                // The +1 also joins runs that only touch. ScanFile yields runs in ascending order,
                // so only the last merged run needs checking.
                if (current != null && start <= (long)current.EndOffset + 1)
                {
                    current.EndOffset = (ulong)Math.Max((long)current.EndOffset, end);
                }
                else
                {
                    current = new Run { StartOffset = (ulong)start, EndOffset = (ulong)end };
                    this.TrimmedNonBlankRunList.Add(current);
                }
            }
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
                // Both ends are inclusive, so a one-byte run has Length 1.
                get { return (long)(this.EndOffset - this.StartOffset) + 1; }
            }
        }
    }
}

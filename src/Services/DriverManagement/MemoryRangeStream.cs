using System;
using System.IO;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Reads the bytes of a memory sub-range out of a job package.
    /// </summary>
    public class MemoryRangeStream : Stream
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryRangeStream"/> class.
        /// </summary>
        /// <param name="range">The memory range, whose data lives in a job package.</param>
        /// <param name="subRange">The sub-range to read.</param>
        /// <param name="archiveFactory">Opens the job package.</param>
        /// <param name="maxRead">The largest read, in bytes.</param>
        public MemoryRangeStream(MemoryRange range, MemorySubRange subRange, IArchiveFactory archiveFactory, int maxRead)
        {
            this.Range = range;
            this.SubRange = subRange;
            this.ArchiveFactory = archiveFactory;
            this.MaxRead = maxRead;
        }

        /// <summary>
        /// Gets the memory range.
        /// </summary>
        public MemoryRange Range { get; private set; }

        /// <summary>
        /// Gets the sub-range read.
        /// </summary>
        public MemorySubRange SubRange { get; private set; }

        /// <summary>
        /// Gets the archive factory that opens the job package.
        /// </summary>
        public IArchiveFactory ArchiveFactory { get; private set; }

        /// <summary>
        /// Gets the largest read, in bytes.
        /// </summary>
        public int MaxRead { get; private set; }

        /// <inheritdoc />
        public override bool CanRead
        {
            get { return true; }
        }

        /// <inheritdoc />
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <inheritdoc />
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <inheritdoc />
        public override void Flush()
        {
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException("Issue #4: MemoryRangeStream.Read");
        }

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}

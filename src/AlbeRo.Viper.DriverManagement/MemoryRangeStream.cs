using System;
using System.IO;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Reads the bytes of a memory sub-range out of a job package (or, for a range not yet packaged,
    /// from the sub-range's data file or the user's image file).
    /// </summary>
    public class MemoryRangeStream : Stream
    {
        #region Members

        private ArchiveFile archive;

        private Stream source;

        private long remaining;

        #endregion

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
            // This counts down from the sub-range length. Reads stop at zero even when the source
            // has more bytes, such as the rest of a whole user image file.
            this.remaining = subRange.ByteLength;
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
            // The source opens lazily on the first read, so constructing the stream touches no
            // files.
            if (this.source == null)
            {
                this.Open();
            }

            // The read is the smallest of count, MaxRead (zero or less means no limit) and the
            // bytes left. Example: count 65536, MaxRead 4096 and 1000 left give 1000. The cast
            // cannot overflow because the result never exceeds count.
            int wanted = (int)Math.Min(Math.Min(count, this.MaxRead > 0 ? this.MaxRead : count), this.remaining);
            int total = 0;
            // The source may return short reads, so this loops until wanted is reached. It stops
            // early at the end of the source, so total can be below wanted.
            while (total < wanted)
            {
                int read = this.source.Read(buffer, offset + total, wanted - total);
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            this.remaining -= total;
            return total;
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
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The source is disposed before the archive because an entry stream is opened from
                // it.
                if (this.source != null)
                {
                    this.source.Dispose();
                    this.source = null;
                }

                if (this.archive != null)
                {
                    this.archive.Dispose();
                    this.archive = null;
                }
            }

            base.Dispose(disposing);
        }

        private void Open()
        {
            // Sources are tried in order: the job package if its file exists, then the sub-range's
            // own data file, then the user image.
            if (this.Range.IsJobPackage && File.Exists(this.Range.JobDataLocation))
            {
                this.archive = this.ArchiveFactory.ExtractArchive(this.Range.JobDataLocation);
                // Inside a package, the sub-range's DataFile is used as the entry name.
                this.source = this.archive.OpenEntry(this.SubRange.DataFile);
            }
            else if (File.Exists(this.SubRange.DataFile))
            {
                this.source = File.OpenRead(this.SubRange.DataFile);
            }
            else
            {
                this.source = File.OpenRead(this.Range.UserDataPath);
                // The seek goes to the range's start plus the sub-range offset. Example: FileStart
                // 0x1000 and FileOffset 0x200 start reading at 0x1200.
                this.source.Seek(this.Range.FileStart + this.SubRange.FileOffset, SeekOrigin.Begin);
            }
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}

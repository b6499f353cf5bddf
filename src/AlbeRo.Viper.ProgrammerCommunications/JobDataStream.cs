using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// The data of a job as the programmers receive it: the bytes of every sub-range of every range, in order
    /// (the blocks of <see cref="JobRequestV1"/>). Each piece is read from the job package, or from its data
    /// file or the user's image before the job is packaged.
    /// </summary>
    public class JobDataStream : Stream
    {
        /// <summary>
        /// This is 1 MiB, handed to every MemoryRangeStream.
        /// </summary>
        private const int MaxRead = 1024 * 1024;

        private readonly IArchiveFactory archiveFactory;
        private readonly Queue<Tuple<MemoryRange, MemorySubRange>> pieces;
        private Stream current;
        private long currentLeft;
        private long position;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobDataStream"/> class.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="archiveFactory">Opens the job package.</param>
        public JobDataStream(IProgrammingJob job, IArchiveFactory archiveFactory)
        {
            this.archiveFactory = archiveFactory;
            // Pieces follow the job's ranges in order, and each range's sub-ranges in order. This
            // must match the block order of JobRequestV1 that the programmers expect.
            this.pieces = new Queue<Tuple<MemoryRange, MemorySubRange>>(
                job.Ranges.SelectMany(r => r.SubRangeIndexes.Select(s => Tuple.Create(r, s))));
            // Length is fixed at construction: sub-ranges of 4096 and 1024 bytes give 5120.
            this.Length = this.pieces.Sum(p => p.Item2.ByteLength);
        }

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

        /// <summary>
        /// Gets the number of bytes of the job's data.
        /// </summary>
        public override long Length { get; }

        /// <inheritdoc />
        public override long Position
        {
            get { return this.position; }
            set { throw new NotSupportedException(); }
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The loop opens pieces one at a time and skips zero-length sub-ranges rather than
            // returning 0, since a reader takes 0 as the end of the stream.
            while (this.current == null || this.currentLeft == 0)
            {
                this.CloseCurrent();
                // 0 is returned only once every piece has been read.
                if (this.pieces.Count == 0)
                {
                    return 0;
                }

                var piece = this.pieces.Dequeue();
                this.current = new MemoryRangeStream(piece.Item1, piece.Item2, this.archiveFactory, MaxRead);
                this.currentLeft = piece.Item2.ByteLength;
            }

            // The read is capped at what is left of this sub-range, so a piece's stream is never
            // read past its ByteLength. The int cast is safe because the result is never above
            // count.
            var read = this.current.Read(buffer, offset, (int)Math.Min(count, this.currentLeft));
            // A piece that ends early throws rather than yielding a short stream, because
            // programmers expect exactly Length bytes.
            if (read <= 0)
            {
                throw new EndOfStreamException(string.Format("The job data ends {0} bytes before the end of a sub-range.", this.currentLeft));
            }

            this.currentLeft -= read;
            this.position += read;
            return read;
        }

        /// <inheritdoc />
        public override void Flush()
        {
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

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The open piece's stream is the only resource held, and it is released here.
                this.CloseCurrent();
            }

            base.Dispose(disposing);
        }

        private void CloseCurrent()
        {
            if (this.current != null)
            {
                this.current.Dispose();
                this.current = null;
            }
        }
    }
}

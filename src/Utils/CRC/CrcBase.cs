using System;
using System.IO;

namespace Utils.CRC
{
    /// <summary>
    /// Shared stream reading for the built-in checksums.
    /// </summary>
    public abstract class CrcBase : ICrc
    {
        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Checksum of a buffer, chainable (see <see cref="ICrc.ComputeCrc(byte[], uint)"/>).
        /// </summary>
        public uint ComputeCrc(byte[] data, uint seed)
        {
            // A null buffer is treated as empty (count 0), so only the subclass's transform of the
            // seed comes back.
            return this.ComputeCrc(data, 0, data == null ? 0 : data.Length, seed);
        }

        /// <summary>
        /// Checksum of a stream range as upper-case hex.
        /// </summary>
        public virtual string ComputeCrc(Stream s, long start, long end)
        {
            // Starting at 0 makes the first block get ~0u, the initial register the chaining rule
            // asks for. Each later block gets ~crc, which undoes the last inversion. An empty
            // range returns "0".
            uint crc = 0;
            ReadRange(s, start, end, (buffer, count) => { crc = this.ComputeCrc(buffer, 0, count, ~crc); });
            // There is no padding, e.g. 0x0000ABCD is written as "ABCD", not 8 digits.
            return string.Format("{0:X}", crc);
        }

        /// <summary>
        /// Checksum of part of a buffer, chainable.
        /// </summary>
        protected abstract uint ComputeCrc(byte[] data, int offset, int count, uint seed);

        /// <summary>
        /// Reads the stream from start to end (exclusive, clipped to the length) in blocks.
        /// </summary>
        protected static void ReadRange(Stream s, long start, long end, Action<byte[], int> block)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // Only a seekable stream is clipped and positioned. Any other stream is read from its
            // current position until it ends or the count is used up.
            if (s.CanSeek)
            {
                end = Math.Min(end, s.Length);
                s.Seek(start, SeekOrigin.Begin);
            }

            long remaining = end - start;
            var buffer = new byte[1024 * 1024];
            while (remaining > 0)
            {
                // Taking the minimum with the 1 MiB buffer keeps the count within int range.
                int read = s.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // A stream that ends early stops the loop without an error, so the result covers
                // only the bytes read.
                if (read <= 0)
                {
                    break;
                }

                block(buffer, read);
                remaining -= read;
            }
        }
    }
}

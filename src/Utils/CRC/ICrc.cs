using System.IO;

namespace Utils.CRC
{
    /// <summary>
    /// A checksum method offered for data ranges.
    /// </summary>
    public interface ICrc
    {
        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Checksum of a buffer, chainable: the first call takes <c>~0u</c>, each next call takes
        /// <c>~previousResult</c> (for CRC-32 that is the standard CRC of the data so far).
        /// </summary>
        /// <param name="data">The bytes.</param>
        /// <param name="seed">The running register, as described above.</param>
        uint ComputeCrc(byte[] data, uint seed);

        /// <summary>
        /// Checksum of the stream bytes from <paramref name="start"/> up to (not including) <paramref name="end"/>, as hex text.
        /// </summary>
        /// <param name="s">The stream (seekable).</param>
        /// <param name="start">The first byte offset.</param>
        /// <param name="end">The end offset (exclusive); clipped to the stream length.</param>
        string ComputeCrc(Stream s, long start, long end);
    }
}

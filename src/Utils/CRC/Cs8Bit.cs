namespace Utils.CRC
{
    /// <summary>
    /// 8-bit checksum: the sum of the bytes modulo 256.
    /// </summary>
    public class Cs8Bit : CrcBase
    {
        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        public override string Name
        {
            get { return "Checksum 8-bit"; }
        }

        /// <summary>
        /// Adds the bytes to the running sum <c>~seed</c>.
        /// </summary>
        protected override uint ComputeCrc(byte[] data, int offset, int count, uint seed)
        {
            // ~seed gives back the previous sum; the first call, with ~0u, starts at 0.
            uint sum = ~seed;
            for (int i = offset; i < offset + count; i++)
            {
                sum += data[i];
            }

            // Only the low byte is kept, e.g. bytes 200 and 100 give 300 & 0xFF = 44.
            return sum & 0xFF;
        }
    }
}

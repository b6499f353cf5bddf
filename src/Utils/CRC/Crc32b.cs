namespace Utils.CRC
{
    /// <summary>
    /// The standard CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320), as in zip.
    /// </summary>
    public class Crc32b : CrcBase
    {
        /// <summary>
        /// Built once for the type. Entry n is the register after byte n has been shifted through
        /// eight polynomial steps.
        /// </summary>
        private static readonly uint[] Table = CreateTable();

        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        public override string Name
        {
            get { return "CRC-32"; }
        }

        /// <summary>
        /// Runs the register <paramref name="seed"/> over the bytes and returns it inverted.
        /// </summary>
        protected override uint ComputeCrc(byte[] data, int offset, int count, uint seed)
        {
            uint crc = seed;
            for (int i = offset; i < offset + count; i++)
            {
                // One lookup stands for eight bit steps. The low byte of the register XOR the data
                // byte picks the entry.
                crc = (crc >> 8) ^ Table[(crc ^ data[i]) & 0xFF];
            }

            // The result is inverted, so a caller chaining blocks passes ~previous to get the
            // register back.
            return ~crc;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utils.CRC
{
    /// <summary>
    /// MD5 digest. The stream form gives the 32-digit hex digest; the buffer form folds the
    /// digest into 32 bits (XOR of its four words), combined with the running value.
    /// </summary>
    public class CrcMD5 : CrcBase
    {
        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        public override string Name
        {
            get { return "MD5"; }
        }

        /// <summary>
        /// The MD5 digest of the stream range as upper-case hex.
        /// </summary>
        public override string ComputeCrc(Stream s, long start, long end)
        {
            using (var md5 = MD5.Create())
            {
                // A null output buffer only feeds the hash. TransformFinalBlock with an empty
                // array closes it so that Hash can be read.
                ReadRange(s, start, end, (buffer, count) => md5.TransformBlock(buffer, 0, count, null, 0));
                md5.TransformFinalBlock(new byte[0], 0, 0);

                var hex = new StringBuilder(32);
                // The 16 digest bytes give 32 upper-case hex digits.
                foreach (var b in md5.Hash)
                {
                    hex.Append(b.ToString("X2"));
                }

                return hex.ToString();
            }
        }

        /// <summary>
        /// The folded MD5 of the bytes, XOR the running value <c>~seed</c>.
        /// </summary>
        protected override uint ComputeCrc(byte[] data, int offset, int count, uint seed)
        {
            byte[] digest;
            using (var md5 = MD5.Create())
            {
                // Null data becomes empty, so with offset and count 0 this is the digest of no
                // bytes.
                digest = md5.ComputeHash(data ?? new byte[0], offset, count);
            }

            uint folded = 0;
            for (int i = 0; i < digest.Length; i += 4)
            {
                // The four 32-bit words are read in machine byte order, as BitConverter does.
                folded ^= BitConverter.ToUInt32(digest, i);
            }

            // Chaining XORs each block's folded digest into the result, so the value depends on
            // how the data was split into blocks.
            return folded ^ ~seed;
        }
    }
}

using System.Globalization;

namespace AlbeRo.Viper.Data.Helpers
{
    /// <summary>
    /// Number formatting helpers.
    /// </summary>
    public static class NumberExtensions
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// A human-readable size, e.g. "512 B", "1.5 MB" (1 KB = 1024 B).
        /// </summary>
        /// <param name="bytes">The size in bytes.</param>
        public static string ToFileSize(this long bytes)
        {
            bool negative = bytes < 0;
            // Negating as a double avoids the overflow that -long.MinValue would cause as a long.
            double size = negative ? -(double)bytes : bytes;
            int unit = 0;
            // For example, 1536 becomes 1.5 KB. Sizes above the largest unit stay in EB.
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            // At most two decimals, with a dot in every culture, e.g. "1.25 MB"; whole numbers
            // show none.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:0.##} {2}", negative ? "-" : string.Empty, size, Units[unit]);
        }
    }
}

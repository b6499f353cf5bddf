using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlbeRo.Viper.Data.Helpers
{
    /// <summary>
    /// Version string helpers.
    /// </summary>
    public static class VersionExtensions
    {
        /// <summary>
        /// Parses "a.b.c.d" into a four-part <see cref="Version"/>; missing parts are 0, text around
        /// the numbers is ignored, and an empty or unreadable string gives 0.0.0.0.
        /// </summary>
        /// <param name="version">The version text.</param>
        public static Version FullVersion(this string version)
        {
            var parts = new int[4];
            if (!string.IsNullOrEmpty(version))
            {
                var match = Regex.Match(version, @"\d+(\.\d+){0,3}");
                if (match.Success)
                {
                    var numbers = match.Value.Split('.');
                    for (int i = 0; i < numbers.Length && i < 4; i++)
                    {
                        int number;
                        // A number too large for int fails to parse and leaves its part 0.
                        if (int.TryParse(numbers[i], NumberStyles.None, CultureInfo.InvariantCulture, out number))
                        {
                            parts[i] = number;
                        }
                    }
                }
            }

            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }
    }
}

using System;
using System.IO;

namespace AlbeRo.Viper.Data.Helpers
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static class FileExtensions
    {
        /// <summary>
        /// Whether the file exists and cannot be opened exclusively (another user has it open).
        /// </summary>
        /// <param name="path">The file path.</param>
        public static bool IsFileLocked(this string path)
        {
            // A missing file counts as not locked.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                // FileShare.None fails while any other handle is open, even a read-only one or one
                // in this process. A read-only file also fails with ReadWrite and counts as
                // locked.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }

                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }
}

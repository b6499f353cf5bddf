using System;
using System.IO;
using AlbeRo.Logger;

namespace Utils
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static class FileManager
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Deletes the file if it exists; failures are logged, never thrown.
        /// </summary>
        /// <param name="path">The file path.</param>
        public static void DeleteFile(string path)
        {
            try
            {
                // A null or empty path, or a file that does not exist, is skipped without a log.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a locked file or denied access, only becomes a warning, so
                // callers carry on.
                Logger.WarnException(string.Format("Cannot delete {0}", path), ex);
            }
        }
    }
}

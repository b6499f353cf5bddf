using System;
using System.IO;
using AlbeRo.Logger;

namespace Utils
{
    /// <summary>
    /// Temporary paths in the application's own temp folder (%TEMP%\AlbeRo.Viper).
    /// </summary>
    public static class TempFileManager
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the application's temp folder.
        /// </summary>
        public static string TempDirectory
        {
            // The path is built from the current TEMP on each access, not cached.
            get { return Path.Combine(Path.GetTempPath(), "AlbeRo.Viper"); }
        }

        /// <summary>
        /// A new unique path in the temp folder; the folder exists, the path itself is not created
        /// (callers use it as a file or as a folder).
        /// </summary>
        public static string GetTempFileName()
        {
            // The folder is created on each call, so it exists even after CleanTempDirectory or
            // something outside has removed it.
            Directory.CreateDirectory(TempDirectory);
            // "N" gives 32 hex digits without hyphens. Uniqueness rests on the GUID; nothing is
            // reserved on disk.
            return Path.Combine(TempDirectory, Guid.NewGuid().ToString("N") + ".tmp");
        }

        /// <summary>
        /// Deletes everything in the temp folder; entries in use are left.
        /// </summary>
        public static void CleanTempDirectory()
        {
            var directory = new DirectoryInfo(TempDirectory);
            if (!directory.Exists)
            {
                return;
            }

            // Each file is deleted on its own, so one file in use does not stop the rest. Failures
            // are only logged at debug level.
            foreach (var file in directory.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Logger.DebugException(string.Format("Cannot delete temp file {0}", file.FullName), ex);
                }
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                try
                {
                    // The delete is recursive. A folder holding a locked file may stay partly
                    // deleted.
                    subDirectory.Delete(true);
                }
                catch (Exception ex)
                {
                    Logger.DebugException(string.Format("Cannot delete temp folder {0}", subDirectory.FullName), ex);
                }
            }
        }
    }
}

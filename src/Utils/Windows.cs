using System;
using System.IO;
using System.Linq;
using AlbeRo.Logger;
using Microsoft.Win32;

namespace Utils
{
    /// <summary>
    /// Host system helpers.
    /// </summary>
    public static class Windows
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes a debug trace line to the log (a format without arguments is written as it is).
        /// </summary>
        public static void LocalDebug(string format, params object[] args)
        {
            // A null args array takes the same path as an empty one, so the format is never passed
            // with null arguments.
            if (args == null || args.Length == 0)
            {
                Logger.Debug(format);
            }
            else
            {
                Logger.Debug(format, args);
            }
        }

        /// <summary>
        /// Gets the free bytes available to the user on the drive (mount) that holds the path.
        /// </summary>
        /// <param name="path">A file or folder path; it need not exist.</param>
        /// <param name="freeBytes">The free bytes, or 0 when unknown.</param>
        /// <returns>Whether the free space was found.</returns>
        public static bool DriveFreeBytes(string path, out ulong freeBytes)
        {
            freeBytes = 0;
            try
            {
                // A null or empty path measures the current directory. GetFullPath also resolves
                // relative parts so the root prefix test below works. Invalid paths throw here and
                // end up as false.
                var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                // Paths compare case-insensitively where the separator is a backslash, so
                // "c:\data" matches the root "C:\". Elsewhere the case must match exactly.
                var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                DriveInfo best = null;
                foreach (var drive in DriveInfo.GetDrives())
                {
                    string root;
                    // A drive that is not ready, or that throws while being read, is skipped so
                    // that one bad drive does not fail the whole lookup.
                    try
                    {
                        if (!drive.IsReady)
                        {
                            continue;
                        }

                        root = drive.RootDirectory.FullName;
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // Roots such as "C:\" or "/" already end in the separator. A mount "/mnt/data"
                    // gets one added, so "/mnt/database" does not count as being under it.
                    var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                    var matches = fullPath.Equals(root, comparison) || fullPath.StartsWith(rootWithSeparator, comparison);
                    // The longest matching root wins. For example, "/mnt/data/file" picks the
                    // mount "/mnt/data" over "/".
                    if (matches && (best == null || root.Length > best.RootDirectory.FullName.Length))
                    {
                        best = drive;
                    }
                }

                if (best == null)
                {
                    return false;
                }

                freeBytes = (ulong)best.AvailableFreeSpace;
                return true;
            }
            catch (Exception ex)
            {
                // The log names the path as given, not the resolved full path.
                Logger.DebugException(string.Format("Cannot get free space for {0}", path), ex);
                freeBytes = 0;
                return false;
            }
        }

        /// <summary>
        /// Whether an application is installed: its ClickOnce shortcut in the start menu
        /// (Programs\AlbeRo\&lt;name&gt;.appref-ms) or, on Windows, an uninstall entry with that name.
        /// </summary>
        /// <param name="appName">The application name, e.g. "AlgoUpdater".</param>
        public static bool CheckInstalled(string appName)
        {
            if (string.IsNullOrEmpty(appName))
            {
                return false;
            }

            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // The shortcut check runs on every platform. It is skipped when the system reports no
            // Programs folder.
            if (!string.IsNullOrEmpty(programs) && File.Exists(Path.Combine(programs, "AlbeRo", appName + ".appref-ms")))
            {
                return true;
            }

            // The registry is only consulted on the Windows NT platform.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }

            try
            {
                // Only the current user's uninstall entries are searched, not the machine-wide
                // ones.
                using (var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null)
                    {
                        return false;
                    }

                    // Any stops at the first match. Each subkey is closed before the next one is
                    // opened. A subkey that cannot be opened, or has no string DisplayName, counts
                    // as no match.
                    return uninstall.GetSubKeyNames().Any(name =>
                    {
                        using (var key = uninstall.OpenSubKey(name))
                        {
                            var displayName = key == null ? null : key.GetValue("DisplayName") as string;
                            return string.Equals(displayName, appName, StringComparison.OrdinalIgnoreCase);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any registry failure, such as denied access, is logged and reported as not
                // installed.
                Logger.DebugException(string.Format("Cannot check whether {0} is installed", appName), ex);
                return false;
            }
        }
    }
}

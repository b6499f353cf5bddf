using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Ionic.Zip;

namespace Utils.FirmwareUpdate
{
    /// <summary>
    /// One file of an update package (.updpkg) and where it goes on the programmer.
    /// </summary>
    /// <remarks>
    /// An update package is a zip archive whose folders mirror the programmer's file system: the entry
    /// "media/card/viper/Viper.exe" is installed as /media/card/viper/Viper.exe. It holds the package's
    /// FirmwareVersion.xml or SystemVersion.xml (an <c>AlbeRo.Viper.Versioning.UpdatePackage</c>) under
    /// media/card/viper, where the programmer reads its installed version from; that file is installed with the
    /// others. A file's CRC is the CRC-32 the zip records for it, as 8 hex digits.
    /// </remarks>
    public class FirmwareFile
    {
        #region Properties

        /// <summary>
        /// File name, without folder.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Folder on the programmer the file goes to, without a trailing '/' ("" for the root).
        /// </summary>
        public string RemoteLocation { get; set; }

        /// <summary>
        /// CRC-32 of the file as 8 lowercase hex digits.
        /// </summary>
        public string Crc { get; set; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Path of the extracted file on this computer.
        /// </summary>
        public string Location { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Extracts every file of an update package into a folder, keeping the package's folders, and
        /// describes each one.
        /// </summary>
        /// <param name="updpkgPath">The .updpkg file.</param>
        /// <param name="tempDir">Folder to extract into; created if missing.</param>
        /// <returns>The files, in package order.</returns>
        public static List<FirmwareFile> ExtractFiles(string updpkgPath, string tempDir)
        {
            var files = new List<FirmwareFile>();
            // The full path is needed so the prefix check below compares absolute paths.
            var root = Path.GetFullPath(tempDir);
            Directory.CreateDirectory(root);

            using (var zip = ZipFile.Read(updpkgPath))
            {
                foreach (var entry in zip)
                {
                    // Folder entries are skipped; folders are created from the paths of the files
                    // they hold.
                    if (entry.IsDirectory)
                    {
                        continue;
                    }

                    // Backslashes become '/' and outer slashes are dropped: "\media\card\x.bin"
                    // gives name "x.bin" and folder "media/card".
                    var entryPath = entry.FileName.Replace('\\', '/').Trim('/');
                    var slash = entryPath.LastIndexOf('/');
                    var name = slash < 0 ? entryPath : entryPath.Substring(slash + 1);
                    var folder = slash < 0 ? string.Empty : entryPath.Substring(0, slash);

                    // Path.GetFullPath resolves "..". The entry must then start with the root plus
                    // a separator, so a sibling folder such as "root2" cannot pass as "root".
                    var localPath = Path.GetFullPath(Path.Combine(root, entryPath.Replace('/', Path.DirectorySeparatorChar)));
                    if (!localPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        // One such entry stops the whole extraction. Files already written stay on
                        // disk.
                        throw new InvalidDataException(string.Format("Update package entry '{0}' lies outside the package.", entry.FileName));
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                    // FileMode.Create overwrites a file left by an earlier extraction into the
                    // same folder.
                    using (var output = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                    {
                        entry.Extract(output);
                    }

                    // A root entry gets RemoteLocation "", others get "/media/card/viper". The CRC
                    // "x8" form is zero-padded, e.g. 0x1A2B gives "00001a2b".
                    files.Add(new FirmwareFile
                    {
                        Name = name,
                        RemoteLocation = folder.Length == 0 ? string.Empty : "/" + folder,
                        Crc = entry.Crc.ToString("x8", CultureInfo.InvariantCulture),
                        FileSize = entry.UncompressedSize,
                        Location = localPath
                    });
                }
            }

            return files;
        }

        /// <summary>
        /// The header sent before the file's bytes on the update port: one ASCII line,
        /// "name|remote folder|size in bytes|crc" ended by '\n'. The programmer stores the next
        /// <see cref="FileSize"/> bytes as remote folder + "/" + name.
        /// </summary>
        public string GetFormattedString()
        {
            // Example: "Viper.exe|/media/card/viper|1048576|0a1b2c3d\n". The invariant culture
            // keeps the size in plain digits.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}\n", this.Name, this.RemoteLocation, this.FileSize, this.Crc);
        }

        /// <summary>
        /// The remote path and size, for logs.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}/{1} ({2} bytes)", this.RemoteLocation, this.Name, this.FileSize);
        }

        #endregion Methods
    }
}

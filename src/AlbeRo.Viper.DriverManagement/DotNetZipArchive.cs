using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using Ionic.Zip;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// A zip archive read and written with the DotNetZip library.
    /// </summary>
    public class DotNetZipArchive : ArchiveFile
    {
        #region Members

        /// <summary>
        /// Entries added from streams are read only when the archive is saved, so those streams are
        /// kept in addedStreams until Dispose.
        /// </summary>
        private readonly ZipFile zip;

        /// <summary>
        /// Streams opened by AddEntry; they are disposed with the archive, not when it is saved.
        /// </summary>
        private readonly List<Stream> addedStreams = new List<Stream>();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DotNetZipArchive"/> class.
        /// </summary>
        /// <param name="path">The archive file to open, or null for a new archive.</param>
        /// <param name="compressionLevel">The compression of entries written.</param>
        public DotNetZipArchive(string path, JobCompressionLevel compressionLevel)
        {
            this.CompressionLevel = compressionLevel;
            // A null path gives a new, empty archive. Any other path must name a readable zip
            // file.
            this.zip = path == null ? new ZipFile() : ZipFile.Read(path);
            // Archives that are opened and archives that are created both get the same write
            // settings.
            this.Configure(this.zip);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the compression of entries written.
        /// </summary>
        public JobCompressionLevel CompressionLevel { get; private set; }

        /// <inheritdoc />
        public override IEnumerable<ArchiveEntry> FileEntries
        {
            get
            {
                // Folder entries are left out. The list is built at once, so it does not follow
                // later changes to the archive.
                return this.zip.Entries.Where(e => !e.IsDirectory).Select(e => new ArchiveEntry { Filename = e.FileName }).ToList();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Maps a compression level onto DotNetZip's levels.
        /// </summary>
        /// <param name="level">The job compression level.</param>
        /// <returns>DotNetZip's level.</returns>
        public static Ionic.Zlib.CompressionLevel ToZlibLevel(JobCompressionLevel level)
        {
            // Normal, and any level not listed here, maps to DotNetZip's Default.
            switch (level)
            {
                case JobCompressionLevel.None:
                    return Ionic.Zlib.CompressionLevel.None;
                case JobCompressionLevel.Low:
                    return Ionic.Zlib.CompressionLevel.BestSpeed;
                case JobCompressionLevel.High:
                    return Ionic.Zlib.CompressionLevel.Level7;
                case JobCompressionLevel.Ultra:
                    return Ionic.Zlib.CompressionLevel.BestCompression;
                default:
                    return Ionic.Zlib.CompressionLevel.Default;
            }
        }

        /// <inheritdoc />
        public override bool ContainsEntry(string entryName)
        {
            // Names are normalized first, so "\\data\\a.bin" finds the entry "data/a.bin".
            return this.zip.ContainsEntry(NormalizeName(entryName));
        }

        /// <inheritdoc />
        public override void ExtractFile(string entryName, Stream destination)
        {
            var entry = this.zip[NormalizeName(entryName)];
            // A missing entry is reported as FileNotFoundException, not as null.
            if (entry == null)
            {
                throw new FileNotFoundException("No entry " + entryName + " in the archive.", entryName);
            }

            // Puts the destination back where writing began, so the caller can read the entry
            // straight away. For example, a start at 10 with 100 bytes extracted ends back at 10.
            // A stream that cannot seek is left after the data.
            long start = destination.CanSeek ? destination.Position : 0;
            entry.Extract(destination);
            if (destination.CanSeek)
            {
                destination.Position = start;
            }
        }

        /// <inheritdoc />
        public override void ExtractFile(string entryName, string folderInArchive, Stream destination)
        {
            this.ExtractFile(CombineName(folderInArchive, entryName), destination);
        }

        /// <inheritdoc />
        public override Stream OpenEntry(string entryName)
        {
            var entry = this.zip[NormalizeName(entryName)];
            if (entry == null)
            {
                throw new FileNotFoundException("No entry " + entryName + " in the archive.", entryName);
            }

            return entry.OpenReader();
        }

        /// <inheritdoc />
        public override void AddFileToExistingArchive(string archivePath, string entryName, Stream data)
        {
            // A missing or zero-length file holds no zip directory, so a new archive is started in
            // its place.
            bool exists = File.Exists(archivePath) && new FileInfo(archivePath).Length > 0;
            using (var target = exists ? ZipFile.Read(archivePath) : new ZipFile())
            {
                // Uses this instance's compression level. this.zip itself is not touched.
                this.Configure(target);
                // Replaces an entry of the same name, or adds it. The data is read from its
                // current position while saving, so it must be positioned before this call.
                target.UpdateEntry(NormalizeName(entryName), data);
                target.Save(archivePath);
            }
        }

        /// <inheritdoc />
        public override void AddEntry(string entryName, string sourceFile, bool flag)
        {
            // The file is read only when the archive is saved, so the stream stays open until
            // Dispose.
            var stream = File.OpenRead(sourceFile);
            this.addedStreams.Add(stream);
            // A second entry with the same name replaces the first one. Both streams stay open
            // until Dispose.
            this.zip.UpdateEntry(NormalizeName(entryName), stream);
        }

        /// <inheritdoc />
        public override void Save(Stream output)
        {
            // The entries' source streams are read here, so every file passed to AddEntry must
            // still exist at this point.
            this.zip.Save(output);
        }

        /// <summary>
        /// Gives an entry name the zip form: '/' between folders, no leading '/'.
        /// </summary>
        /// <param name="entryName">The entry name.</param>
        /// <returns>The zip form.</returns>
        internal static string NormalizeName(string entryName)
        {
            // For example, "\\locked\\driver.algpkg" becomes "locked/driver.algpkg". A null name
            // throws NullReferenceException.
            return entryName.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// Joins a folder in the archive and an entry name.
        /// </summary>
        /// <param name="folderInArchive">The folder, or empty.</param>
        /// <param name="entryName">The entry name.</param>
        /// <returns>The entry's path in the archive.</returns>
        internal static string CombineName(string folderInArchive, string entryName)
        {
            // For example, ("locked\\", "driver.algpkg") gives "locked/driver.algpkg". A null or
            // empty folder gives the entry name alone.
            return string.IsNullOrEmpty(folderInArchive)
                ? NormalizeName(entryName)
                : NormalizeName(folderInArchive).TrimEnd('/') + "/" + NormalizeName(entryName);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The archive is disposed before the streams it read from.
                this.zip.Dispose();
                foreach (var stream in this.addedStreams)
                {
                    stream.Dispose();
                }

                this.addedStreams.Clear();
            }
        }

        private void Configure(ZipFile target)
        {
            // These settings apply to entries written by the next save.
            target.CompressionLevel = ToZlibLevel(this.CompressionLevel);
            // Zip64 headers are written only when sizes or counts need them.
            target.UseZip64WhenSaving = Zip64Option.AsNecessary;
            target.AlternateEncoding = System.Text.Encoding.UTF8;
            // UTF-8 is used only for entry names that the default encoding cannot hold.
            target.AlternateEncodingUsage = ZipOption.AsNecessary;
        }

        #endregion
    }
}

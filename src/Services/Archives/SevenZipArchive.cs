using System;
using System.Collections.Generic;
using System.IO;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// An archive read and written with the 7z program.
    /// </summary>
    public class SevenZipArchive : ArchiveFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SevenZipArchive"/> class.
        /// </summary>
        /// <param name="path">The archive file, or null for a new archive.</param>
        public SevenZipArchive(string path)
        {
            this.ArchivePath = path;
        }

        /// <summary>
        /// Gets the archive file.
        /// </summary>
        public string ArchivePath { get; private set; }

        /// <inheritdoc />
        public override IEnumerable<ArchiveEntry> FileEntries
        {
            get { throw new NotImplementedException("Issue #4: SevenZipArchive.FileEntries"); }
        }

        /// <inheritdoc />
        public override bool ContainsEntry(string entryName)
        {
            throw new NotImplementedException("Issue #4: SevenZipArchive.ContainsEntry");
        }

        /// <inheritdoc />
        public override void ExtractFile(string entryName, Stream destination)
        {
            throw new NotImplementedException("Issue #4: SevenZipArchive.ExtractFile");
        }

        /// <inheritdoc />
        public override void ExtractFile(string entryName, string folderInArchive, Stream destination)
        {
            throw new NotImplementedException("Issue #4: SevenZipArchive.ExtractFile (folder)");
        }

        /// <inheritdoc />
        public override void AddFileToExistingArchive(string archivePath, string entryName, Stream data)
        {
            throw new NotImplementedException("Issue #4: SevenZipArchive.AddFileToExistingArchive");
        }

        /// <inheritdoc />
        public override void AddEntry(string entryName, string sourceFile, bool flag)
        {
            throw new NotImplementedException("Issue #4: SevenZipArchive.AddEntry");
        }

        /// <inheritdoc />
        public override void Save(Stream output)
        {
            throw new NotImplementedException("Issue #4: SevenZipArchive.Save");
        }
    }
}

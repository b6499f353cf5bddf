using System;
using System.Collections.Generic;
using System.IO;

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// An archive opened or created by an <see cref="IArchiveFactory"/>.
    /// </summary>
    public abstract class ArchiveFile : IDisposable
    {
        /// <summary>
        /// Gets the files in the archive.
        /// </summary>
        public abstract IEnumerable<ArchiveEntry> FileEntries { get; }

        /// <summary>
        /// Tells whether the archive holds the entry.
        /// </summary>
        /// <param name="entryName">The entry's path inside the archive.</param>
        /// <returns>True when it does.</returns>
        public abstract bool ContainsEntry(string entryName);

        /// <summary>
        /// Writes an entry's contents into the stream.
        /// </summary>
        /// <param name="entryName">The entry's path inside the archive.</param>
        /// <param name="destination">Receives the contents; a seekable stream is put back where the contents begin.</param>
        public abstract void ExtractFile(string entryName, Stream destination);

        /// <summary>
        /// Writes the contents of an entry in a folder of the archive into the stream.
        /// </summary>
        /// <param name="entryName">The entry's name inside the folder.</param>
        /// <param name="folderInArchive">The folder inside the archive (e.g. "locked").</param>
        /// <param name="destination">Receives the contents.</param>
        public abstract void ExtractFile(string entryName, string folderInArchive, Stream destination);

        /// <summary>
        /// Opens an entry for reading; dispose the stream before the archive.
        /// </summary>
        /// <param name="entryName">The entry's path inside the archive.</param>
        /// <returns>A stream of the entry's contents.</returns>
        public abstract Stream OpenEntry(string entryName);

        /// <summary>
        /// Adds (or replaces) an entry in an archive file on disk.
        /// </summary>
        /// <param name="archivePath">The archive file; created when missing.</param>
        /// <param name="entryName">The entry's path inside the archive.</param>
        /// <param name="data">The entry's contents, read from its current position.</param>
        public abstract void AddFileToExistingArchive(string archivePath, string entryName, Stream data);

        /// <summary>
        /// Adds a file to this archive, to be written by <see cref="Save"/>.
        /// </summary>
        /// <param name="entryName">The entry's path inside the archive.</param>
        /// <param name="sourceFile">The file whose contents the entry gets.</param>
        /// <param name="flag">Option passed by the callers (always false); not used.</param>
        public abstract void AddEntry(string entryName, string sourceFile, bool flag);

        /// <summary>
        /// Writes this archive into the stream.
        /// </summary>
        /// <param name="output">Receives the archive.</param>
        public abstract void Save(Stream output);

        /// <summary>
        /// Releases the archive.
        /// </summary>
        public void Dispose()
        {
            // This non-virtual method is the single entry point. A using block or an explicit call
            // always reaches a subclass's Dispose(bool) override with disposing true, which is
            // where a subclass releases what it holds. Streams returned by OpenEntry are to be
            // disposed before this is called.
            this.Dispose(true);
            // This runs after the release, so a finalizer that a subclass declares does not run
            // again on an already disposed archive. It does nothing harmful when there is no
            // finalizer. Dispose(false) is left for such a finalizer to call.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the archive's resources.
        /// </summary>
        /// <param name="disposing">True when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

using System.IO;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Opens and creates zip archives with the 7z program.
    /// </summary>
    public class SevenZipArchiveFactory : IArchiveFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SevenZipArchiveFactory"/> class.
        /// </summary>
        public SevenZipArchiveFactory()
        {
            // Normal maps to the -mx5 switch.
            this.CompressionLevel = JobCompressionLevel.Normal;
        }

        /// <summary>
        /// Gets or sets the compression level of archives written.
        /// </summary>
        public JobCompressionLevel CompressionLevel { get; set; }

        /// <summary>
        /// Opens an existing archive.
        /// </summary>
        /// <param name="path">The archive file.</param>
        /// <returns>The archive; dispose it when done.</returns>
        public ArchiveFile ExtractArchive(string path)
        {
            // A missing file fails here rather than at the first 7z listing.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Archive not found: " + path, path);
            }

            // The level is copied now, so later changes to the factory do not affect archives
            // already opened.
            return new SevenZipArchive(path, this.CompressionLevel);
        }

        /// <summary>
        /// Creates a new, empty archive.
        /// </summary>
        /// <returns>The archive; dispose it when done.</returns>
        public ArchiveFile CreateArchive()
        {
            // A new archive has no file. Its content exists only as pending entries until Save
            // writes it to a stream.
            return new SevenZipArchive(null, this.CompressionLevel);
        }
    }
}

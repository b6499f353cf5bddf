using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Opens and creates zip archives with the DotNetZip library.
    /// </summary>
    public class DotNetZipArchiveFactory : IArchiveFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DotNetZipArchiveFactory"/> class.
        /// </summary>
        public DotNetZipArchiveFactory()
        {
            // Normal maps to DotNetZip's Default level.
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
            // Each archive takes the level at the moment it is created. Changing the property
            // later does not affect archives already open.
            return new DotNetZipArchive(path, this.CompressionLevel);
        }

        /// <summary>
        /// Creates a new, empty archive.
        /// </summary>
        /// <returns>The archive; dispose it when done.</returns>
        public ArchiveFile CreateArchive()
        {
            // A null path makes the archive start empty.
            return new DotNetZipArchive(null, this.CompressionLevel);
        }
    }
}

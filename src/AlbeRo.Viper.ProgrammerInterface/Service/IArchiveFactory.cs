using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// Opens and creates the zip archives that job, algorithm and log packages are.
    /// </summary>
    public interface IArchiveFactory
    {
        /// <summary>
        /// Gets or sets the compression level of archives written.
        /// </summary>
        JobCompressionLevel CompressionLevel { get; set; }

        /// <summary>
        /// Opens an existing archive.
        /// </summary>
        /// <param name="path">The archive file.</param>
        /// <returns>The archive; dispose it when done.</returns>
        ArchiveFile ExtractArchive(string path);

        /// <summary>
        /// Creates a new, empty archive.
        /// </summary>
        /// <returns>The archive; dispose it when done.</returns>
        ArchiveFile CreateArchive();
    }
}

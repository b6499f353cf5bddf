using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.AlgoUpdater
{
    /// <summary>
    /// A remote source of algorithm packages and adapter-info files (http, ftp or a network share).
    /// </summary>
    public interface IRemoteAlgo
    {
        /// <summary>
        /// Gets the download speed in KB/s.
        /// </summary>
        double NetworkSpeed { get; }

        /// <summary>
        /// Gets the file being downloaded.
        /// </summary>
        string CurrentFile { get; }

        /// <summary>
        /// Gets the progress of the current file, 0 to 100.
        /// </summary>
        double DownloadProgress { get; }

        /// <summary>
        /// Gets the progress of the whole download, 0 to 100.
        /// </summary>
        double OverallProgress { get; }

        /// <summary>
        /// Gets the names of the adapter-info files the source offers.
        /// </summary>
        /// <returns>The file names.</returns>
        string[] GetAdapterInfos();

        /// <summary>
        /// Downloads adapter-info files into the AdapterInfo folder of the algorithm folder.
        /// </summary>
        /// <param name="fileNames">The files to download.</param>
        /// <param name="algoDirectory">The algorithm folder.</param>
        void DownloadAdapterInfos(string[] fileNames, string algoDirectory);

        /// <summary>
        /// Gets the algorithms the source offers.
        /// </summary>
        /// <returns>The algorithms.</returns>
        DriverInfo[] GetRemoteAlgos();

        /// <summary>
        /// Downloads algorithm packages into the algorithm folder.
        /// </summary>
        /// <param name="driverIds">The algorithms to download.</param>
        /// <param name="algoDirectory">The algorithm folder.</param>
        void DownloadDrivers(ulong[] driverIds, string algoDirectory);

        /// <summary>
        /// Cancels the running download.
        /// </summary>
        void Cancel();
    }
}

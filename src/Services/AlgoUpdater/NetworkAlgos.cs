using System;
using AlbeRo.Viper.AlgoUpdater;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.UI.Service.NetworkAlgos
{
    /// <summary>
    /// An algorithm source in a shared folder.
    /// </summary>
    public class NetworkAlgos : IRemoteAlgo
    {
        /// <summary>
        /// The name of the algorithm list file a source serves (written by DriverUpdaterPresenter.CreateAlgorithmListXml).
        /// </summary>
        public const string AlgoListFileName = "_algoList.xml";

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAlgos"/> class.
        /// </summary>
        /// <param name="path">The shared folder (UNC path or local folder).</param>
        public NetworkAlgos(string path)
        {
            this.SharePath = path;
        }

        /// <summary>
        /// Gets the shared folder.
        /// </summary>
        public string SharePath { get; private set; }

        /// <inheritdoc />
        public double NetworkSpeed { get; private set; }

        /// <inheritdoc />
        public string CurrentFile { get; private set; }

        /// <inheritdoc />
        public double DownloadProgress { get; private set; }

        /// <inheritdoc />
        public double OverallProgress { get; private set; }

        /// <inheritdoc />
        public string[] GetAdapterInfos()
        {
            throw new NotImplementedException("Issue #11: NetworkAlgos.GetAdapterInfos");
        }

        /// <inheritdoc />
        public void DownloadAdapterInfos(string[] fileNames, string algoDirectory)
        {
            throw new NotImplementedException("Issue #11: NetworkAlgos.DownloadAdapterInfos");
        }

        /// <inheritdoc />
        public DriverInfo[] GetRemoteAlgos()
        {
            throw new NotImplementedException("Issue #11: NetworkAlgos.GetRemoteAlgos");
        }

        /// <inheritdoc />
        public void DownloadDrivers(ulong[] driverIds, string algoDirectory)
        {
            throw new NotImplementedException("Issue #11: NetworkAlgos.DownloadDrivers");
        }

        /// <inheritdoc />
        public void Cancel()
        {
            throw new NotImplementedException("Issue #11: NetworkAlgos.Cancel");
        }
    }
}

using System;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.AlgoUpdater
{
    /// <summary>
    /// An algorithm source served over ftp.
    /// </summary>
    public class FtpAlgos : IRemoteAlgo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FtpAlgos"/> class.
        /// </summary>
        /// <param name="url">The source's address.</param>
        /// <param name="user">The user name.</param>
        /// <param name="password">The password.</param>
        public FtpAlgos(string url, string user, string password)
        {
            this.Url = url;
            this.User = user;
            this.Password = password;
        }

        /// <summary>
        /// Gets the source's address.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string User { get; private set; }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password { get; private set; }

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
            throw new NotImplementedException("Issue #11: FtpAlgos.GetAdapterInfos");
        }

        /// <inheritdoc />
        public void DownloadAdapterInfos(string[] fileNames, string algoDirectory)
        {
            throw new NotImplementedException("Issue #11: FtpAlgos.DownloadAdapterInfos");
        }

        /// <inheritdoc />
        public DriverInfo[] GetRemoteAlgos()
        {
            throw new NotImplementedException("Issue #11: FtpAlgos.GetRemoteAlgos");
        }

        /// <inheritdoc />
        public void DownloadDrivers(ulong[] driverIds, string algoDirectory)
        {
            throw new NotImplementedException("Issue #11: FtpAlgos.DownloadDrivers");
        }

        /// <inheritdoc />
        public void Cancel()
        {
            throw new NotImplementedException("Issue #11: FtpAlgos.Cancel");
        }
    }
}

using System;
using System.IO;
using AlbeRo.Viper.AlgoUpdater;

namespace AlbeRo.Viper.UI.Service.NetworkAlgos
{
    /// <summary>
    /// An algorithm source in a shared folder.
    /// </summary>
    public class NetworkAlgos : RemoteAlgoSource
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
        protected override void Fetch(string relativePath, Action<Stream, long> read)
        {
            // Relative paths use '/' separators, which are turned into the platform separator
            // before being joined to the share.
            string path = Path.Combine(this.SharePath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            // FileShare.Read lets others read the file at the same time, but opening fails while
            // another process has it open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is passed as the expected size. The stream is closed when read
                // returns, so all reading must happen inside the callback.
                read(stream, stream.Length);
            }
        }
    }
}

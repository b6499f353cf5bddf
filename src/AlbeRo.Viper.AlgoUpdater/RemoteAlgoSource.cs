using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.UI.Service.NetworkAlgos;

namespace AlbeRo.Viper.AlgoUpdater
{
    /// <summary>
    /// A remote algorithm folder laid out as a local one: the algorithm packages with the list
    /// <see cref="NetworkAlgos.AlgoListFileName"/> beside them (DriverUpdaterPresenter.CreateAlgorithmListXml),
    /// and the adapter-info files in <see cref="AdapterInfoFolder"/> with their list <see cref="AdapterListFileName"/>
    /// (DriverUpdaterPresenter.CreateAdapterInfoList run on that folder). Subclasses only fetch a file.
    /// </summary>
    public abstract class RemoteAlgoSource : IRemoteAlgo
    {
        /// <summary>
        /// The folder of the adapter-info files, on the source and in the algorithm folder.
        /// </summary>
        public const string AdapterInfoFolder = "AdapterInfo";

        /// <summary>
        /// The name of the adapter-info list file (written by DriverUpdaterPresenter.CreateAdapterInfoList).
        /// </summary>
        public const string AdapterListFileName = "_adapterList.xml";

        /// <summary>
        /// The size of one read while downloading.
        /// </summary>
        private const int BufferSize = 64 * 1024;

        /// <summary>
        /// The algorithms last read from the source.
        /// </summary>
        private DriverInfo[] remoteAlgos;

        /// <summary>
        /// Set by <see cref="Cancel"/>; stops the running download.
        /// </summary>
        private volatile bool cancelled;

        /// <inheritdoc />
        public double NetworkSpeed { get; private set; }

        /// <inheritdoc />
        public string CurrentFile { get; private set; }

        /// <inheritdoc />
        public double DownloadProgress { get; private set; }

        /// <inheritdoc />
        public double OverallProgress { get; private set; }

        #region IRemoteAlgo

        /// <inheritdoc />
        public string[] GetAdapterInfos()
        {
            string[] names = null;
            // The list is an XML-serialized string array. names stays null only if Fetch returns
            // without calling read.
            this.Fetch(AdapterInfoFolder + "/" + AdapterListFileName, (stream, length) => names = (string[])new XmlSerializer(typeof(string[])).Deserialize(stream));
            return names;
        }

        /// <inheritdoc />
        public void DownloadAdapterInfos(string[] fileNames, string algoDirectory)
        {
            // CreateDirectory does nothing when the folder already exists.
            string folder = Path.Combine(algoDirectory, AdapterInfoFolder);
            Directory.CreateDirectory(folder);
            // Source paths are always joined with '/', because they become address segments.
            this.Download(fileNames.Select(name => AdapterInfoFolder + "/" + name).ToArray(), folder);
        }

        /// <inheritdoc />
        public DriverInfo[] GetRemoteAlgos()
        {
            List<DriverInfo> algos = null;
            this.Fetch(NetworkAlgos.AlgoListFileName, (stream, length) => algos = (List<DriverInfo>)new XmlSerializer(typeof(List<DriverInfo>)).Deserialize(stream));
            // The list is kept, and DownloadDrivers resolves ids against it.
            this.remoteAlgos = algos.ToArray();
            return this.remoteAlgos;
        }

        /// <inheritdoc />
        public void DownloadDrivers(ulong[] driverIds, string algoDirectory)
        {
            // The ids must come from the last list read. The list is fetched here only if it was
            // never read.
            DriverInfo[] algos = this.remoteAlgos ?? this.GetRemoteAlgos();
            // Several ids can share one package file, which is downloaded once. Ids not in the
            // list are ignored.
            string[] files = algos.Where(x => driverIds.Contains(x.DriverId)).Select(x => x.DriverLocation).Distinct().ToArray();
            this.Download(files, algoDirectory);
        }

        /// <inheritdoc />
        public void Cancel()
        {
            this.cancelled = true;
        }

        #endregion

        /// <summary>
        /// Reads one file of the source.
        /// </summary>
        /// <param name="relativePath">The file's path under the source, '/' separated.</param>
        /// <param name="read">Reads the file's content; the second argument is its length, or -1 if unknown.</param>
        protected abstract void Fetch(string relativePath, Action<Stream, long> read);

        /// <summary>
        /// Downloads files of the source into a folder, keeping the progress and speed; stops on <see cref="Cancel"/>.
        /// A file is written under a temporary name and renamed when complete, so the folder never holds half a
        /// package under its real name; a cancelled file is deleted.
        /// </summary>
        /// <param name="relativePaths">The files under the source, '/' separated.</param>
        /// <param name="targetFolder">The folder to write them to.</param>
        private void Download(string[] relativePaths, string targetFolder)
        {
            // Resetting the flag here keeps a Cancel from an earlier download from stopping this
            // one. A Cancel made before this line is lost.
            this.cancelled = false;
            this.NetworkSpeed = 0;
            this.DownloadProgress = 0;
            this.OverallProgress = 0;
            // The speed is averaged over the whole call, not per file.
            var clock = Stopwatch.StartNew();
            long total = 0;

            for (int i = 0; i < relativePaths.Length && !this.cancelled; i++)
            {
                // Backslashes are normalized so the last segment is taken either way. Files land
                // flat in the folder, so two paths with the same name overwrite each other.
                string name = Path.GetFileName(relativePaths[i].Replace('\\', '/'));
                string target = Path.Combine(targetFolder, name);
                // For example, "x.zip" is written as "x.zip.part" until complete.
                string part = target + ".part";
                this.CurrentFile = name;
                this.DownloadProgress = 0;

                this.Fetch(relativePaths[i], (stream, length) =>
                {
                    // FileMode.Create truncates a .part file left by an earlier run. If Fetch
                    // throws, the .part stays and the remaining files are not fetched.
                    using (var file = new FileStream(part, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[BufferSize];
                        long done = 0;
                        int count;
                        while (!this.cancelled && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, count);
                            done += count;
                            total += count;
                            // For example, 50 KB of a 200 KB file gives 25. An unknown length
                            // gives 0, and the cap holds if the server sends more than it
                            // announced.
                            this.DownloadProgress = length > 0 ? Math.Min(100.0, done * 100.0 / length) : 0;
                            // For example, the second of 4 files (i = 1) at 50% gives (1 + 0.5) *
                            // 100 / 4 = 37.5.
                            this.OverallProgress = (i + (this.DownloadProgress / 100.0)) * 100.0 / relativePaths.Length;
                            // Bytes so far over elapsed seconds gives KB/s. The 1 ms floor avoids
                            // dividing by zero at the start.
                            this.NetworkSpeed = total / 1024.0 / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                        }
                    }
                });

                // A cancel seen here discards the file even if it was read to the end.
                if (this.cancelled)
                {
                    File.Delete(part);
                    break;
                }

                // File.Move throws when the target exists, so the old file is deleted first.
                // Deleting a missing file does not throw.
                File.Delete(target);
                File.Move(part, target);
                this.DownloadProgress = 100;
                this.OverallProgress = (i + 1) * 100.0 / relativePaths.Length;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;

namespace AlbeRo.Viper.UI.Service
{
    /// <summary>
    /// Indexes, lists and loads algorithm packages (*.algpkg) through an algorithm index.
    /// </summary>
    public class DriverService : IDriverListService
    {
        #region Fields

        /// <summary>
        /// The extension of algorithm packages.
        /// </summary>
        public const string AlgoPackageExtension = ".algpkg";

        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by IndexDrivers and HasAlgosChanged, so two synchronizations never run at once
        /// over indexedDirectories and unreadable.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// The folders given to the last <see cref="IndexDrivers"/>; null until then.
        /// </summary>
        private string[] indexedDirectories;

        /// <summary>
        /// Packages that could not be read, with their file times, so they are tried again only when they change.
        /// </summary>
        private readonly Dictionary<string, DateTime> unreadable = new Dictionary<string, DateTime>();

        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="DriverService"/> class.
        /// </summary>
        /// <param name="driverExtractor">Reads the algorithm packages.</param>
        /// <param name="driverProvider">The algorithm index.</param>
        public DriverService(DriverExtractor driverExtractor, IDriverListProvider driverProvider)
        {
            this.DriverExtractor = driverExtractor;
            this.DriverProvider = driverProvider;
        }

        /// <summary>
        /// Gets the extractor that reads the algorithm packages.
        /// </summary>
        public DriverExtractor DriverExtractor { get; private set; }

        /// <summary>
        /// Gets the algorithm index.
        /// </summary>
        public IDriverListProvider DriverProvider { get; private set; }

        /// <summary>
        /// Gets or sets the callback that reports indexing progress (text, percent).
        /// </summary>
        public Action<string, int> UIProgress { get; set; }

        /// <summary>
        /// Brings the index up to date with the algorithm packages in the folders: new and changed packages
        /// (by file time) are read, entries of packages that are gone are dropped. Reports progress through <see cref="UIProgress"/>.
        /// </summary>
        /// <param name="directories">The algorithm folders.</param>
        public void IndexDrivers(string[] directories)
        {
            lock (this.sync)
            {
                // Stored before the scan, so HasAlgosChanged rescans these folders even if this
                // synchronization throws.
                this.indexedDirectories = directories;
                this.Synchronize(FindPackages(directories));
            }
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> GetAllDrivers()
        {
            return this.DriverProvider.GetAllDrivers().ToList();
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> SearchDriverIndex(string query)
        {
            return this.DriverProvider.SearchDriverIndex(query).ToList();
        }

        /// <summary>
        /// Loads an algorithm from its package.
        /// </summary>
        /// <param name="driverId">The algorithm's driver id, as a decimal number.</param>
        /// <returns>The algorithm's driver, or null when no indexed algorithm has that id.</returns>
        public IDriver GetDriver(string driverId)
        {
            ulong id;
            // Only plain decimal integers in the invariant culture are accepted. "42" parses,
            // while "-1", "1.5" or a value above ulong.MaxValue returns null.
            if (!ulong.TryParse(driverId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                Logger.Warn("'{0}' is not a driver id.", driverId);
                return null;
            }

            // Entries whose package file has disappeared are skipped. Among the rest, the first
            // match in the index's order wins.
            var info = this.DriverProvider.GetAllDrivers().FirstOrDefault(d => d.DriverId == id && File.Exists(d.DriverLocation));
            if (info == null)
            {
                Logger.Warn("Algorithm {0} is not in the algorithm index.", driverId);
                return null;
            }

            // The stream is closed as soon as GetDriverFromPackage returns, so the extractor must
            // have read what it needs by then.
            using (var package = File.OpenRead(info.DriverLocation))
            {
                return this.DriverExtractor.GetDriverFromPackage(package);
            }
        }

        /// <summary>
        /// Tells whether algorithm packages were added, removed or changed in the folders since they were last indexed,
        /// and if so brings the index up to date. False before the first <see cref="IndexDrivers"/>.
        /// </summary>
        /// <returns>True when the index changed.</returns>
        public bool HasAlgosChanged()
        {
            lock (this.sync)
            {
                // Without folders from an earlier IndexDrivers there is nothing to compare
                // against.
                if (this.indexedDirectories == null)
                {
                    return false;
                }

                return this.Synchronize(FindPackages(this.indexedDirectories));
            }
        }

        #region Helpers

        /// <summary>
        /// Gets the algorithm packages in the folders with their file times (UTC).
        /// </summary>
        private static Dictionary<string, DateTime> FindPackages(IEnumerable<string> directories)
        {
            var packages = new Dictionary<string, DateTime>();
            // Null, empty or missing folders are skipped rather than throwing. Subfolders are not
            // searched.
            foreach (var directory in directories.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
            {
                foreach (var file in Directory.GetFiles(directory, "*" + AlgoPackageExtension, SearchOption.TopDirectoryOnly))
                {
                    // Assigning by key keeps a path listed twice once instead of throwing. Times
                    // are UTC, to match the index's FileTime.
                    packages[file] = File.GetLastWriteTimeUtc(file);
                }
            }

            return packages;
        }

        /// <summary>
        /// Makes the index match the packages; returns true when anything changed.
        /// </summary>
        private bool Synchronize(Dictionary<string, DateTime> packages)
        {
            var indexed = this.DriverProvider.GetIndexedDriverFiles();
            bool changed = false;

            // Index entries for packages no longer in the folders are dropped first, and any such
            // removal counts as a change.
            foreach (var gone in indexed.Keys.Where(k => !packages.ContainsKey(k)).ToList())
            {
                this.DriverProvider.RemoveDriver(gone);
                changed = true;
            }

            DateTime indexedTime;
            // A package is skipped only when its file time equals the indexed time, or the time at
            // which it last failed to read. Any other time, including an older one, makes it be
            // read again.
            var toIndex = packages.Where(p => !((indexed.TryGetValue(p.Key, out indexedTime) || this.unreadable.TryGetValue(p.Key, out indexedTime))
                                                && indexedTime == p.Value)).ToList();
            for (int i = 0; i < toIndex.Count; i++)
            {
                var path = toIndex[i].Key;
                // The percent is taken before each package. For 4 packages it goes 0, 25, 50, 75,
                // and the final report gives 100.
                this.Report(string.Format("Indexing algorithm {0} ({1} of {2})", Path.GetFileName(path), i + 1, toIndex.Count), i * 100 / toIndex.Count);

                // Set before reading, so a package that fails still counts as a change, because
                // its old entry is removed.
                changed = true;
                // Cleared first so a package that now reads is no longer held back. A new failure
                // records it again.
                this.unreadable.Remove(path);
                try
                {
                    DriverInfo info;
                    using (var package = File.OpenRead(path))
                    {
                        info = this.DriverExtractor.GetDriverInfoFromPackage(package);
                    }

                    // The path is the index key: GetIndexedDriverFiles and RemoveDriver both match
                    // on DriverLocation.
                    info.DriverLocation = path;
                    this.DriverProvider.IndexDriver(info);
                }
                catch (Exception fault)
                {
                    // A package that cannot be read stays out of the list; the others are still indexed.
                    Logger.WarnException(string.Format("Cannot index algorithm package {0}.", path), fault);
                    // Drops the entry from an earlier readable version, so a broken package is not
                    // listed with stale data.
                    this.DriverProvider.RemoveDriver(path);
                    // Keeps the scanned time, so the package is tried again only once its file
                    // time changes.
                    this.unreadable[path] = toIndex[i].Value;
                }
            }

            // The final 100% is sent only when something was read, so a poll that finds no change
            // reports nothing.
            if (toIndex.Count > 0)
            {
                this.Report("Algorithm index updated.", 100);
            }

            return changed;
        }

        private void Report(string text, int percent)
        {
            // Read once into a local, so clearing UIProgress on another thread between the check
            // and the call cannot lead to a call on null.
            var progress = this.UIProgress;
            if (progress != null)
            {
                progress(text, percent);
            }
        }

        #endregion
    }
}

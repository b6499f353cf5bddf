using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.DriverManagement.Mapper;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;

namespace AlbeRo.Viper.UI.Service
{
    /// <summary>
    /// Indexes, lists and loads job packages (*.jobpkg) through a job index.
    /// </summary>
    public class JobService : IJobService
    {
        #region Fields

        /// <summary>
        /// The extension of job packages.
        /// </summary>
        public const string JobPackageExtension = ".jobpkg";

        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serializes IndexJobs, IndexJob and HasJobsChanged over indexedDirectories and
        /// unreadable.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// The folders given to the last <see cref="IndexJobs"/>; null until then.
        /// </summary>
        private string[] indexedDirectories;

        /// <summary>
        /// Packages that could not be read, with their file times, so they are tried again only when they change.
        /// </summary>
        private readonly Dictionary<string, DateTime> unreadable = new Dictionary<string, DateTime>();

        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="JobService"/> class.
        /// </summary>
        /// <param name="jobPackager">Reads the job packages.</param>
        /// <param name="jobProvider">The job index.</param>
        public JobService(JobPackager jobPackager, IProgrammingJobProvider jobProvider)
        {
            this.JobPackager = jobPackager;
            this.JobProvider = jobProvider;
        }

        /// <summary>
        /// Gets the packager that reads the job packages.
        /// </summary>
        public JobPackager JobPackager { get; private set; }

        /// <summary>
        /// Gets the job index.
        /// </summary>
        public IProgrammingJobProvider JobProvider { get; private set; }

        /// <summary>
        /// Brings the index up to date with the job packages in the folders: new and changed packages
        /// (by file time) are read, entries of packages that are gone are dropped.
        /// </summary>
        /// <param name="directories">The job folders.</param>
        public void IndexJobs(string[] directories)
        {
            lock (this.sync)
            {
                // Stored before the scan, so HasJobsChanged rescans these folders even if this
                // synchronization throws.
                this.indexedDirectories = directories;
                this.Synchronize(this.FindPackages(directories));
            }
        }

        /// <summary>
        /// Reads one job package into the index.
        /// </summary>
        /// <param name="path">The job package.</param>
        public void IndexJob(string path)
        {
            lock (this.sync)
            {
                // Errors reach the caller here and the package is not recorded as unreadable. A
                // package outside the indexed folders is removed again by the next IndexJobs or
                // HasJobsChanged, because it is not among the scanned packages.
                this.IndexPackage(path);
            }
        }

        /// <inheritdoc />
        public IEnumerable<JobInfo> GetAllJobs()
        {
            return this.JobProvider.GetAllJobs().ToList();
        }

        /// <inheritdoc />
        public IEnumerable<JobInfo> SearchJobIndex(string query)
        {
            return this.JobProvider.SearchJobIndex(query).ToList();
        }

        /// <summary>
        /// Tells whether job packages were added, removed or changed in the folders since they were last indexed,
        /// and if so brings the index up to date. False before the first <see cref="IndexJobs"/>.
        /// </summary>
        /// <returns>True when the index changed.</returns>
        public bool HasJobsChanged()
        {
            lock (this.sync)
            {
                if (this.indexedDirectories == null)
                {
                    return false;
                }

                return this.Synchronize(this.FindPackages(this.indexedDirectories));
            }
        }

        /// <summary>
        /// Loads a job from its package.
        /// </summary>
        /// <param name="jobId">The job's id.</param>
        /// <returns>The job, or null when no indexed job has that id.</returns>
        public IProgrammingJob GetJob(string jobId)
        {
            // JobId is compared as exact text. Entries whose package file has disappeared are
            // skipped, and the first match in the index's order wins.
            var info = this.JobProvider.GetAllJobs().FirstOrDefault(j => j.JobId == jobId && File.Exists(j.JobLocation));
            if (info == null)
            {
                Logger.Warn("Job {0} is not in the job index.", jobId);
                return null;
            }

            // The package is read again from disk, so changes made since indexing are picked up.
            // FilePath is set to the indexed location.
            var job = this.JobPackager.LoadPackage(info.JobLocation);
            job.FilePath = info.JobLocation;
            return job;
        }

        #region Helpers

        /// <summary>
        /// Gets the job packages in the folders with their file times (UTC).
        /// </summary>
        private Dictionary<string, DateTime> FindPackages(IEnumerable<string> directories)
        {
            var packages = new Dictionary<string, DateTime>();
            // Null, empty or missing folders are skipped rather than throwing. Subfolders are not
            // searched.
            foreach (var directory in directories.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
            {
                foreach (var file in Directory.GetFiles(directory, "*" + JobPackageExtension, SearchOption.TopDirectoryOnly))
                {
                    // Assigning by key keeps a path listed twice once. Times are UTC, to match the
                    // index's FileTime.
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
            var indexed = this.JobProvider.GetIndexedJobFiles();
            bool changed = false;

            // Index entries for packages no longer in the folders are dropped, and any such
            // removal counts as a change.
            foreach (var gone in indexed.Keys.Where(k => !packages.ContainsKey(k)).ToList())
            {
                this.JobProvider.RemoveJob(gone);
                changed = true;
            }

            foreach (var package in packages)
            {
                DateTime indexedTime;
                // A package is skipped only when its file time equals the indexed time, or the
                // time at which it last failed to read. Any other time triggers a new read.
                if ((indexed.TryGetValue(package.Key, out indexedTime) || this.unreadable.TryGetValue(package.Key, out indexedTime))
                    && indexedTime == package.Value)
                {
                    continue;
                }

                changed = true;
                // Cleared first so a package that now reads is no longer held back. A new failure
                // records it again.
                this.unreadable.Remove(package.Key);
                try
                {
                    this.IndexPackage(package.Key);
                }
                catch (Exception fault)
                {
                    // A package that cannot be read stays out of the list; the others are still indexed.
                    Logger.WarnException(string.Format("Cannot index job package {0}.", package.Key), fault);
                    // Drops the entry from an earlier readable version, so a broken package is not
                    // listed with stale data.
                    this.JobProvider.RemoveJob(package.Key);
                    // Keeps the scanned time, so the package is tried again only once its file
                    // time changes.
                    this.unreadable[package.Key] = package.Value;
                }
            }

            return changed;
        }

        private void IndexPackage(string path)
        {
            var job = this.JobPackager.LoadPackage(path);
            job.FilePath = path;
            var info = JobMapper.ToJobInfo(job as ProgrammingJob);
            // The path is the index key. Indexing a changed package again replaces its row instead
            // of adding one.
            info.JobLocation = path;
            this.JobProvider.IndexJob(info);
            Logger.Debug("Indexed job {0}", path);
        }

        #endregion
    }
}

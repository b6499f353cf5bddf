using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Writes and reads job packages (*.jobpkg): zip files holding the job description
    /// (<see cref="JobEntryName"/>), the algorithm package the job uses (<see cref="DriverEntryName"/> in the
    /// folder <see cref="LockedFolder"/>), the data of every memory sub-range (<c>data/</c>) and the
    /// information files of the job's adapter (<c>AdapterInfo/</c>).
    /// </summary>
    public class JobPackager
    {
        #region Members

        /// <summary>
        /// The entry of the job description.
        /// </summary>
        public const string JobEntryName = "job.xml";

        /// <summary>
        /// The folder of the entries the job only passes on (algorithm and update packages).
        /// </summary>
        public const string LockedFolder = "locked";

        /// <summary>
        /// The name of the algorithm package in <see cref="LockedFolder"/>.
        /// </summary>
        public const string DriverEntryName = "driver.algpkg";

        /// <summary>
        /// One serializer is built per type and reused by every call.
        /// </summary>
        private static readonly XmlSerializer JobSerializer = new XmlSerializer(typeof(ProgrammingJob));

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="JobPackager"/> class.
        /// </summary>
        /// <param name="archiveFactory">Reads and writes the packages.</param>
        /// <param name="driverExtractor">Reads the algorithm package inside a job package.</param>
        public JobPackager(IArchiveFactory archiveFactory, DriverExtractor driverExtractor)
        {
            this.ArchiveFactory = archiveFactory;
            this.DriverExtractor = driverExtractor;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the archive factory that reads and writes the packages.
        /// </summary>
        public IArchiveFactory ArchiveFactory { get; private set; }

        /// <summary>
        /// Gets the extractor of the algorithm package inside a job package.
        /// </summary>
        public DriverExtractor DriverExtractor { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Writes the job's operator notes into its package.
        /// </summary>
        /// <param name="job">The job, with its package path and notes.</param>
        public void SaveJobNotes(IProgrammingJob job)
        {
            // A null job also ends up here, and the exception then carries no file name.
            if (job == null || string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
            {
                throw new FileNotFoundException("The job has no package to keep its notes in.", job == null ? null : job.FilePath);
            }

            XDocument description;
            // job.xml is read completely into memory before the same file is rewritten below.
            using (var archive = this.ArchiveFactory.ExtractArchive(job.FilePath))
            using (var xml = new MemoryStream())
            {
                // ExtractFile rewinds xml, so XDocument.Load reads it from the start.
                archive.ExtractFile(JobEntryName, xml);
                description = XDocument.Load(xml);
            }

            // Only the Notes element changes. A job.xml without one gets it added at the end of
            // the root.
            var notes = description.Root.Element("Notes");
            if (notes == null)
            {
                description.Root.Add(notes = new XElement("Notes"));
            }

            // Null notes are stored as an empty element.
            notes.Value = job.Notes ?? string.Empty;
            // This archive serves only to call AddFileToExistingArchive. That call opens
            // job.FilePath on its own and keeps every other entry.
            using (var archive = this.ArchiveFactory.CreateArchive())
            using (var xml = new MemoryStream())
            {
                description.Save(xml);
                // Save left the stream at its end. The data is read from its current position when
                // the archive is saved.
                xml.Position = 0;
                archive.AddFileToExistingArchive(job.FilePath, JobEntryName, xml);
            }
        }

        /// <summary>
        /// Writes a job package. The data of each range is taken from its sub-range files, from the package
        /// the job was loaded from (<see cref="IProgrammingJob.FilePath"/>, for a re-save), or from the
        /// user's image file when the range has no sub-ranges. The job object is not changed, except
        /// <see cref="ProgrammingJob.TotalDataSize"/>.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="driverPackage">The algorithm package the job uses, read from its current position.</param>
        /// <param name="output">Receives the job package.</param>
        /// <param name="algoDirectory">The algorithm folder, whose <c>AdapterInfo</c> files of the job's adapter are packaged.</param>
        public void SavePackage(ProgrammingJob job, Stream driverPackage, Stream output, string algoDirectory)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            // Every temp file is recorded here. The files must outlive archive.Save, because
            // entries are read only then. The finally block deletes them after the archive is
            // disposed.
            var tempFiles = new List<string>();
            // The previous package is opened only when some sub-range file is missing from disk.
            // It is then shared by all later ranges.
            ArchiveFile oldPackage = null;
            try
            {
                using (var archive = this.ArchiveFactory.CreateArchive())
                {
                    // AddEntry takes a file path, so the algorithm package stream is copied to a
                    // temp file.
                    string driverFile = NewTempFile(tempFiles);
                    using (var file = File.Create(driverFile))
                    {
                        driverPackage.CopyTo(file);
                    }

                    // This gives "locked/driver.algpkg", the same name LoadPackage builds from
                    // DriverEntryName and LockedFolder.
                    archive.AddEntry(LockedFolder + "/" + DriverEntryName, driverFile, false);

                    // Ranges are rewritten on an XML round-trip copy, so the caller's job keeps
                    // its paths. Only what the serializer writes is carried over.
                    var copy = Clone(job);
                    long total = 0;
                    for (int i = 0; i < copy.Ranges.Count; i++)
                    {
                        var range = copy.Ranges[i];
                        // A range with no sub-ranges but with an existing user file gets one
                        // sub-range over the whole range. A range with neither adds no data.
                        if (range.SubRangeIndexes.Count == 0 && File.Exists(range.UserDataPath))
                        {
                            range.SubRangeIndexes.Add(new MemorySubRange(range.UserDataPath, range.StartByteOffset, 0, range.ByteLength, 0));
                        }

                        for (int j = 0; j < range.SubRangeIndexes.Count; j++)
                        {
                            var subRange = range.SubRangeIndexes[j];
                            string source = subRange.DataFile;
                            // A single sub-range at file offset 0 in the user file stores only
                            // ByteLength bytes from FileStart. For example, FileStart 256 with
                            // ByteLength 512 stores bytes 256 to 767.
                            if (source == range.UserDataPath && range.SubRangeIndexes.Count == 1 && subRange.FileOffset == 0)
                            {
                                source = CopyPart(range.UserDataPath, range.FileStart, range.ByteLength, tempFiles);
                            }
                            else if (!File.Exists(source))
                            {
                                // A source that is not on disk is taken as an entry name in the
                                // package the job was loaded from, which is what a re-save
                                // produces.
                                if (oldPackage == null)
                                {
                                    if (string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
                                    {
                                        // The range number in the message is 1-based, while entry
                                        // names use 0-based numbers.
                                        throw new FileNotFoundException(string.Format("Data of range {0} not found: {1}", i + 1, subRange.DataFile), subRange.DataFile);
                                    }

                                    oldPackage = this.ArchiveFactory.ExtractArchive(job.FilePath);
                                }

                                // The entry is copied out, so at save time the new archive reads
                                // only files on disk.
                                source = NewTempFile(tempFiles);
                                using (var file = File.Create(source))
                                {
                                    oldPackage.ExtractFile(subRange.DataFile, file);
                                }
                            }

                            // The names are 0-based and unique per range and sub-range, so no
                            // entry replaces another. For example, the second sub-range of the
                            // first range becomes "data/range0_1.bin".
                            subRange.DataFile = string.Format("data/range{0}_{1}.bin", i, j);
                            subRange.MemoryRegionIndex = range.MemoryRegionIndex;
                            archive.AddEntry(subRange.DataFile, source, false);
                            // The total adds up sub-range lengths, not file sizes. For example,
                            // 4096 + 2048 gives 6144.
                            total += subRange.ByteLength;
                        }

                        // The saved job carries no location. LoadPackage sets it to the package
                        // path.
                        range.IsJobPackage = true;
                        range.JobDataLocation = null;
                    }

                    copy.TotalDataSize = total;
                    // This is the only change made to the caller's job.
                    job.TotalDataSize = total;

                    // The job is serialized after the loop, so job.xml holds the renamed data
                    // entries.
                    string jobFile = NewTempFile(tempFiles);
                    using (var file = File.Create(jobFile))
                    {
                        JobSerializer.Serialize(file, copy);
                    }

                    archive.AddEntry(JobEntryName, jobFile, false);

                    // Adapter files are skipped when there is no algorithm folder or no driver.
                    string adapterInfo = string.IsNullOrEmpty(algoDirectory) || job.Driver == null ? null : Path.Combine(algoDirectory, "AdapterInfo");
                    if (adapterInfo != null && Directory.Exists(adapterInfo))
                    {
                        // This matches every name that starts with the adapter id. For example, id
                        // "A1" also matches "A10.xml".
                        foreach (var info in Directory.GetFiles(adapterInfo, job.Driver.AdapterId + "*.xml"))
                        {
                            archive.AddEntry("AdapterInfo/" + Path.GetFileName(info), info, false);
                        }
                    }

                    // All entry sources are read here, so user files and temp files must still
                    // exist at this point.
                    archive.Save(output);
                }
            }
            finally
            {
                if (oldPackage != null)
                {
                    oldPackage.Dispose();
                }

                foreach (var file in tempFiles)
                {
                    // File.Delete does not throw for a file that is already gone.
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Reads a job package: the job with its signed driver (settings, adapter and part name as saved),
        /// its ranges pointing into the package.
        /// </summary>
        /// <param name="path">The job package.</param>
        /// <returns>The job, with <see cref="IProgrammingJob.FilePath"/> set.</returns>
        /// <exception cref="InvalidDataException">The package's algorithm signature is not valid.</exception>
        public IProgrammingJob LoadPackage(string path)
        {
            ProgrammingJob job;
            IDriver driver;
            using (var archive = this.ArchiveFactory.ExtractArchive(path))
            {
                using (var xml = new MemoryStream())
                {
                    // ExtractFile rewinds xml, so the serializer reads job.xml from its start.
                    archive.ExtractFile(JobEntryName, xml);
                    job = (ProgrammingJob)JobSerializer.Deserialize(xml);
                }

                using (var package = new MemoryStream())
                {
                    // This reads "locked/driver.algpkg". The stream is rewound, so
                    // GetDriverFromPackage reads it whole and checks its signature.
                    archive.ExtractFile(DriverEntryName, LockedFolder, package);
                    driver = this.DriverExtractor.GetDriverFromPackage(package);
                }
            }

            // The driver comes from the signed package. Only adapter, menu name, enabled flags and
            // input values are taken from job.xml. Nothing is applied if DriverData is null or the
            // driver is not a DeviceDriver.
            ApplySavedDriverState(job.DriverData, driver as DeviceDriver);
            job.Driver = driver;
            job.FilePath = path;
            foreach (var range in job.Ranges)
            {
                range.IsJobPackage = true;
                // Ranges read their data from this package. SavePackage clears this location
                // again.
                range.JobDataLocation = path;
            }

            return job;
        }

        private static void ApplySavedDriverState(DeviceDriver saved, DeviceDriver driver)
        {
            if (saved == null || driver == null)
            {
                return;
            }

            // The adapter is copied even when the saved value is null or empty.
            driver.AdapterId = saved.AdapterId;
            // An empty saved menu name keeps the package's own name.
            if (!string.IsNullOrEmpty(saved.DeviceMenuName))
            {
                driver.DeviceMenuName = saved.DeviceMenuName;
            }

            CopyEnabled(saved.PreRegionOperations, driver.PreRegionOperations);
            CopyEnabled(saved.PostRegionOperations, driver.PostRegionOperations);
            foreach (var input in saved.Inputs)
            {
                // Inputs are matched on name, type and index. Saved inputs the package driver
                // lacks are dropped, and null values are skipped.
                var target = driver.Inputs.FirstOrDefault(x => x.Name == input.Name && x.InputType == input.InputType && x.Index == input.Index);
                if (target != null && input.Value != null)
                {
                    target.SetValue(driver, input.Value);
                }
            }
        }

        private static void CopyEnabled(IList<IRun> saved, IList<IRun> operations)
        {
            foreach (var operation in operations.OfType<RunOperation>())
            {
                // Only RunOperation items count. The first saved item with the same name wins.
                // Operations with no match keep their current flag.
                var match = saved.OfType<RunOperation>().FirstOrDefault(x => x.Name == operation.Name);
                if (match != null)
                {
                    operation.Enabled = match.Enabled;
                }
            }
        }

        /// <summary>
        /// This is a deep copy through the same serializer that writes job.xml.
        /// </summary>
        private static ProgrammingJob Clone(ProgrammingJob job)
        {
            using (var xml = new MemoryStream())
            {
                JobSerializer.Serialize(xml, job);
                xml.Position = 0;
                return (ProgrammingJob)JobSerializer.Deserialize(xml);
            }
        }

        private static string CopyPart(string path, long start, long length, List<string> tempFiles)
        {
            string part = NewTempFile(tempFiles);
            using (var input = File.OpenRead(path))
            using (var output = File.Create(part))
            {
                // Seeking past the end is allowed, and the reads below then return 0 at once.
                input.Seek(start, SeekOrigin.Begin);
                // With a 1 MiB buffer, 3 MiB is copied in three reads.
                var buffer = new byte[1024 * 1024];
                while (length > 0)
                {
                    // Min keeps the count within the buffer, so the cast to int cannot overflow.
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read <= 0)
                    {
                        // A file shorter than start + length gives a shorter part, without an
                        // error.
                        break;
                    }

                    output.Write(buffer, 0, read);
                    length -= read;
                }
            }

            return part;
        }

        private static string NewTempFile(List<string> tempFiles)
        {
            // GetTempFileName creates the file empty. Recording it lets the caller's cleanup
            // delete it.
            string file = Path.GetTempFileName();
            tempFiles.Add(file);
            return file;
        }

        #endregion
    }
}

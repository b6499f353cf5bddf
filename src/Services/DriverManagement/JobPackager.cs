using System;
using System.IO;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Writes job packages (*.jobpkg) and the notes kept in them.
    /// </summary>
    public class JobPackager
    {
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

        /// <summary>
        /// Gets the archive factory that reads and writes the packages.
        /// </summary>
        public IArchiveFactory ArchiveFactory { get; private set; }

        /// <summary>
        /// Gets the extractor of the algorithm package inside a job package.
        /// </summary>
        public DriverExtractor DriverExtractor { get; private set; }

        /// <summary>
        /// Writes the job's operator notes into its package.
        /// </summary>
        /// <param name="job">The job, with its package path and notes.</param>
        public void SaveJobNotes(IProgrammingJob job)
        {
            throw new NotImplementedException("Issue #4: JobPackager.SaveJobNotes");
        }

        /// <summary>
        /// Writes a job package.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="driverPackage">The algorithm package the job uses.</param>
        /// <param name="output">Receives the job package.</param>
        /// <param name="algoDirectory">The algorithm folder.</param>
        public void SavePackage(ProgrammingJob job, Stream driverPackage, Stream output, string algoDirectory)
        {
            throw new NotImplementedException("Issue #4: JobPackager.SavePackage");
        }
    }
}

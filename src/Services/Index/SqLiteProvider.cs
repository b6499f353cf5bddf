using System;
using System.Collections.Generic;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;

namespace AlbeRo.Viper.UI.Service.Provider.SQLite
{
    /// <summary>
    /// The SQLite indexes of jobs, algorithms and programmers, one database per folder.
    /// </summary>
    public class SqLiteProvider : IProgrammingJobProvider, IDriverListProvider, IProgrammerProvider, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqLiteProvider"/> class. Nothing is opened until first use.
        /// </summary>
        /// <param name="jobIndexDirectory">The folder of the job index.</param>
        /// <param name="algoIndexDirectory">The folder of the algorithm index.</param>
        /// <param name="programmerIndexDirectory">The folder of the programmer list.</param>
        public SqLiteProvider(string jobIndexDirectory, string algoIndexDirectory, string programmerIndexDirectory)
        {
            this.JobIndexDirectory = jobIndexDirectory;
            this.AlgoIndexDirectory = algoIndexDirectory;
            this.ProgrammerIndexDirectory = programmerIndexDirectory;
        }

        /// <summary>
        /// Gets the folder of the job index.
        /// </summary>
        public string JobIndexDirectory { get; private set; }

        /// <summary>
        /// Gets the folder of the algorithm index.
        /// </summary>
        public string AlgoIndexDirectory { get; private set; }

        /// <summary>
        /// Gets the folder of the programmer list.
        /// </summary>
        public string ProgrammerIndexDirectory { get; private set; }

        #region Jobs

        /// <inheritdoc />
        public void IndexJob(JobInfo job)
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.IndexJob");
        }

        #endregion

        #region Algorithms

        /// <inheritdoc />
        public void IndexDriver(DriverInfo driver)
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.IndexDriver");
        }

        /// <inheritdoc />
        public void RemoveAllDrivers()
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.RemoveAllDrivers");
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> GetAllDrivers()
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.GetAllDrivers");
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> SearchDriverIndex(string query)
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.SearchDriverIndex");
        }

        #endregion

        #region Programmers

        /// <inheritdoc />
        public IEnumerable<ProgrammerInfoV1> GetAllProgrammers()
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.GetAllProgrammers");
        }

        /// <inheritdoc />
        public void AddProgrammer(ProgrammerInfoV1 programmer)
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.AddProgrammer");
        }

        /// <inheritdoc />
        public void RemoveProgrammer(ProgrammerInfoV1 programmer)
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.RemoveProgrammer");
        }

        /// <inheritdoc />
        public void UpdateProgrammer(ProgrammerInfoV1 programmer)
        {
            throw new NotImplementedException("Issue #5: SqLiteProvider.UpdateProgrammer");
        }

        #endregion

        /// <summary>
        /// Closes the open databases.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

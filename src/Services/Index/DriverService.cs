using System;
using System.Collections.Generic;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;

namespace AlbeRo.Viper.UI.Service
{
    /// <summary>
    /// Indexes, lists and loads algorithm packages through an algorithm index.
    /// </summary>
    public class DriverService : IDriverListService
    {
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

        /// <inheritdoc />
        public void IndexDrivers(string[] directories)
        {
            throw new NotImplementedException("Issue #5: DriverService.IndexDrivers");
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> GetAllDrivers()
        {
            throw new NotImplementedException("Issue #5: DriverService.GetAllDrivers");
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> SearchDriverIndex(string query)
        {
            throw new NotImplementedException("Issue #5: DriverService.SearchDriverIndex");
        }

        /// <inheritdoc />
        public IDriver GetDriver(string driverId)
        {
            throw new NotImplementedException("Issue #5: DriverService.GetDriver");
        }

        /// <inheritdoc />
        public bool HasAlgosChanged()
        {
            throw new NotImplementedException("Issue #5: DriverService.HasAlgosChanged");
        }
    }
}

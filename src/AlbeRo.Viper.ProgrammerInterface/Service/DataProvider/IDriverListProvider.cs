using System;
using System.Collections.Generic;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.ProgrammerInterface.Service.DataProvider
{
    /// <summary>
    /// Keeps the index of algorithm packages.
    /// </summary>
    public interface IDriverListProvider
    {
        /// <summary>
        /// Adds or replaces an algorithm's index entry.
        /// </summary>
        /// <param name="driver">The algorithm's index entry.</param>
        void IndexDriver(DriverInfo driver);

        /// <summary>
        /// Removes the index entries of an algorithm package.
        /// </summary>
        /// <param name="driverLocation">The path of the algorithm package.</param>
        void RemoveDriver(string driverLocation);

        /// <summary>
        /// Gets every indexed algorithm.
        /// </summary>
        /// <returns>The algorithms.</returns>
        IEnumerable<DriverInfo> GetAllDrivers();

        /// <summary>
        /// Gets the indexed algorithms matching a search text.
        /// </summary>
        /// <param name="query">The search text.</param>
        /// <returns>The matching algorithms.</returns>
        IEnumerable<DriverInfo> SearchDriverIndex(string query);

        /// <summary>
        /// Gets the indexed algorithm packages and their file times (UTC) when they were indexed.
        /// </summary>
        /// <returns>File time by package path.</returns>
        IDictionary<string, DateTime> GetIndexedDriverFiles();
    }
}

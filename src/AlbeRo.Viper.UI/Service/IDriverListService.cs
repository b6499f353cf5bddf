using System;
using System.Collections.Generic;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.UI.Service
{
    /// <summary>
    /// Indexes, lists and loads algorithm packages.
    /// </summary>
    public interface IDriverListService
    {
        /// <summary>
        /// Sets the callback that reports indexing progress (text, percent).
        /// </summary>
        Action<string, int> UIProgress { set; }

        /// <summary>
        /// Indexes the algorithm packages in the folders.
        /// </summary>
        /// <param name="directories">The algorithm folders.</param>
        void IndexDrivers(string[] directories);

        /// <summary>
        /// Gets every indexed algorithm.
        /// </summary>
        /// <returns>The algorithms' index entries.</returns>
        IEnumerable<DriverInfo> GetAllDrivers();

        /// <summary>
        /// Gets the indexed algorithms matching a search text.
        /// </summary>
        /// <param name="query">The search text.</param>
        /// <returns>The matching algorithms' index entries.</returns>
        IEnumerable<DriverInfo> SearchDriverIndex(string query);

        /// <summary>
        /// Loads an algorithm.
        /// </summary>
        /// <param name="driverId">The algorithm's id.</param>
        /// <returns>The algorithm's driver.</returns>
        IDriver GetDriver(string driverId);

        /// <summary>
        /// Tells whether the algorithm folders changed since they were last indexed.
        /// </summary>
        /// <returns>True when they did.</returns>
        bool HasAlgosChanged();
    }
}

using System.Collections.Generic;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.ProgrammerInterface.Service.DataProvider
{
    /// <summary>
    /// Keeps the list of programmers.
    /// </summary>
    public interface IProgrammerProvider
    {
        /// <summary>
        /// Gets every programmer in the list.
        /// </summary>
        /// <returns>The programmers.</returns>
        IEnumerable<ProgrammerInfoV1> GetAllProgrammers();

        /// <summary>
        /// Adds a programmer.
        /// </summary>
        /// <param name="programmer">The programmer.</param>
        void AddProgrammer(ProgrammerInfoV1 programmer);

        /// <summary>
        /// Removes a programmer.
        /// </summary>
        /// <param name="programmer">The programmer.</param>
        void RemoveProgrammer(ProgrammerInfoV1 programmer);

        /// <summary>
        /// Stores a programmer's changed details.
        /// </summary>
        /// <param name="programmer">The programmer.</param>
        void UpdateProgrammer(ProgrammerInfoV1 programmer);
    }
}

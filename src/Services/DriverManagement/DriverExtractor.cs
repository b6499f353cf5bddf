using System;
using System.IO;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Security;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Reads algorithm packages (*.algpkg).
    /// </summary>
    public class DriverExtractor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DriverExtractor"/> class.
        /// </summary>
        /// <param name="archiveFactory">Opens the packages.</param>
        /// <param name="validator">Checks the signature of the package's driver description.</param>
        public DriverExtractor(IArchiveFactory archiveFactory, DSAXmlValidator validator)
        {
            this.ArchiveFactory = archiveFactory;
            this.Validator = validator;
        }

        /// <summary>
        /// Gets the archive factory that opens the packages.
        /// </summary>
        public IArchiveFactory ArchiveFactory { get; private set; }

        /// <summary>
        /// Gets the signature validator.
        /// </summary>
        public DSAXmlValidator Validator { get; private set; }

        /// <summary>
        /// Reads the description of the algorithm in a package.
        /// </summary>
        /// <param name="package">The algorithm package.</param>
        /// <returns>The algorithm's description.</returns>
        public DriverInfo GetDriverInfoFromPackage(Stream package)
        {
            throw new NotImplementedException("Issue #4: DriverExtractor.GetDriverInfoFromPackage");
        }
    }
}

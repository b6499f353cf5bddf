using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement.Mapper;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Security;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Reads algorithm packages (*.algpkg): zip files holding the signed XML description of a
    /// <see cref="DeviceDriver"/> as <see cref="DriverEntryName"/>.
    /// </summary>
    public class DriverExtractor
    {
        /// <summary>
        /// The entry of the signed driver description in an algorithm package.
        /// </summary>
        public const string DriverEntryName = "driver.xml";

        /// <summary>
        /// One serializer is built per type and reused by every call.
        /// </summary>
        private static readonly XmlSerializer DriverSerializer = new XmlSerializer(typeof(DeviceDriver));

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
        /// <param name="package">The algorithm package; a file stream also gives the row its location.</param>
        /// <returns>The algorithm's description.</returns>
        public DriverInfo GetDriverInfoFromPackage(Stream package)
        {
            // For a stream that is not a FileStream, the location keeps the value ToDriverInfo
            // gives it.
            var info = this.GetDriverFromPackage(package).ToDriverInfo();
            var file = package as FileStream;
            if (file != null)
            {
                info.DriverLocation = file.Name;
            }

            return info;
        }

        /// <summary>
        /// Reads the driver of an algorithm package, after checking its signature.
        /// </summary>
        /// <param name="package">The algorithm package, read from its current position.</param>
        /// <returns>The driver, completed once (<see cref="IDriver.InitOnce"/>).</returns>
        /// <exception cref="InvalidDataException">The package has no driver description or its signature is not valid.</exception>
        public IDriver GetDriverFromPackage(Stream package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            // The archive factory opens archives by path, so the package is first copied to a temp
            // file. The finally block deletes that file on both success and failure.
            string tempFile = Path.GetTempFileName();
            try
            {
                using (var file = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                {
                    package.CopyTo(file);
                }

                // Whitespace is kept so the document matches the signed bytes. Dropping it could
                // change the digest and fail validation.
                var document = new XmlDocument { PreserveWhitespace = true };
                byte[] description;
                using (var archive = this.ArchiveFactory.ExtractArchive(tempFile))
                {
                    // The name must equal "driver.xml" apart from case, so only an entry at the
                    // archive's root matches.
                    var entry = archive.FileEntries.FirstOrDefault(e => string.Equals(e.Filename, DriverEntryName, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        throw new InvalidDataException("The algorithm package holds no " + DriverEntryName + ".");
                    }

                    using (var xml = new MemoryStream())
                    {
                        // The stored name is used, so a difference in case still finds the entry.
                        // ExtractFile rewinds xml, so Load below reads it from the start.
                        archive.ExtractFile(entry.Filename, xml);
                        // The raw bytes are kept so the driver is deserialized from exactly the
                        // bytes whose signature is checked.
                        description = xml.ToArray();
                        document.Load(xml);
                    }
                }

                // The signature is checked before anything is deserialized. An invalid package
                // never yields a driver.
                if (!this.Validator.IsValid(document))
                {
                    throw new InvalidDataException("The signature of the algorithm package is not valid.");
                }

                var driver = (DeviceDriver)DriverSerializer.Deserialize(new MemoryStream(description));
                driver.InitOnce();
                return driver;
            }
            finally
            {
                // The archive was disposed when its using block ended, so the temp file is no
                // longer open when it is deleted.
                File.Delete(tempFile);
            }
        }
    }
}

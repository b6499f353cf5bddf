using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// Device maker.
    /// </summary>
    public class Manufacturer
    {
        /// <summary>Name of the maker.</summary>
        public string Name { get; set; }

        /// <summary>The name.</summary>
        public override string ToString()
        {
            // A null name prints as an empty string, never as null.
            return this.Name ?? string.Empty;
        }
    }

    /// <summary>
    /// Oldest hardware revisions of the programmer an algorithm runs on.
    /// </summary>
    public class MinHardwareConstraints
    {
        /// <summary>Creates constraints that accept every revision.</summary>
        public MinHardwareConstraints()
        {
            this.MinMainBoardVersion = "0.0.0.0";
            this.MinInterposerVersion = "0.0.0.0";
            this.MinCacheModuleVersion = "0.0.0.0";
        }

        /// <summary>Oldest main board revision.</summary>
        public string MinMainBoardVersion { get; set; }

        /// <summary>Oldest interposer revision.</summary>
        public string MinInterposerVersion { get; set; }

        /// <summary>Oldest cache module revision.</summary>
        public string MinCacheModuleVersion { get; set; }
    }

    /// <summary>
    /// Versions of an algorithm and the versions of programmer and Job Creator it needs.
    /// </summary>
    public class AlgoVersioning
    {
        /// <summary>Creates versioning with no constraints.</summary>
        public AlgoVersioning()
        {
            this.FpgaId = string.Empty;
            this.BuildVersion = "0.0.0.0";
            this.MinFirmwareVersion = "0.0.0.0";
            this.MinJobCreatorVersion = "0.0.0.0";
            // A default far in the past.
            this.AnnualProgrammerService = "2000-01-01";
            this.Author = Author.AlbeRo;
            // Never null on a new instance, so callers can read the nested versions directly.
            this.MinHardwareConstraints = new MinHardwareConstraints();
        }

        /// <summary>FPGA image the algorithm needs on the programmer.</summary>
        public string FpgaId { get; set; }

        /// <summary>Build version of the algorithm ("major.minor.build.revision").</summary>
        public string BuildVersion { get; set; }

        /// <summary>Oldest programmer firmware that runs the algorithm.</summary>
        public string MinFirmwareVersion { get; set; }

        /// <summary>Oldest Job Creator that may package a job of the algorithm.</summary>
        public string MinJobCreatorVersion { get; set; }

        /// <summary>Release date of the algorithm (a date string); a programmer's service licence must not be older.</summary>
        public string AnnualProgrammerService { get; set; }

        /// <summary>Who wrote the algorithm.</summary>
        public Author Author { get; set; }

        /// <summary>Oldest hardware revisions the algorithm runs on.</summary>
        public MinHardwareConstraints MinHardwareConstraints { get; set; }
    }

    /// <summary>
    /// Access levels a user can choose and the setting classes each one shows.
    /// </summary>
    public class ConfigurationAccessLevel
    {
        /// <summary>Creates the levels; the current level is the standard one (basic and advanced settings).</summary>
        public ConfigurationAccessLevel()
        {
            // Each entry holds its own list. "Performance" gets a fresh list from the static
            // getter, so changing one entry never changes another.
            this.AccessLevelDictionary = new Dictionary<string, List<ConfigurationAccess>>
            {
                { "Standard", new List<ConfigurationAccess> { ConfigurationAccess.Basic, ConfigurationAccess.Advanced } },
                { "Basic", new List<ConfigurationAccess> { ConfigurationAccess.Basic } },
                { "Performance", Performance }
            };
            // A separate list with the same content as "Standard": editing it leaves the
            // dictionary unchanged. A reference comparison with the "Standard" entry is never
            // true.
            this.CurrentAccessLevel = new List<ConfigurationAccess> { ConfigurationAccess.Basic, ConfigurationAccess.Advanced };
        }

        /// <summary>The setting classes a performance user sees (every class).</summary>
        public static List<ConfigurationAccess> Performance
        {
            get
            {
                // Built anew on every get, so callers may change the result freely. Two reads are
                // never the same instance.
                return new List<ConfigurationAccess> { ConfigurationAccess.Basic, ConfigurationAccess.Advanced, ConfigurationAccess.Performance };
            }
        }

        /// <summary>Level name to the setting classes it shows.</summary>
        public Dictionary<string, List<ConfigurationAccess>> AccessLevelDictionary { get; private set; }

        /// <summary>Setting classes the user may see and edit.</summary>
        public List<ConfigurationAccess> CurrentAccessLevel { get; set; }
    }

    /// <summary>
    /// A validation error of a job or driver.
    /// </summary>
    public class DriverValidationError
    {
        /// <summary>No driver in the job.</summary>
        public const int NoDriver = 1;

        /// <summary>A range names a region the driver does not have.</summary>
        public const int InvalidRegion = 2;

        /// <summary>A range has no image.</summary>
        public const int NoImage = 3;

        /// <summary>A range's image file is missing.</summary>
        public const int MissingImage = 4;

        /// <summary>A range lies outside its region or is not aligned.</summary>
        public const int RangeOutOfRegion = 5;

        /// <summary>Two ranges of a region overlap, or a single-image region has several.</summary>
        public const int RangeConflict = 6;

        /// <summary>A device setting has no valid value.</summary>
        public const int InvalidSetting = 7;

        /// <summary>Creates an error.</summary>
        public DriverValidationError(int code, string message)
        {
            this.Code = code;
            this.Message = message;
        }

        /// <summary>Error code (0 = found by the presenter).</summary>
        public int Code { get; private set; }

        /// <summary>Text for the user.</summary>
        public string Message { get; private set; }

        /// <summary>The message, with its code when there is one.</summary>
        public override string ToString()
        {
            // Code 0 shows the bare message; any other code is prefixed, e.g. "Error 2: ...".
            return this.Code == 0 ? this.Message : string.Format("Error {0}: {1}", this.Code, this.Message);
        }
    }

    /// <summary>
    /// The parts of a driver id: the algorithm number (high 32 bits) and its version
    /// (major: bits 31-24, minor: bits 23-16, build: bits 15-0).
    /// </summary>
    [CLSCompliant(false)]
    public class DriverIdComponents
    {
        /// <summary>Splits a driver id.</summary>
        public DriverIdComponents(ulong driverId)
        {
            this.DriverId = driverId;
            // The shift leaves exactly the top 32 bits, so the cast drops nothing.
            this.AlgorithmNumber = (uint)(driverId >> 32);
            // The mask strips the algorithm number that the shift leaves above bit 7. Example: id
            // 0x0000002A01020003 gives algorithm 42, major 1, minor 2, build 3.
            this.Major = (int)((driverId >> 24) & 0xFF);
            this.Minor = (int)((driverId >> 16) & 0xFF);
            // Build takes the low 16 bits, so it ranges 0-65535 while major and minor stop at 255.
            this.Build = (int)(driverId & 0xFFFF);
        }

        /// <summary>The whole id.</summary>
        public ulong DriverId { get; private set; }

        /// <summary>Number of the algorithm, the same for all its versions.</summary>
        public uint AlgorithmNumber { get; private set; }

        /// <summary>Major version.</summary>
        public int Major { get; private set; }

        /// <summary>Minor version.</summary>
        public int Minor { get; private set; }

        /// <summary>Build number.</summary>
        public int Build { get; private set; }

        /// <summary>The version as "major.minor.build".</summary>
        public string FormattedVersion
        {
            // For the example id above this gives "1.2.3". Numbers are decimal and not
            // zero-padded.
            get { return string.Format("{0}.{1}.{2}", this.Major, this.Minor, this.Build); }
        }
    }

    /// <summary>
    /// Byte-swap options applied to an image before it is programmed.
    /// </summary>
    public class DataSwapOptions
    {
    }

    /// <summary>
    /// Format conversion applied to an image file before it is programmed.
    /// </summary>
    public class FileTransformOptions
    {
    }
}

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// One row of the algorithm index, of the remote algorithm list (serialised as XML) and of the device list.
    /// </summary>
    [CLSCompliant(false)]
    public class DriverInfo
    {
        /// <summary>Creates an empty row.</summary>
        public DriverInfo()
        {
            // Strings start empty rather than null, so ToString and callers never meet a null
            // field of a fresh row.
            this.Name = string.Empty;
            this.DriverFeature = string.Empty;
            this.Manufacturer = string.Empty;
            this.DeviceMenuName = string.Empty;
            this.DevicePackage = string.Empty;
            this.DriverLocation = string.Empty;
            this.PartNames = new List<string>();
        }

        /// <summary>Driver id (algorithm number and version).</summary>
        public ulong DriverId { get; set; }

        /// <summary>Algorithm name.</summary>
        public string Name { get; set; }

        /// <summary>Feature text of the algorithm.</summary>
        public string DriverFeature { get; set; }

        /// <summary>Device maker.</summary>
        public string Manufacturer { get; set; }

        /// <summary>Part name shown in menus.</summary>
        public string DeviceMenuName { get; set; }

        /// <summary>Device package.</summary>
        public string DevicePackage { get; set; }

        /// <summary>Path (or, in a remote list, the file name) of the algorithm package.</summary>
        public string DriverLocation { get; set; }

        /// <summary>Whether this row is one of several part names of the same package.</summary>
        public bool PartNameDuplicate { get; set; }

        /// <summary>Part names the package serves.</summary>
        [XmlArrayItem("PartName")]
        public List<string> PartNames { get; set; }

        /// <summary>Socket adapter of the algorithm.</summary>
        public uint AdapterId { get; set; }

        /// <summary>Release state of the algorithm.</summary>
        public ReleaseStatus ReleaseStatus { get; set; }

        /// <summary>Version of the algorithm taken from the driver id ("major.minor.build").</summary>
        [XmlIgnore]
        public string ConvertedAlgoVersion
        {
            // Computed from DriverId on every read, so it always follows the id.
            get { return new DriverIdComponents(this.DriverId).FormattedVersion; }
        }

        /// <summary>Copies a row, with its own list of part names.</summary>
        public static DriverInfo DeepCopy(DriverInfo source)
        {
            if (source == null)
            {
                return null;
            }

            // MemberwiseClone copies every field, but PartNames would still point at the source's
            // list.
            var copy = (DriverInfo)source.MemberwiseClone();
            // The copy gets its own list, so changing one row's part names never alters the other;
            // a null list in the source becomes an empty list.
            copy.PartNames = source.PartNames == null ? new List<string>() : new List<string>(source.PartNames);
            return copy;
        }

        /// <summary>Maker, part, package, algorithm and version.</summary>
        public override string ToString()
        {
            // Empty fields leave double spaces; a result looks like "Maker Part PLCC44 - Algo
            // V1.2.3".
            return string.Format("{0} {1} {2} - {3} V{4}", this.Manufacturer, this.DeviceMenuName, this.DevicePackage, this.Name, this.ConvertedAlgoVersion);
        }
    }
}

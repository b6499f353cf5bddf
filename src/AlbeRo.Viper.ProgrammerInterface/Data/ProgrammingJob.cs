using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// A programming job. XML-serialisable (<c>new XmlSerializer(typeof(ProgrammingJob))</c>) when its driver
    /// is a <see cref="DeviceDriver"/>.
    /// </summary>
    [CLSCompliant(false)]
    public class ProgrammingJob : IProgrammingJob
    {
        #region Constructors

        /// <summary>Creates a job without a driver (for XML).</summary>
        public ProgrammingJob()
        {
            // XmlSerializer calls this constructor and then sets only the elements present.
            // Elements missing from a package keep these defaults: archive mode 0, MatchLatest for
            // both mismatch modes, and version 1.0.0.0.
            this.Name = string.Empty;
            this.Description = string.Empty;
            this.FilePath = string.Empty;
            this.JobId = string.Empty;
            this.Keywords = string.Empty;
            this.Notes = string.Empty;
            // Local time, not UTC.
            this.Modified = DateTime.Now;
            this.Ranges = new List<MemoryRange>();
            this.VersionControls = new Collection<VersionControl>();
            this.ArchiveMode = JobArchiveMode.Disabled;
            this.FirmwareMismatchMode = (int)VersionMismatchMode.MatchLatest;
            this.HardwareMismatchMode = (int)VersionMismatchMode.MatchLatest;
            this.Version = new Version(1, 0, 0, 0);
            this.MinRuntimeVersion = new Version(1, 0, 0, 0);
        }

        /// <summary>Creates a new job for a driver.</summary>
        public ProgrammingJob(IDriver driver)
            : this()
        {
            // The driver is not checked here. Validate reports a null driver.
            this.Driver = driver;
        }

        #endregion

        #region IProgrammingJob

        /// <summary>Job name.</summary>
        public string Name { get; set; }

        /// <summary>Description.</summary>
        public string Description { get; set; }

        /// <summary>Last save time.</summary>
        public DateTime Modified { get; set; }

        /// <summary>Path of the job package; set when the package is read, not stored in it.</summary>
        [XmlIgnore]
        public string FilePath { get; set; }

        /// <summary>The job's driver (XML: <see cref="DriverData"/>).</summary>
        [XmlIgnore]
        public IDriver Driver { get; set; }

        /// <summary>Images placed in the driver's memory regions (XML: <see cref="RangeItems"/>).</summary>
        [XmlIgnore]
        public IList<MemoryRange> Ranges { get; private set; }

        /// <summary>Job id (a GUID).</summary>
        public string JobId { get; set; }

        /// <summary>Search keywords.</summary>
        public string Keywords { get; set; }

        /// <summary>Operator notes.</summary>
        public string Notes { get; set; }

        /// <summary>Archive mode: 0 = none, 1 = archive, 2 = archive/read-only.</summary>
        public int ArchiveMode { get; set; }

        /// <summary>Oldest Job Runner/Creator version that can open the job (XML: <see cref="MinRuntimeVersionString"/>).</summary>
        [XmlIgnore]
        public Version MinRuntimeVersion { get; set; }

        /// <summary>Index of the firmware mismatch option.</summary>
        public int FirmwareMismatchMode { get; set; }

        /// <summary>Index of the hardware mismatch option.</summary>
        public int HardwareMismatchMode { get; set; }

        /// <summary>Component versions an archived job pins.</summary>
        public Collection<VersionControl> VersionControls { get; set; }

        /// <summary>
        /// Checks the driver, each range (region, image, bounds, alignment, overlaps) and the settings' values.
        /// A job without any range is reported by the caller (SingleJobPresenter).
        /// </summary>
        /// <returns>True when errors were found.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // The result counts only the errors this call adds, so a list that already holds
            // errors does not make a clean job fail.
            int before = errors.Count;

            if (this.Driver == null)
            {
                errors.Add(new DriverValidationError(DriverValidationError.NoDriver, "The job has no algorithm."));
                // Stops here, because every later check reads the driver's regions or inputs.
                return true;
            }

            var regions = this.Driver.MemoryRegions;
            for (int i = 0; i < this.Ranges.Count; i++)
            {
                // Images are numbered from 1 in messages.
                this.ValidateRange(this.Ranges[i], i + 1, regions, errors);
            }

            for (int r = 0; r < regions.Count; r++)
            {
                var region = regions[r];
                // Ranges whose region index is out of range never match r, so only ValidateRange
                // reports them. Sorting by start means only neighbours have to be compared.
                var inRegion = this.Ranges.Where(x => x.MemoryRegionIndex == r).OrderBy(x => x.StartByteOffset).ToList();
                // Reported once per region, with the total count.
                if (region.SingleImagePerRegion && inRegion.Count > 1)
                {
                    errors.Add(new DriverValidationError(DriverValidationError.RangeConflict,
                        string.Format("Region {0} takes a single image, but {1} images are placed in it.", region.Name, inRegion.Count)));
                }

                for (int k = 1; k < inRegion.Count; k++)
                {
                    var previous = inRegion[k - 1];
                    // Example: an image at 0x0 of 0x100 bytes and one at 0xF0 overlap, reported at
                    // 0xF0. A next image at 0x100 is accepted.
                    if (inRegion[k].StartByteOffset < previous.StartByteOffset + previous.ByteLength)
                    {
                        errors.Add(new DriverValidationError(DriverValidationError.RangeConflict,
                            string.Format("Images in region {0} overlap at offset 0x{1:X}.", region.Name, inRegion[k].StartByteOffset)));
                    }
                }
            }

            // A null Inputs list counts as none. A setting is skipped when its value or its type
            // is null.
            foreach (var input in this.Driver.Inputs ?? new List<DriverInput>())
            {
                if (input.Value != null && input.DataType != null && !input.DataType.IsInstanceOfType(input.Value))
                {
                    errors.Add(new DriverValidationError(DriverValidationError.InvalidSetting,
                        string.Format("Setting {0} has the value '{1}', which is not a {2}.", input.Name, input.Value, input.DataType.Name)));
                }
            }

            return errors.Count > before;
        }

        #endregion

        #region Other properties

        /// <summary>Version of the Job Creator that saved the job (XML: <see cref="VersionString"/>).</summary>
        [XmlIgnore]
        public Version Version { get; set; }

        /// <summary>Total bytes of image data in the job.</summary>
        public long TotalDataSize { get; set; }

        #endregion

        #region XML form

        /// <summary>XML form of <see cref="Driver"/> (null unless it is a <see cref="DeviceDriver"/>).</summary>
        [XmlElement("Driver")]
        public DeviceDriver DriverData
        {
            // Any other IDriver type gives null, so that driver is not written to the XML.
            get { return this.Driver as DeviceDriver; }
            set { this.Driver = value; }
        }

        /// <summary>XML form of <see cref="Ranges"/>.</summary>
        [XmlArray("Ranges")]
        [XmlArrayItem("Range")]
        public MemoryRange[] RangeItems
        {
            // Returns a copy: changing the array does not change Ranges.
            get { return this.Ranges.ToArray(); }
            // A null array loads as an empty list, so Ranges is never null after deserialisation.
            set { this.Ranges = new List<MemoryRange>(value ?? new MemoryRange[0]); }
        }

        /// <summary>XML form of <see cref="Version"/>.</summary>
        [XmlElement("Version")]
        public string VersionString
        {
            get { return this.Version == null ? null : this.Version.ToString(); }
            set { this.Version = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        /// <summary>XML form of <see cref="MinRuntimeVersion"/>.</summary>
        [XmlElement("MinRuntimeVersion")]
        public string MinRuntimeVersionString
        {
            get { return this.MinRuntimeVersion == null ? null : this.MinRuntimeVersion.ToString(); }
            // Same rule as VersionString: empty gives null and malformed text throws.
            set { this.MinRuntimeVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        #endregion

        /// <summary>The job name.</summary>
        public override string ToString()
        {
            return this.Name;
        }

        private void ValidateRange(MemoryRange range, int number, IList<IMemoryRegion> regions, Collection<DriverValidationError> errors)
        {
            // Returns early, because every check below indexes the region.
            if (range.MemoryRegionIndex < 0 || range.MemoryRegionIndex >= regions.Count)
            {
                errors.Add(new DriverValidationError(DriverValidationError.InvalidRegion,
                    string.Format("Image {0} is placed in region {1}, which the algorithm does not have.", number, range.MemoryRegionIndex)));
                return;
            }

            var region = regions[range.MemoryRegionIndex];
            // Any one source counts as image data: a user file path, a location inside the job
            // package, or sub-ranges.
            bool hasData = !string.IsNullOrEmpty(range.UserDataPath) || !string.IsNullOrEmpty(range.JobDataLocation)
                           || (range.SubRangeIndexes != null && range.SubRangeIndexes.Count > 0);
            if (!hasData)
            {
                errors.Add(new DriverValidationError(DriverValidationError.NoImage,
                    string.Format("Image {0} in region {1} has no image file.", number, region.Name)));
            }
            else if (!range.IsJobPackage && (range.SubRangeIndexes == null || range.SubRangeIndexes.Count == 0) && !string.IsNullOrEmpty(range.UserDataPath) && !File.Exists(range.UserDataPath))
            {
                // File existence is checked only for a plain user file: not from a package and
                // without sub-ranges.
                errors.Add(new DriverValidationError(DriverValidationError.MissingImage,
                    string.Format("Image file {0} of region {1} does not exist.", range.UserDataPath, region.Name)));
            }

            // A zero or negative length is rejected. Example: in a 0x1000-byte region, offset
            // 0xF00 with 0x200 bytes ends at 0x1100 and does not fit.
            if (range.StartByteOffset < 0 || range.ByteLength <= 0 || range.StartByteOffset + range.ByteLength > region.ByteLength)
            {
                errors.Add(new DriverValidationError(DriverValidationError.RangeOutOfRegion,
                    string.Format("Image {0} (offset 0x{1:X}, 0x{2:X} bytes) does not fit in region {3} (0x{4:X} bytes).",
                        number, range.StartByteOffset, range.ByteLength, region.Name, region.ByteLength)));
            }
            else if (region.SliceSizeBytes > 0 && range.StartByteOffset % region.SliceSizeBytes != 0)
            {
                // Alignment is checked only for an image that fits, and only when the region has a
                // slice size. Example: slice 0x200 and offset 0x300 leave 0x100, so the image is
                // rejected.
                errors.Add(new DriverValidationError(DriverValidationError.RangeOutOfRegion,
                    string.Format("Image {0}: device start offset 0x{1:X} is not aligned to the page size of 0x{2:X} of region {3}.",
                        number, range.StartByteOffset, region.SliceSizeBytes, region.Name)));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// The driver of an algorithm package, as its XML driver description holds it
    /// (<c>new XmlSerializer(typeof(DeviceDriver))</c>).
    /// </summary>
    [CLSCompliant(false)]
    [XmlRoot("Driver")]
    public class DeviceDriver : IDriverV2
    {
        #region Members

        /// <summary>
        /// XmlSerializer skips private fields, so a deserialized driver starts uninitialized.
        /// </summary>
        private bool initialized;

        #endregion

        #region Constructors

        /// <summary>Creates an empty driver.</summary>
        public DeviceDriver()
        {
            // XmlSerializer runs this constructor and then sets only the elements present, so a
            // missing element leaves these empty values rather than null.
            this.Name = string.Empty;
            this.DriverFeature = string.Empty;
            this.Manufacturer = new Manufacturer { Name = string.Empty };
            this.DeviceMenuName = string.Empty;
            this.DevicePackage = string.Empty;
            this.FootNotes = string.Empty;
            this.AlgoVersioning = new AlgoVersioning();
            this.AdapterIds = new List<uint>();
            this.PartNames = new List<string>();
            // Interface lists cannot be serialized. They are ignored by XmlSerializer and carried
            // by the *Items arrays below.
            this.MemoryRegions = new List<IMemoryRegion>();
            this.PreRegionOperations = new List<IRun>();
            this.PostRegionOperations = new List<IRun>();
            this.Inputs = new List<DriverInput>();
        }

        #endregion

        #region IDriver

        /// <summary>Unique id of the algorithm version (see <see cref="DriverIdComponents"/>).</summary>
        public ulong DriverId { get; set; }

        /// <summary>Name of the algorithm.</summary>
        public string Name { get; set; }

        /// <summary>Feature text shown with the version.</summary>
        public string DriverFeature { get; set; }

        /// <summary>Device maker.</summary>
        public Manufacturer Manufacturer { get; set; }

        /// <summary>Part name shown in menus (set by reflection when a package serves several part names).</summary>
        public string DeviceMenuName { get; set; }

        /// <summary>Device package.</summary>
        public string DevicePackage { get; set; }

        /// <summary>Socket adapter the job uses (set by reflection when a job is saved).</summary>
        public uint AdapterId { get; set; }

        /// <summary>Release state.</summary>
        public ReleaseStatus ReleaseStatus { get; set; }

        /// <summary>Versions and constraints.</summary>
        public AlgoVersioning AlgoVersioning { get; set; }

        /// <summary>Notes about the device.</summary>
        public string FootNotes { get; set; }

        /// <summary>Memory regions (XML: <see cref="MemoryRegionItems"/>).</summary>
        [XmlIgnore]
        public IList<IMemoryRegion> MemoryRegions { get; private set; }

        /// <summary>Operations before the regions (XML: <see cref="PreRegionOperationItems"/>).</summary>
        [XmlIgnore]
        public IList<IRun> PreRegionOperations { get; private set; }

        /// <summary>Operations after the regions (XML: <see cref="PostRegionOperationItems"/>).</summary>
        [XmlIgnore]
        public IList<IRun> PostRegionOperations { get; private set; }

        /// <summary>Device settings (XML: <see cref="InputItems"/>).</summary>
        [XmlIgnore]
        public IList<DriverInput> Inputs { get; private set; }

        /// <summary>
        /// Completes the driver once: links each setting to its operation, gives settings without a value their
        /// default, and sets AdapterId to the only one of AdapterIds when it is not set (of several, the user picks one).
        /// </summary>
        public void InitOnce()
        {
            if (this.initialized)
            {
                return;
            }

            // The flag is set first, so any later call does nothing, and settings added after the
            // first call are not completed.
            this.initialized = true;
            // Only operations implementing IOperation can be matched by name; RunOperation does.
            var operations = this.PreRegionOperations.Concat(this.PostRegionOperations).OfType<IOperation>().ToList();
            foreach (var input in this.Inputs)
            {
                // A setting already linked keeps its operation. Names match case-sensitively and
                // the first match wins. No match, or a match that is not an IRun, leaves Operation
                // null.
                if (input.Operation == null && !string.IsNullOrEmpty(input.OperationName))
                {
                    input.Operation = operations.FirstOrDefault(o => o.Name == input.OperationName) as IRun;
                }

                // Only a null value takes the default; an empty value is kept.
                if (input.Value == null)
                {
                    input.Value = input.DefaultValue;
                }
            }

            // 0 means not set. A set AdapterId is kept even if it is not in AdapterIds.
            if (this.AdapterId == 0 && this.AdapterIds.Count == 1)
            {
                this.AdapterId = this.AdapterIds[0];
            }
        }

        /// <summary>Manufacturer, part, package, algorithm name and version in one line.</summary>
        public string GetFullDriverIdentifier()
        {
            // A null Manufacturer or empty parts leave extra spaces instead of failing.
            return string.Format(
                "{0} {1} {2} {3} V{4}",
                this.Manufacturer == null ? string.Empty : this.Manufacturer.Name,
                this.DeviceMenuName,
                this.DevicePackage,
                this.Name,
                new DriverIdComponents(this.DriverId).FormattedVersion);
        }

        #endregion

        #region IDriverV2

        /// <summary>All adapters the algorithm can use.</summary>
        [XmlArrayItem("AdapterId")]
        public List<uint> AdapterIds { get; set; }

        /// <summary>
        /// Through IDriverV2 the list is only exposed for reading.
        /// </summary>
        IEnumerable<uint> IDriverV2.AdapterIds
        {
            get { return this.AdapterIds; }
        }

        #endregion

        #region XML form

        /// <summary>Part names the package serves (one menu entry each).</summary>
        [XmlArrayItem("PartName")]
        public List<string> PartNames { get; set; }

        /// <summary>XML form of <see cref="MemoryRegions"/>.</summary>
        [XmlArray("MemoryRegions")]
        [XmlArrayItem("MemoryRegion")]
        public MemoryRegion[] MemoryRegionItems
        {
            // Only MemoryRegion instances are written; other IMemoryRegion types are dropped on
            // save. The array is a copy, so changing it does not change the driver.
            get { return this.MemoryRegions.OfType<MemoryRegion>().ToArray(); }
            // A missing element gives an empty list. The list is replaced, so references to the
            // old list no longer see changes.
            set { this.MemoryRegions = new List<IMemoryRegion>(value ?? new MemoryRegion[0]); }
        }

        /// <summary>XML form of <see cref="PreRegionOperations"/>.</summary>
        [XmlArray("PreRegionOperations")]
        [XmlArrayItem("Operation")]
        public RunOperation[] PreRegionOperationItems
        {
            // Only RunOperation instances are written; other IRun types are dropped on save.
            get { return this.PreRegionOperations.OfType<RunOperation>().ToArray(); }
            // A missing element gives an empty list, replacing the previous one.
            set { this.PreRegionOperations = new List<IRun>(value ?? new RunOperation[0]); }
        }

        /// <summary>XML form of <see cref="PostRegionOperations"/>.</summary>
        [XmlArray("PostRegionOperations")]
        [XmlArrayItem("Operation")]
        public RunOperation[] PostRegionOperationItems
        {
            get { return this.PostRegionOperations.OfType<RunOperation>().ToArray(); }
            // A missing element gives an empty list, replacing the previous one.
            set { this.PostRegionOperations = new List<IRun>(value ?? new RunOperation[0]); }
        }

        /// <summary>XML form of <see cref="Inputs"/>.</summary>
        [XmlArray("Inputs")]
        [XmlArrayItem("Input")]
        public DriverInput[] InputItems
        {
            get { return this.Inputs.ToArray(); }
            // A missing element gives an empty list, replacing the previous one.
            set { this.Inputs = new List<DriverInput>(value ?? new DriverInput[0]); }
        }

        #endregion

        /// <summary>The full driver identifier.</summary>
        public override string ToString()
        {
            return this.GetFullDriverIdentifier();
        }
    }

    /// <summary>
    /// A memory region of a <see cref="DeviceDriver"/>.
    /// </summary>
    public class MemoryRegion : IMemoryRegion
    {
        /// <summary>Creates an empty region.</summary>
        public MemoryRegion()
        {
            this.Name = string.Empty;
            // An erased byte is taken as 0xFF unless the description sets BlankState.
            this.BlankState = 0xFF;
            this.Operations = new List<ISliceOperation>();
        }

        /// <summary>Region name.</summary>
        public string Name { get; set; }

        /// <summary>Size in bytes.</summary>
        public long ByteLength { get; set; }

        /// <summary>Slice (page) size in bytes.</summary>
        public long SliceSizeBytes { get; set; }

        /// <summary>Value of an erased byte.</summary>
        public byte BlankState { get; set; }

        /// <summary>Smallest sub-range worth sending on its own.</summary>
        public long SubRangeMinSize { get; set; }

        /// <summary>Whether the region takes a single image only.</summary>
        public bool SingleImagePerRegion { get; set; }

        /// <summary>Offset in the device's memory map.</summary>
        public long MemoryMapOffset { get; set; }

        /// <summary>Slice operations (XML: <see cref="OperationItems"/>).</summary>
        [XmlIgnore]
        public IList<ISliceOperation> Operations { get; private set; }

        /// <summary>XML form of <see cref="Operations"/>: &lt;Operation&gt; or &lt;ReadOperation&gt; elements.</summary>
        [XmlArray("Operations")]
        [XmlArrayItem("Operation", typeof(SliceOperation))]
        [XmlArrayItem("ReadOperation", typeof(ReadOperation))]
        public SliceOperation[] OperationItems
        {
            // ReadOperation derives from SliceOperation, so it is kept and written as a
            // <ReadOperation> element.
            get { return this.Operations.OfType<SliceOperation>().ToArray(); }
            set { this.Operations = new List<ISliceOperation>(value ?? new SliceOperation[0]); }
        }

        /// <summary>The region name.</summary>
        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// An operation run on the slices of a region (erase, program, verify...).
    /// </summary>
    public class SliceOperation : ISliceOperation
    {
        /// <summary>Operation name.</summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>The name.</summary>
        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// A slice operation that reads the device (produces data instead of consuming an image).
    /// </summary>
    public class ReadOperation : SliceOperation, IProduceData
    {
    }

    /// <summary>
    /// An operation run once before or after the regions.
    /// </summary>
    public class RunOperation : IRun, IOperation
    {
        /// <summary>Creates an enabled operation.</summary>
        public RunOperation()
        {
            // A missing Enabled attribute leaves the operation enabled after deserialization.
            this.Enabled = true;
        }

        /// <summary>Operation name.</summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>Whether the operation runs.</summary>
        [XmlAttribute]
        public bool Enabled { get; set; }

        /// <summary>The name.</summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}

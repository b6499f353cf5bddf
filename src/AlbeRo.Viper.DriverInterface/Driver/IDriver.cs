using System.Collections.Generic;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// An algorithm (device driver) as the host sees it: the device it programs, its memory regions with
    /// their operations, its settings and the versions it needs.
    /// </summary>
    [System.CLSCompliant(false)]
    public interface IDriver
    {
        /// <summary>Unique id of the algorithm, with its version in the low bits (see <see cref="DriverIdComponents"/>).</summary>
        ulong DriverId { get; }

        /// <summary>Name of the algorithm.</summary>
        string Name { get; }

        /// <summary>Feature text shown with the version (e.g. "eMMC programming").</summary>
        string DriverFeature { get; }

        /// <summary>Device maker.</summary>
        Manufacturer Manufacturer { get; }

        /// <summary>Part name shown in menus.</summary>
        string DeviceMenuName { get; }

        /// <summary>Device package (e.g. "BGA153").</summary>
        string DevicePackage { get; }

        /// <summary>Socket adapter the job uses (0 = detect).</summary>
        uint AdapterId { get; }

        /// <summary>Release state of the algorithm.</summary>
        ReleaseStatus ReleaseStatus { get; }

        /// <summary>Versions and constraints of the algorithm.</summary>
        AlgoVersioning AlgoVersioning { get; }

        /// <summary>Notes about the device.</summary>
        string FootNotes { get; }

        /// <summary>Memory regions of the device.</summary>
        IList<IMemoryRegion> MemoryRegions { get; }

        /// <summary>Operations run once before the regions are processed.</summary>
        IList<IRun> PreRegionOperations { get; }

        /// <summary>Operations run once after the regions are processed.</summary>
        IList<IRun> PostRegionOperations { get; }

        /// <summary>Device settings (driver inputs).</summary>
        IList<DriverInput> Inputs { get; }

        /// <summary>Completes the driver once after loading: links settings and operations, fills defaults.</summary>
        void InitOnce();

        /// <summary>Manufacturer, part, package, algorithm name and version in one line.</summary>
        string GetFullDriverIdentifier();
    }

    /// <summary>
    /// A driver that supports several socket adapters.
    /// </summary>
    [System.CLSCompliant(false)]
    public interface IDriverV2 : IDriver
    {
        /// <summary>All adapters the algorithm can use.</summary>
        IEnumerable<uint> AdapterIds { get; }
    }

    /// <summary>
    /// One memory region (e.g. boot partition, user area) of a device.
    /// </summary>
    public interface IMemoryRegion
    {
        /// <summary>Region name.</summary>
        string Name { get; }

        /// <summary>Size of the region in bytes.</summary>
        long ByteLength { get; }

        /// <summary>Size of one slice (page) in bytes; range starts are aligned to it.</summary>
        long SliceSizeBytes { get; }

        /// <summary>Value of an erased byte.</summary>
        byte BlankState { get; }

        /// <summary>Smallest sub-range worth sending on its own.</summary>
        long SubRangeMinSize { get; }

        /// <summary>Whether the region takes a single image only.</summary>
        bool SingleImagePerRegion { get; }

        /// <summary>Offset of the region in the device's memory map.</summary>
        long MemoryMapOffset { get; }

        /// <summary>Operations run on each slice of the region (erase, program, verify, read...).</summary>
        IList<ISliceOperation> Operations { get; }
    }

    /// <summary>
    /// A named operation of a driver.
    /// </summary>
    public interface IOperation
    {
        /// <summary>Operation name.</summary>
        string Name { get; }
    }

    /// <summary>
    /// An operation run on the slices of a memory region.
    /// </summary>
    public interface ISliceOperation : IOperation
    {
    }

    /// <summary>
    /// Marker of operations that produce data (reads) rather than consume an image.
    /// </summary>
    public interface IProduceData
    {
    }

    /// <summary>
    /// An operation run once before or after the regions; settings can switch it on or off.
    /// </summary>
    public interface IRun
    {
        /// <summary>Whether the operation runs.</summary>
        bool Enabled { get; set; }
    }
}

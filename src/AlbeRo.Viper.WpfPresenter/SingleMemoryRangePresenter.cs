/*
 * Edits one memory range of a region: the source data file, its start offset and load length
 * within that file, the device start offset, fill settings, the enabled operations and a checksum.
 * Each bindable property is stored in a ChangeNotifier that raises change notification through
 * NotifyAction. RevertToModel copies a MemoryRange into these properties, and ApplyToModel writes
 * them back. ApplyToModel also rounds lengths up to 4096-byte blocks and splits the file into
 * sub-ranges backed by temporary files. The IDataErrorInfo indexer parses the hex display strings
 * and, when they are valid, stores the parsed values. Validate runs those checks in a fixed order.
 */
namespace AlbeRo.Viper.WpfPresenter
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;

    using AlbeRo.Viper.Data.Helpers;
    using AlbeRo.Viper.DriverInterface.Driver;
    using AlbeRo.Viper.DriverManagement;
    using AlbeRo.Viper.ProgrammerInterface.Data;
    using AlbeRo.Viper.ProgrammerInterface.Service;
    using AlbeRo.Viper.UI.Service;
    using global::Utils;
    using global::Utils.CRC;
    using PluginsInterface;

    using Exception = System.Exception;

    [CLSCompliant(false)]
    public class SingleMemoryRangePresenter : PresenterBase, IDataErrorInfo
    {
        /// <summary>
        /// Block size in bytes: load lengths are rounded up to a multiple of it, and file data is
        /// copied and padded in blocks of this size.
        /// </summary>
        private const long LinuxDmaSize = 4096;

        /// <summary>
        /// Filled by ComposeParts in the constructor; it is replaced by an empty list if
        /// composition throws, so the CRC loop can still iterate.
        /// </summary>
        [ImportMany(typeof(ICrcPluginBase))]
        public List<ICrcPluginBase> plugin;

        private AggregateCatalog catalog;
        private CompositionContainer container;

        /// <summary>
        /// Model object that RevertToModel reads from and ApplyToModel writes to; GetMemoryRange
        /// returns it.
        /// </summary>
        private MemoryRange range;

        private ChangeNotifier<string> statusText;

        private ChangeNotifier<bool> displayProgressBar;

        private ChangeNotifier<long> rangeStartByteOffset;

        private ChangeNotifier<string> rangeStartForDisplay;

        private ChangeNotifier<long> rangeEndByteOffset;

        private ChangeNotifier<string> rangeEndForDisplay;

        private ChangeNotifier<string> rangeForDisplay;

        private ChangeNotifier<long> rangeByteLength;

        private ChangeNotifier<long> fileStartOffset;

        private ChangeNotifier<string> fileStartOffsetForDisplay;

        private ChangeNotifier<long> fileLoadLength;

        private ChangeNotifier<string> fileLoadLengthForDisplay;

        private ChangeNotifier<bool> showRangePadWarning;

        private ChangeNotifier<string> userDataPath;

        private ChangeNotifier<long> userFileLength;

        private ChangeNotifier<string> sizeForDisplay;

        private ChangeNotifier<bool> userDataFileExists;

        private ChangeNotifier<string> filename;

        private ChangeNotifier<string> jobDataLocation;

        private ChangeNotifier<string> crcValue;

        private ChangeNotifier<string> fullcrcValue;

        /// <summary>
        /// Created on first access by CrcList; its order defines what SelectedCrc indexes.
        /// </summary>
        private BindingList<ICrc> crcList;

        /// <summary>
        /// Index into CrcList used by CalculateCrc and FullCrcValue.
        /// </summary>
        private ChangeNotifier<int> selectedCrc;

        private ChangeNotifier<bool> fill;

        private ChangeNotifier<long> fillLength;

        private ChangeNotifier<string> fillLengthForDisplay;

        private ChangeNotifier<bool> optimizationEnabled;

        private ChangeNotifier<bool> secretMenuEnabled;

        /// <summary>
        /// Every public constructor chains here, so notifiers, plugins and the CRC list exist
        /// before Region or range are set. Each notifier gets a lambda naming its property, so
        /// changes are reported under that property's name.
        /// </summary>
        private SingleMemoryRangePresenter()
        {
            this.statusText = new ChangeNotifier<string>(() => this.StatusText, this.NotifyAction);
            this.rangeStartByteOffset = new ChangeNotifier<long>(() => this.RangeStartByteOffset, this.NotifyAction);
            this.rangeStartForDisplay = new ChangeNotifier<string>(() => this.RangeStartForDisplay, this.NotifyAction);
            this.rangeEndByteOffset = new ChangeNotifier<long>(() => this.RangeEndByteOffset, this.NotifyAction);
            this.rangeEndForDisplay = new ChangeNotifier<string>(() => this.RangeEndForDisplay, this.NotifyAction);
            this.rangeForDisplay = new ChangeNotifier<string>(() => this.RangeForDisplay, this.NotifyAction);
            this.rangeByteLength = new ChangeNotifier<long>(() => this.RangeByteLength, this.NotifyAction);
            this.sizeForDisplay = new ChangeNotifier<string>(() => this.SizeForDisplay, this.NotifyAction);
            this.fileStartOffset = new ChangeNotifier<long>(() => this.FileStartOffset, this.NotifyAction);
            this.fileStartOffsetForDisplay = new ChangeNotifier<string>(() => this.FileStartOffsetForDisplay, this.NotifyAction);
            this.fileLoadLength = new ChangeNotifier<long>(() => this.FileLoadLength, this.NotifyAction);
            this.fileLoadLengthForDisplay = new ChangeNotifier<string>(() => this.FileLoadLengthForDisplay, this.NotifyAction);
            this.userDataPath = new ChangeNotifier<string>(() => this.UserDataPath, this.NotifyAction);
            this.userFileLength = new ChangeNotifier<long>(() => this.UserFileLength, this.NotifyAction);
            this.userDataFileExists = new ChangeNotifier<bool>(() => this.UserDataFileExists, this.NotifyAction);
            this.filename = new ChangeNotifier<string>(() => this.Filename, this.NotifyAction);
            this.jobDataLocation = new ChangeNotifier<string>(() => this.JobDataLocation, this.NotifyAction);
            this.crcValue = new ChangeNotifier<string>(() => this.CrcValue, this.NotifyAction);
            this.fullcrcValue = new ChangeNotifier<string>(() => this.FullCrcValue, this.NotifyAction);
            this.selectedCrc = new ChangeNotifier<int>(() => this.SelectedCrc, this.NotifyAction);
            this.fill = new ChangeNotifier<bool>(() => this.Fill, this.NotifyAction);
            this.fillLength = new ChangeNotifier<long>(() => this.FillLength, this.NotifyAction);
            this.fillLengthForDisplay = new ChangeNotifier<string>(() => this.FillLengthForDisplay, this.NotifyAction);
            this.showRangePadWarning = new ChangeNotifier<bool>(() => this.ShowRangePadWarning, this.NotifyAction);
            this.displayProgressBar = new ChangeNotifier<bool>(() => this.DisplayProgressBar, this.NotifyAction);
            this.optimizationEnabled = new ChangeNotifier<bool>(() => this.OptimizationEnabled, this.NotifyAction);
            this.secretMenuEnabled = new ChangeNotifier<bool>(() => this.SecretMenuEnabled, this.NotifyAction);

            this.Operations = new System.Collections.ObjectModel.ObservableCollection<SingleOperationPresenter>();
            // Both option objects are created by type and exposed only as Object.
            this.SwapOptions = Activator.CreateInstance(typeof(DataSwapOptions));
            this.TransformOptions = Activator.CreateInstance(typeof(FileTransformOptions));

            // Load plugins

            this.catalog = new AggregateCatalog();

            // Plugin DLLs are added to the catalog only when the plugin directory exists;
            // otherwise the container composes from an empty catalog.
            if (Directory.Exists(Plugins.PluginDirectory))
            {
                this.catalog.Catalogs.Add(
                    new DirectoryCatalog(Path.Combine(Environment.CurrentDirectory, "Plugins"), "*.dll"));
            }

            this.container = new CompositionContainer(this.catalog);

            try
            {
                // Fills the ImportMany field plugin with every ICrcPluginBase export found in the
                // catalog.
                this.container.ComposeParts(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                this.plugin = new List<ICrcPluginBase>();
            }

            // Load built in CRCs
            ICrc[] tempCrcList = new ICrc[3];
            // Built-in algorithms come first in a fixed order (index 0, 1, 2), so their indexes do
            // not depend on which plugins are present.
            tempCrcList[0] = new Cs8Bit();
            tempCrcList[1] = new Crc32b();
            tempCrcList[2] = new CrcMD5();

            this.CrcList.AddMultiple(tempCrcList);

            // Load the CRCs from the plugins, and add them to the list
            foreach (ICrcPluginBase CRCplugin in this.plugin)
            {
                // Plugin CRC methods are appended after the built-in ones in the order the plugins
                // were composed.
                this.CrcList.AddMultiple(CRCplugin.CrcMethods);
            }

            // Index 1 selects Crc32b from the built-in entries added above.
            this.SelectedCrc = 1;

            this.IsEnabled = false;

            this.OptimizationEnabled = true;

            this.SecretMenuEnabled = false;
        }

        /// <summary>
        /// Edits an existing range: operations must be built before RevertToModel, because it
        /// enables them by index.
        /// </summary>
        public SingleMemoryRangePresenter(SingleMemoryRegionPresenter region, MemoryRange range)
            : this()
        {
            this.Region = region;
            this.range = range;

            this.SetOperations();

            this.RevertToModel();
        }

        /// <summary>
        /// Creates a presenter for a new range and places its start right after the region's last
        /// range: if that range ends at 0x1FFF, the new one starts at 0x2000 and is shown as
        /// "2000".
        /// </summary>
        public SingleMemoryRangePresenter(SingleMemoryRegionPresenter region)
            : this()
        {
            this.Region = region;

            this.range = new MemoryRange();

            this.IsEnabled = this.Region.IsEnabled;
            this.SetOperations();

            if (this.Region.Ranges.Count > 0)
            {
                this.RangeStartByteOffset = this.Region.Ranges[this.Region.Ranges.Count - 1].RangeEndByteOffset + 1;
                this.RangeStartForDisplay = string.Format("{0:X}", this.RangeStartByteOffset);
            }
        }

        /// <summary>
        /// Lists the region's operations that do not produce data. Each keeps its position i in
        /// Region.Operations as its Index, so EnabledOperationIndexes refers to the region's list
        /// and not to this filtered one.
        /// </summary>
        private void SetOperations()
        {
            for (var i = 0; i < this.Region.Operations.Count; i++)
            {
                if (this.Region.Operations[i] as IProduceData == null)
                {
                    var op = new SingleOperationPresenter(this.Region.Operations[i], i)
                    {
                        IsEnabled = this.Region.IsEnabled
                    };
                    this.Operations.Add(op);
                }
            }
        }

        public SingleMemoryRegionPresenter Region { get; private set; }

        public string StatusText
        {
            get
            {
                return this.statusText.Value;
            }

            set
            {
                this.statusText.Value = value;
            }
        }

        public bool DisplayProgressBar
        {
            get
            {
                return this.displayProgressBar.Value;
            }

            set
            {
                this.displayProgressBar.Value = value;
            }
        }

        public long RangeStartByteOffset
        {
            get
            {
                return this.rangeStartByteOffset.Value;
            }

            set
            {
                this.rangeStartByteOffset.Value = value;
            }
        }

        public string RangeStartForDisplay
        {
            get
            {
                return this.rangeStartForDisplay.Value;
            }

            set
            {
                this.rangeStartForDisplay.Value = value;
                // Passing the value here has no effect on its own; the RangeForDisplay setter
                // rebuilds the text from both display fields.
                this.RangeForDisplay = value;
            }
        }

        public long RangeEndByteOffset
        {
            get
            {
                return this.rangeEndByteOffset.Value;
            }

            set
            {
                this.rangeEndByteOffset.Value = value;
            }
        }

        public string RangeEndForDisplay
        {
            get
            {
                return this.rangeEndForDisplay.Value;
            }

            set
            {
                this.rangeEndForDisplay.Value = value;
                this.RangeForDisplay = value;
            }
        }

        /// <summary>
        /// The setter ignores the value it is given and builds "start - end" from the two display
        /// fields, for example "10000 - 117FF"; it is empty while either field is null or empty.
        /// </summary>
        public string RangeForDisplay
        {
            get
            {
                return this.rangeForDisplay.Value;
            }

            set
            {
                if (!string.IsNullOrEmpty(this.rangeStartForDisplay.Value) &&
                    !string.IsNullOrEmpty(this.rangeEndForDisplay.Value))
                {
                    this.rangeForDisplay.Value =
                        string.Format("{0} - {1}", this.rangeStartForDisplay.Value, this.rangeEndForDisplay.Value);
                }
                else
                {
                    this.rangeForDisplay.Value = string.Empty;
                }
            }
        }

        public long RangeByteLength
        {
            get
            {
                return this.rangeByteLength.Value;
            }

            set
            {
                this.rangeByteLength.Value = value;
            }
        }

        public long FileStartOffset
        {
            get
            {
                return this.fileStartOffset.Value;
            }

            set
            {
                this.fileStartOffset.Value = value;
            }
        }

        public string FileStartOffsetForDisplay
        {
            get
            {
                return this.fileStartOffsetForDisplay.Value;
            }

            set
            {
                this.fileStartOffsetForDisplay.Value = value;
            }
        }

        public long FileLoadLength
        {
            get
            {
                return this.fileLoadLength.Value;
            }

            set
            {
                this.fileLoadLength.Value = value;
                // Keeps the range length equal to the file load length, so any later end-offset
                // calculation uses the new length.
                this.RangeByteLength = this.FileLoadLength;
            }
        }

        public string FileLoadLengthForDisplay
        {
            get
            {
                return this.fileLoadLengthForDisplay.Value;
            }

            set
            {
                this.fileLoadLengthForDisplay.Value = value;
            }
        }

        public bool ShowRangePadWarning
        {
            get
            {
                return this.showRangePadWarning.Value;
            }

            set
            {
                this.showRangePadWarning.Value = value;
            }
        }

        /// <summary>
        /// Choosing a file clears the checksum. If the file exists, the setter resets the file
        /// window to the whole file and recomputes the range end. Filename is updated even when the
        /// file does not exist.
        /// </summary>
        public string UserDataPath
        {
            get
            {
                return this.userDataPath.Value;
            }

            set
            {
                this.userDataPath.Value = value;
                this.CrcValue = string.Empty;

                if (!string.IsNullOrEmpty(this.UserDataPath))
                {
                    if (File.Exists(this.UserDataPath))
                    {
                        this.UserDataFileExists = true;
                        FileInfo theFile;
                        
                            theFile = new FileInfo(this.UserDataPath);
                        

                        // The file length is kept in UserFileLength because the indexer validates
                        // offsets and lengths against it.
                        this.UserFileLength = theFile.Length;
                        this.SizeForDisplay = theFile.Length.ToFileSize();

                        this.FileStartOffset = 0;
                        this.FileStartOffsetForDisplay = "0";

                        this.FileLoadLength = this.RangeByteLength = theFile.Length;
                        this.FileLoadLengthForDisplay = string.Format("{0:X}", this.FileLoadLength);

                        this.RangeStartForDisplay = string.Format("{0:X}", this.RangeStartByteOffset);
                        // The end is inclusive: a start of 0x10000 and a length of 0x1800 give an
                        // end of 0x117FF.
                        this.RangeEndByteOffset = this.RangeStartByteOffset + this.RangeByteLength - 1;
                        this.RangeEndForDisplay = string.Format("{0:X}", this.RangeEndByteOffset);

                        // The warning shows when the file length is not a whole number of
                        // 4096-byte blocks, for example 0x1800.
                        this.ShowRangePadWarning = !(theFile.Length % LinuxDmaSize == 0);
                    }
                    else
                    {
                        this.UserDataFileExists = false;
                    }

                    this.Filename = Path.GetFileName(this.UserDataPath);
                }
                else
                {
                    this.UserDataFileExists = false;
                    this.Filename = string.Empty;
                }
            }
        }

        public long UserFileLength
        {
            get
            {
                return this.userFileLength.Value;
            }

            set
            {
                this.userFileLength.Value = value;
            }
        }

        public string SizeForDisplay
        {
            get
            {
                return this.sizeForDisplay.Value;
            }

            private set
            {
                this.sizeForDisplay.Value = value;
            }
        }

        public bool UserDataFileExists
        {
            get
            {
                return this.userDataFileExists.Value;
            }

            set
            {
                this.userDataFileExists.Value = value;
            }
        }

        public string Filename
        {
            get
            {
                return this.filename.Value;
            }

            private set
            {
                this.filename.Value = value;
            }
        }

        public string JobDataLocation
        {
            get
            {
                return this.jobDataLocation.Value;
            }

            set
            {
                this.jobDataLocation.Value = value;
            }
        }

        public string CrcValue
        {
            get
            {
                return this.crcValue.Value;
            }

            set
            {
                this.crcValue.Value = value;
            }
        }

        public string FullCrcValue
        {
            get
            {
                return this.fullcrcValue.Value;
            }

            // The assigned value is ignored; the text combines CrcValue with the selected
            // algorithm's name, or is empty when there is no CRC value.
            set
            {
                if (!string.IsNullOrEmpty(this.crcValue.Value))
                {
                    this.fullcrcValue.Value = string.Format("{0} ({1})", this.crcValue.Value, this.CrcList[this.selectedCrc.Value].Name);
                }
                else
                {
                    this.fullcrcValue.Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// The getter creates the list on first access, so the constructor can add to it without
        /// assigning it first.
        /// </summary>
        public BindingList<ICrc> CrcList
        {
            get
            {
                if (this.crcList == null)
                {
                    this.crcList = new BindingList<ICrc>();
                }

                return this.crcList;
            }

            set
            {
                this.crcList = value;
            }
        }

        public int SelectedCrc
        {
            get
            {
                return this.selectedCrc.Value;
            }

            set
            {
                this.selectedCrc.Value = value;
            }
        }

        public bool Fill
        {
            get
            {
                return this.fill.Value;
            }

            set
            {
                this.fill.Value = value;
            }
        }

        public long FillLength
        {
            get
            {
                return this.fillLength.Value;
            }

            set
            {
                this.fillLength.Value = value;
            }
        }

        public string FillLengthForDisplay
        {
            get
            {
                return this.fillLengthForDisplay.Value;
            }

            set
            {
                this.fillLengthForDisplay.Value = value;
            }
        }

        public bool OptimizationEnabled
        {
            get
            {
                return this.optimizationEnabled.Value;
            }

            set
            {
                this.optimizationEnabled.Value = value;
            }
        }

        public bool SecretMenuEnabled
        {
            get
            {
                return this.secretMenuEnabled.Value;
            }

            set
            {
                this.secretMenuEnabled.Value = value;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<SingleOperationPresenter> Operations { get; private set; }

        public Object SwapOptions { get; private set; }

        public Object TransformOptions { get; private set; }

        /// <summary>
        /// The order of assignments matters. Setting UserDataPath resets the offset, length and end
        /// to whole-file values and clears CrcValue, so the stored range values are assigned after
        /// it and overwrite those resets.
        /// </summary>
        public void RevertToModel()
        {
            this.JobDataLocation = this.range.JobDataLocation;
            this.UserDataPath = this.range.UserDataPath;
            this.RangeStartByteOffset = this.range.StartByteOffset;
            this.RangeByteLength = this.range.ByteLength;
            this.FileStartOffset = this.range.FileStart;
            this.FileStartOffsetForDisplay = string.Format("{0:X}", this.FileStartOffset);
            this.FileLoadLength = this.range.ByteLength;
            this.FileLoadLengthForDisplay = string.Format("{0:X}", this.FileLoadLength);
            this.RangeEndByteOffset = this.RangeStartByteOffset + this.RangeByteLength - 1;

            this.RangeStartForDisplay = string.Format("{0:X}", this.RangeStartByteOffset);
            this.RangeEndForDisplay = string.Format("{0:X}", this.RangeEndByteOffset);

            foreach (var op in this.Operations)
            {
                op.Enabled = false;
            }

            // All operations were disabled above; only operations whose Index appears in the model
            // are enabled again. An index with no matching operation is ignored.
            foreach (var index in this.range.EnabledOperationIndexes)
            {
                foreach (var op in this.Operations)
                {
                    if (op.Index == index)
                    {
                        op.Enabled = true;
                    }
                }
            }

            this.Fill = this.range.Fill;
            this.FillLength = this.range.FillLength;
            // CrcValue is assigned last because the UserDataPath setter above clears it.
            this.CrcValue = this.range.UserChecksum;
        }

        /// <summary>
        /// Copies the edited values into the range. For a range that is not a job package, it
        /// rounds the load length up to 4096-byte blocks and rebuilds SubRangeIndexes when the data
        /// file is new or has changed. StartByteOffset is written before the sub-ranges are built,
        /// because each MemorySubRange takes it from the range.
        /// </summary>
        public void ApplyToModel()
        {
            this.range.Fill = this.Fill;
            this.range.FillLength = this.FillLength;
            this.range.StartByteOffset = this.RangeStartByteOffset;
            this.range.UserDataPath = this.UserDataPath;

            // A job-package range keeps its existing sub-ranges; it only stops being a job
            // package, and its data location is set to the user path.
            if (!this.range.IsJobPackage)
            {
                if (this.FileLoadLength % LinuxDmaSize != 0)
                {
                    // Rounds up to the next multiple of 4096 by clearing the low 12 bits and
                    // adding one block: 5000 becomes 4096 + 4096 = 8192.
                    this.FileLoadLength = (this.FileLoadLength & ~(LinuxDmaSize - 1)) + LinuxDmaSize;
                    this.FileLoadLengthForDisplay = string.Format("{0:X}", this.FileLoadLength);
                }

                // Sub-ranges are rebuilt the first time (no job data location yet) or when an
                // existing file has replaced the one recorded; otherwise the previous sub-ranges
                // are kept.
                if (this.JobDataLocation == null || (this.JobDataLocation != this.UserDataPath && this.UserDataFileExists))
                {
                    this.range.SubRangeIndexes.Clear();

                    this.JobDataLocation = this.UserDataPath;
                    this.range.JobDataLocation = this.JobDataLocation;

                    // With optimization on, only non-blank runs of the window are kept, each as
                    // its own sub-range, so blank areas produce no sub-range.
                    if (this.OptimizationEnabled)
                    {
                        // The helper scans FileLoadLength bytes from FileStartOffset for data that
                        // differs from the region's blank state. TrimBlankRuns then produces the
                        // runs to keep, using MinSubRegionSize.
                        var brh = new BlankRangeHelper(this.UserDataPath, this.Region.BlankState,
                            this.Region.MinSubRegionSize, this.FileStartOffset, this.FileLoadLength);
                        brh.ScanFile();
                        brh.TrimBlankRuns();

                        for (var i = 0; i < brh.TrimmedNonBlankRunList.Count; i++)
                        {
                            // The run's EndOffset is inclusive while TrimFile's end is exclusive,
                            // hence the + 1.
                            var trimmedFile = this.TrimFile(this.UserDataPath,
                                (long)brh.TrimmedNonBlankRunList[i].StartOffset,
                                (long)brh.TrimmedNonBlankRunList[i].EndOffset + 1);

                            // The third argument makes the run's start relative to the file
                            // window: a run at file offset 0x3000 with FileStartOffset 0x1000 gets
                            // 0x2000.
                            this.range.SubRangeIndexes.Add(
                                new MemorySubRange(
                                    trimmedFile,
                                    this.range.StartByteOffset,
                                    (long)brh.TrimmedNonBlankRunList[i].StartOffset - this.FileStartOffset,
                                    brh.TrimmedNonBlankRunList[i].Length,
                                    i));
                        }
                    }
                    else
                    {
                        // Without optimization, the whole window becomes one sub-range with
                        // relative offset 0 and index 0.
                        var trimmedFile = this.TrimFile(this.UserDataPath, this.FileStartOffset,
                                    this.FileStartOffset + this.FileLoadLength);

                        this.range.SubRangeIndexes.Add(
                                new MemorySubRange(trimmedFile, this.range.StartByteOffset, 0, this.FileLoadLength, 0));
                    }
                }
            }
            else
            {
                this.range.IsJobPackage = false;
                this.range.JobDataLocation = this.range.UserDataPath;
            }

            this.range.FileStart = this.FileStartOffset;
            this.range.ByteLength = this.FileLoadLength;

            this.range.EnabledOperationIndexes.Clear();

            // Handle a null CRC value
            if (this.CrcValue == null)
            {
                // A null checksum is stored as four spaces.
                this.range.UserChecksum = string.Format("    ");
            }
            else
            {
                this.range.UserChecksum = this.CrcValue;
            }
            

            // The stored indexes are each operation's Index, its position in Region.Operations,
            // not its position in Operations.
            for (var i = 0; i < this.Operations.Count; i++)
            {
                if (this.Operations[i].Enabled)
                {
                    this.range.EnabledOperationIndexes.Add(this.Operations[i].Index);
                }
            }
        }

        public void CalculateCrc()
        {
            this.CalculateCrc(new System.Threading.CancellationTokenSource());
        }

        /// <summary>
        /// The result goes to CrcValue. If cancellation is requested, the method returns early and
        /// leaves CrcValue unchanged.
        /// </summary>
        public void CalculateCrc(System.Threading.CancellationTokenSource cancellationToken)
        {
            var crc = this.CrcList[this.SelectedCrc];
            var accumulatedCrc = 0U;

            // A job package is read through its sub-range streams in 32 MiB chunks. The CRC is
            // chained across every chunk and sub-range, and each call is seeded with the bitwise
            // complement of the running value.
            if (this.range.IsJobPackage)
            {
                var maxRead = (32 * 1024) * 1024;
                foreach (var mri in this.range.SubRangeIndexes)
                {
                    using (var mrs = new MemoryRangeStream(this.range, mri, new DotNetZipArchiveFactory(), maxRead))
                    {
                        int count = 0;
                        long totalCount = 0;
                        byte[] buffer = new byte[maxRead];
                        // Cancellation is checked after each chunk is read and before it is added
                        // to the checksum.
                        while ((count = mrs.Read(buffer, 0, maxRead)) > 0)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // A short read is copied into an exact-size array so that ComputeCrc
                            // sees only the bytes actually read, not stale buffer contents.
                            if (count < maxRead)
                            {
                                var subBuffer = new byte[count];
                                Buffer.BlockCopy(buffer, 0, subBuffer, 0, subBuffer.Length);
                                // The first call passes ~0, which is 0xFFFFFFFF; each later call
                                // passes the complement of the previous result.
                                accumulatedCrc = crc.ComputeCrc(subBuffer, ~accumulatedCrc);
                            }
                            else
                            {
                                accumulatedCrc = crc.ComputeCrc(buffer, ~accumulatedCrc);
                            }

                            totalCount += count;
                        }
                    }
                }

                this.CrcValue = string.Format("{0:X}", accumulatedCrc);
            }
            else
            {
                // A plain file is checksummed only over the window [FileStartOffset,
                // FileStartOffset + FileLoadLength), and this ComputeCrc overload returns the text
                // directly.
                using (var file = new FileStream(this.UserDataPath, FileMode.Open, FileAccess.Read))
                {
                    this.CrcValue = crc.ComputeCrc(file, this.FileStartOffset, this.FileStartOffset + this.FileLoadLength);
                }
            }
        }

        public MemoryRange GetMemoryRange()
        {
            return this.range;
        }

        /// <summary>
        /// Copies bytes [start, end) of the file into a temporary file in 4096-byte blocks and
        /// returns that file's path. The last block is written in full, so the output length is a
        /// multiple of 4096 and the bytes past the data are zero.
        /// </summary>
        private string TrimFile(string fileLocation, long start, long end)
        {
            var tempFile = Utils.TempFileManager.GetTempFileName();

            using (var fsWrite = new System.IO.FileStream(tempFile, FileMode.OpenOrCreate))
            using (var fsRead = new System.IO.FileStream(fileLocation, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {

                // When the whole file is requested and its length is already a multiple of 4096,
                // the original path is returned and nothing is copied.
                if (start == 0 && end == fsRead.Length && fsRead.Length % LinuxDmaSize == 0)
                {
                    return fileLocation;
                }
                else
                {
                    // Throws when start is past the end of the file or after end; the caller then
                    // gets an exception instead of a path.
                    if (start > fsRead.Length || start > end)
                    {
                        throw new InvalidOperationException("Invalid starting or ending value");
                    }

                    fsRead.Seek(start, System.IO.SeekOrigin.Begin);

                    // Copying stops at end or at the end of the file, whichever comes first, so a
                    // window that reaches past the file stops where the file ends.
                    while ((fsRead.Position < end) && (fsRead.Position < fsRead.Length))
                    {
                        // A fresh array for each block ensures that any bytes not filled by the
                        // read are zero when the full block is written.
                        var buffer = new byte[LinuxDmaSize];
                        
                        // Fewer than 4096 bytes remain before end, so only those bytes are read,
                        // but all 4096 are written: 0x900 remaining bytes produce 0x1000 written,
                        // with zero padding.
                        if (end - fsRead.Position < buffer.Length)
                        {
                            var currentPosition = fsRead.Position;
                            fsRead.Read(buffer, 0, (int)(end - currentPosition));
                            fsWrite.Write(buffer, 0, buffer.Length);
                            fsWrite.Flush();
                        }
                        else
                        {
                            fsRead.Read(buffer, 0, buffer.Length);
                            fsWrite.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
            return tempFile;
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Null means no object-level error is reported; all errors are per property.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Each case validates one property and returns an error message, or null when the value is
        /// valid. The hex cases also store the parsed value into the matching long property when it
        /// is valid. Reading the indexer therefore changes state, and an empty display string is
        /// neither checked nor applied.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                switch (columnName)
                {
                    case "UserDataPath":
                        if (!string.IsNullOrEmpty(this.UserDataPath) && !File.Exists(this.UserDataPath))
                        {
                            result = "Error: no file found at: " + this.UserDataPath;
                        }
                        break;
                    case "FileStartOffsetForDisplay":
                        if (!string.IsNullOrEmpty(this.FileStartOffsetForDisplay))
                        {
                            long converted;

                            // Parsed as hexadecimal without a prefix, so "1A00" is 0x1A00, while
                            // "0x1A00" fails and gets the not-hexadecimal message.
                            if (long.TryParse(
                                this.FileStartOffsetForDisplay,
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.CurrentCulture,
                                out converted))
                            {
                                // A start equal to UserFileLength is accepted, which leaves an
                                // empty window.
                                if (converted < 0 || converted > this.UserFileLength)
                                {
                                    result = "Error: file start offset is out of range";
                                }
                                else
                                {
                                    this.FileStartOffset = converted;
                                }
                            }
                            else
                            {
                                result = "Error: file start offset is not a hexidecimal number";
                            }
                        }

                        break;
                    case "FileLoadLengthForDisplay":
                        if (!string.IsNullOrEmpty(this.FileLoadLengthForDisplay))
                        {
                            long converted,

                                fileLengthMinusOffset;

                            if (long.TryParse(
                                this.FileLoadLengthForDisplay,
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.CurrentCulture,
                                out converted))
                            {
                                // The limit is the bytes left after the start offset, rounded up
                                // to a whole 4096-byte block. For a file of 0x3000 with an offset
                                // of 0x800, 0x2800 rounds up to 0x3000, so any load length up to
                                // 0x3000 passes.
                                fileLengthMinusOffset = this.UserFileLength - this.FileStartOffset;
                                if (fileLengthMinusOffset % LinuxDmaSize != 0)
                                {
                                    fileLengthMinusOffset = (fileLengthMinusOffset & ~(LinuxDmaSize - 1)) + LinuxDmaSize;
                                }

                                if (converted < 0)
                                {
                                    result = "Error: file load length is out of range";
                                }
                                else if (converted > fileLengthMinusOffset)
                                {
                                    result = "Error: file load length is exceeding image file / 4k padding";
                                }
                                else
                                {
                                    this.FileLoadLength = converted;
                                    // Setting FileLoadLength also updates RangeByteLength, but
                                    // RangeEndByteOffset is not recomputed here.
                                    this.ShowRangePadWarning = !(converted % LinuxDmaSize == 0);
                                }
                            }
                            else
                            {
                                result = "Error: file load length is not a hexidecimal number";
                            }
                        }

                        break;
                    case "FillLengthForDisplay":
                        if (!string.IsNullOrEmpty(this.FillLengthForDisplay))
                        {
                            long converted;

                            if (long.TryParse(
                                this.FillLengthForDisplay,
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.CurrentCulture,
                                out converted))
                            {
                                // A fill length must be at least the file length and no larger
                                // than the region. A negative value fails the same check.
                                if (converted < 0 || converted < this.UserFileLength || converted > this.Region.ByteLength)
                                {
                                    result = "Error: fill length is out of range (should be larger than file but no larger than this region)";
                                }
                                else
                                {
                                    this.FillLength = converted;
                                }
                            }
                            else
                            {
                                result = "Error: fill length is not a hexidecimal number";
                            }
                        }

                        break;
                    case "RangeStartForDisplay":
                        if (!string.IsNullOrEmpty(this.RangeStartForDisplay))
                        {
                            long converted;

                            if (long.TryParse(
                                this.RangeStartForDisplay,
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.CurrentCulture,
                                out converted))
                            {
                                if (converted < 0)
                                {
                                    result = "Error: range start offset is out of range";
                                }
                                else if (converted > this.Region.ByteLength - 1)
                                {
                                    result = "Error: range start offset is out of range";
                                }
                                else if ((converted % this.Region.SliceSize) != 0)
                                {
                                    result = string.Format("Error: device start offset 0x{0:X} is not aligned to the page size of 0x{1:X}", converted, this.Region.SliceSize);
                                }
                                else
                                {
                                    // A valid start is stored and the end is recomputed from the
                                    // current RangeByteLength: a start of 0x1000 and a length of
                                    // 0x2000 give 0x2FFF.
                                    this.RangeStartByteOffset = converted;

                                    this.RangeEndByteOffset = this.RangeStartByteOffset + this.RangeByteLength - 1;
                                    this.RangeEndForDisplay = string.Format("{0:X}", this.RangeEndByteOffset);
                                }
                            }
                            else
                            {
                                result = "Error: range start offset is not a hexidecimal number";
                            }
                        }

                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// Runs the indexer checks in order and stops at the first error, which it shows in
        /// StatusText. The file start offset is checked and stored before the load length because
        /// the load-length limit depends on it. Because the indexer stores valid values, a
        /// successful call also applies every valid field.
        /// </summary>
        public bool Validate()
        {
            string error;
            error = this["UserDataPath"];
            if (!string.IsNullOrEmpty(error))
            {
                this.StatusText = error;
                return false;
            }

            error = this["FileStartOffsetForDisplay"];
            if (!string.IsNullOrEmpty(error))
            {
                this.StatusText = error;
                return false;
            }

            error = this["FileLoadLengthForDisplay"];
            if (!string.IsNullOrEmpty(error))
            {
                this.StatusText = error;
                return false;
            }

            error = this["FillLengthForDisplay"];
            if (!string.IsNullOrEmpty(error))
            {
                this.StatusText = error;
                return false;
            }

            error = this["RangeStartForDisplay"];
            if (!string.IsNullOrEmpty(error))
            {
                this.StatusText = error;
                return false;
            }

            return true;
        }
        #endregion
    }
}

using System;
using System.ComponentModel;
using System.Globalization;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// One memory region that LFM can read from a master device: selection, and the part of the region to read
    /// (start offset and length, shown and edited in hex).
    /// </summary>
    [CLSCompliant(false)]
    public class LfmRegionPresenter : PresenterBase, IDataErrorInfo
    {
        #region Members

        private readonly IMemoryRegion region;
        private ChangeNotifier<bool> isSelected;
        private ChangeNotifier<bool> isRunning;
        private ChangeNotifier<string> startAddress;
        private ChangeNotifier<string> byteLength;
        private ChangeNotifier<long> startAddressActual;
        private ChangeNotifier<long> byteLengthActual;

        #endregion Members

        /// <summary>
        /// Creates the row of a region; the whole region from startAddress to its end is read.
        /// </summary>
        public LfmRegionPresenter(IMemoryRegion region, int memoryRegionIndex, long startAddress, bool isSelected)
        {
            this.region = region;
            this.MemoryRegionIndex = memoryRegionIndex;

            // The notifiers must exist before the assignments below, because every property setter
            // writes through them.
            this.isSelected = new ChangeNotifier<bool>(() => this.IsSelected, this.NotifyAction);
            this.isRunning = new ChangeNotifier<bool>(() => this.IsRunning, this.NotifyAction);
            this.startAddress = new ChangeNotifier<string>(() => this.StartAddress, this.NotifyAction);
            this.byteLength = new ChangeNotifier<string>(() => this.ByteLength, this.NotifyAction);
            this.startAddressActual = new ChangeNotifier<long>(() => this.StartAddressActual, this.NotifyAction);
            this.byteLengthActual = new ChangeNotifier<long>(() => this.ByteLengthActual, this.NotifyAction);

            this.IsSelected = isSelected;
            // The hex text parses back, so this also sets StartAddressActual.
            this.StartAddress = ToHex(startAddress);
            // Reads from the start offset to the region's end. For a 0x1000-byte region and start
            // 0x200, the length is 0xE00. A start at or past the end gives 0, not a negative
            // length.
            this.ByteLength = ToHex(Math.Max(0, this.RegionByteLength - startAddress));
            this.ClearIsDirtyFlag();
        }

        #region Properties

        /// <summary>
        /// Index of the region in the driver's memory regions.
        /// </summary>
        public int MemoryRegionIndex { get; private set; }

        /// <summary>
        /// Name of the region.
        /// </summary>
        public string Name
        {
            // With no region, the name is empty and RegionByteLength is 0, so any start offset
            // fails validation.
            get { return this.region == null ? string.Empty : this.region.Name; }
        }

        /// <summary>
        /// Size of the whole region in bytes.
        /// </summary>
        public long RegionByteLength
        {
            get { return this.region == null ? 0 : this.region.ByteLength; }
        }

        /// <summary>
        /// Whether the region is read.
        /// </summary>
        public bool IsSelected
        {
            get { return this.isSelected.Value; }
            set { this.isSelected.Value = value; }
        }

        /// <summary>
        /// Whether a read is running; the row can't be edited meanwhile.
        /// </summary>
        public bool IsRunning
        {
            get { return this.isRunning.Value; }
            set { this.isRunning.Value = value; }
        }

        /// <summary>
        /// Start offset in the region, as typed (hex with 0x, or decimal).
        /// </summary>
        public string StartAddress
        {
            get { return this.startAddress.Value; }
            set
            {
                this.startAddress.Value = value;
                long parsed;
                // Text that doesn't parse leaves StartAddressActual at the last valid value; only
                // the indexer reports the error.
                if (TryParseNumber(value, out parsed))
                {
                    this.startAddressActual.Value = parsed;
                }
            }
        }

        /// <summary>
        /// Number of bytes to read, as typed (hex with 0x, or decimal).
        /// </summary>
        public string ByteLength
        {
            get { return this.byteLength.Value; }
            set
            {
                this.byteLength.Value = value;
                long parsed;
                // As with StartAddress, ByteLengthActual keeps its last valid value while the text
                // is invalid.
                if (TryParseNumber(value, out parsed))
                {
                    this.byteLengthActual.Value = parsed;
                }
            }
        }

        /// <summary>
        /// Start offset in the region in bytes.
        /// </summary>
        public long StartAddressActual
        {
            get { return this.startAddressActual.Value; }
        }

        /// <summary>
        /// Number of bytes to read.
        /// </summary>
        public long ByteLengthActual
        {
            get { return this.byteLengthActual.Value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Formats a number as 0x-prefixed hex.
        /// </summary>
        public static string ToHex(long value)
        {
            // For example, 4096 gives "0x1000", which TryParseNumber reads back as 4096.
            return string.Format("0x{0:X}", value);
        }

        /// <summary>
        /// Parses a 0x-prefixed hex or a decimal number.
        /// </summary>
        public static bool TryParseNumber(string text, out long value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // HexNumber accepts neither a prefix nor a sign, hence the Substring. Sixteen
                // digits with the top bit set parse as a negative long and are rejected here.
                return long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) && value >= 0;
            }

            // NumberStyles.Integer accepts a sign, so "-5" parses, but it is refused by the check
            // for zero or more.
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0;
        }

        #endregion Methods

        #region IDataErrorInfo members

        /// <summary>
        /// Validation message of StartAddress or ByteLength.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                long start;
                long length;
                switch (columnName)
                {
                    case "StartAddress":
                        if (!TryParseNumber(this.StartAddress, out start))
                            return "Enter a start address (hex with 0x, or decimal).";
                        // The start must be strictly below the region size, so a region of 0 bytes
                        // never validates.
                        if (start >= this.RegionByteLength)
                            return string.Format("The start address must be below {0}.", ToHex(this.RegionByteLength));
                        return null;
                    case "ByteLength":
                        if (!TryParseNumber(this.ByteLength, out length) || length == 0)
                            return "Enter a length above 0 (hex with 0x, or decimal).";
                        // The end is checked only when the start parses. For a 0x1000-byte region,
                        // start 0xF00 plus length 0x200 ends at 0x1100 and is refused.
                        if (TryParseNumber(this.StartAddress, out start) && start + length > this.RegionByteLength)
                            return string.Format("Start plus length must not pass the region's end, {0}.", ToHex(this.RegionByteLength));
                        return null;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Validation message of the row.
        /// </summary>
        public string Error
        {
            // Only the first message is shown, checking the start before the length. An empty
            // string means the row is valid.
            get { return this["StartAddress"] ?? this["ByteLength"] ?? string.Empty; }
        }

        #endregion IDataErrorInfo members
    }
}

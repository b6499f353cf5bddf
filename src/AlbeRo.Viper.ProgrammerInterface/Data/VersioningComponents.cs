using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// A programmer component whose version an archived job can pin (<see cref="VersionControl"/>).
    /// The values are those of <see cref="HardwareId"/>, so that a mismatch recorded with a component number
    /// is found as software (Firmware, System, Fpga: updated by the client, FirmwareMismatchMode applies) or
    /// hardware (Mainboard, Interposer, CacheModule: HardwareMismatchMode applies).
    /// </summary>
    [DataContract]
    public enum VersioningComponents
    {
        /// <summary>Programmer firmware (the application).</summary>
        [Description("Firmware")]
        [EnumMember]
        Firmware = HardwareId.Application,

        /// <summary>System software.</summary>
        [Description("System")]
        [EnumMember]
        System = HardwareId.Bootloader,

        /// <summary>FPGA image; its "version" is the FPGA id.</summary>
        [Description("FPGA")]
        [EnumMember]
        Fpga = HardwareId.EEPROM,

        /// <summary>Mainboard hardware revision.</summary>
        [Description("Mainboard")]
        [EnumMember]
        Mainboard = HardwareId.Fpga,

        /// <summary>Interposer hardware revision.</summary>
        [Description("Interposer")]
        [EnumMember]
        Interposer = HardwareId.Lcd,

        /// <summary>Cache module hardware revision.</summary>
        [Description("Cache Module")]
        [EnumMember]
        CacheModule = HardwareId.Plc,

        /// <summary>The name Job Creator uses for <see cref="Firmware"/>.</summary>
        [Description("Firmware")]
        [XmlIgnore]
        ProgrammerFirmware = Firmware,

        /// <summary>The name Job Creator uses for <see cref="System"/>.</summary>
        [Description("System")]
        [XmlIgnore]
        SystemFirmware = System
    }
}

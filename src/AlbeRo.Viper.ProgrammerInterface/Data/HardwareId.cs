namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// The parts of a programmer whose versions are checked. The numbers are shared with
    /// <see cref="VersioningComponents"/>: a mismatch recorded under a component's number is classified by
    /// these names (ProgrammerDataCache): Application, Bootloader and EEPROM are the software the client can
    /// update (firmware, system, FPGA image); Fpga, Lcd and Plc are the hardware boards it cannot
    /// (mainboard, interposer, cache module).
    /// </summary>
    public enum HardwareId
    {
        /// <summary>The programmer application (firmware); VersioningComponents.Firmware.</summary>
        Application = 1,

        /// <summary>The system image the application runs on; VersioningComponents.System.</summary>
        Bootloader = 2,

        /// <summary>The stored FPGA image selection; VersioningComponents.Fpga.</summary>
        EEPROM = 3,

        /// <summary>The FPGA mainboard; VersioningComponents.Mainboard.</summary>
        Fpga = 4,

        /// <summary>The interposer (front) board; VersioningComponents.Interposer.</summary>
        Lcd = 5,

        /// <summary>The cache module board; VersioningComponents.CacheModule.</summary>
        Plc = 6
    }
}

/*
 * Keeps one programmer's info, version wrapper, licensed feature flags and its list of version
 * mismatches, and derives status flags from them. The software and hardware mismatch flags sort
 * ValidationObject entries by their ComponentId against HardwareId values. IsExcluded combines
 * per-entry exclusion with the license check. MismatchObjects starts empty, so every
 * mismatch-based flag is false until entries are added.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.ProgrammerInterface;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.Versioning;

namespace AlbeRo.Viper.WpfPresenter
{
    internal class ProgrammerDataCache
    {
        private readonly ControllerInfo.FeatureFlags _enabledFeatures;

        public string DisplayName
        {
            get { return ProgrammerInfo.DisplayName; }
        }

        public bool HasSoftwareMismatch
        {
            get
            {
                // Count(...) > 0 is true as soon as one entry has a software component id; an
                // empty list gives false.
                return MismatchObjects.Count(m => m.ComponentId == (int) HardwareId.Application || m.ComponentId == (int)HardwareId.Bootloader ||
                    m.ComponentId == (int)HardwareId.EEPROM) > 0;
            }
        }

        public bool HasHardwareMismatch
        {
            get
            {
                // Counts only FPGA, LCD and PLC entries, so a firmware-only mismatch leaves this
                // false while HasSoftwareMismatch is true.
                return MismatchObjects.Count(m => m.ComponentId == (int) HardwareId.Fpga || m.ComponentId == (int) HardwareId.Lcd || m.ComponentId == (int) HardwareId.Plc ) > 0;
            }
        }

        public bool HasLicense
        {
            // The masked value must equal the whole flag, so every bit of VIPERPROGRAMMER has to
            // be set in the features given to the constructor.
            get { return (_enabledFeatures & ControllerInfo.FeatureFlags.VIPERPROGRAMMER) == ControllerInfo.FeatureFlags.VIPERPROGRAMMER; }
        }

        public string IpAddress
        {
            get { return ProgrammerInfo.IpAddress; }
        }

        public bool IsExcluded
        {
            get
            {
                // A programmer without the license is excluded even when it has no mismatches.
                return MismatchObjects.Count(m => m.IsExcluded) > 0 || !HasLicense;
            }
        }
        
        public List<ValidationObject> MismatchObjects { get; set; }

        public ProgrammerInfoV1 ProgrammerInfo { get; set; }

        public bool UpdateFirmware { get; set; }

        public bool UpdateFpga { get; set; }

        public bool UpdateSystem { get; set; }

        public ViperVersionProviderWrapper VersionWrapper { get; set; }

        public ProgrammerDataCache(ProgrammerInfoV1 programmerInfoV1, ViperVersionProviderWrapper versionWrapper, ControllerInfo.FeatureFlags features)
        {
            MismatchObjects = new List<ValidationObject>();
            ProgrammerInfo = programmerInfoV1;
            // Update choices start off and are only turned on when set from outside.
            UpdateFirmware = false;
            UpdateFpga = false;
            UpdateSystem = false;
            VersionWrapper = versionWrapper;
            _enabledFeatures = features;
        }
    }
}

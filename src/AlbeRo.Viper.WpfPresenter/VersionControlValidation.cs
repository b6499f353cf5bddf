/*
 * Carries the result of a version check: firmware and hardware message text plus one
 * ValidationObject per mismatching component. Each entry holds the expected and actual value for a
 * component, and ProgrammerDataCache reads its ComponentId and IsExcluded.
 */
using System.Collections.Generic;

namespace AlbeRo.Viper.WpfPresenter
{
    public class VersionControlValidation
    {
        public string FirmwareMismatchMessage { get; set; }

        /// <summary>
        /// Hardware items are the FPGA, LCD, and PLC
        /// </summary>
        public string HardwareMismatchMessage { get; set; }
        
        public List<ValidationObject> MismatchObjects { get; set; }

        public VersionControlValidation()
        {
            MismatchObjects = new List<ValidationObject>();
        }
    }

    public class ValidationObject
    {
        public string ActualValue { get; set; }

        public int ComponentId { get; set; }

        public string ComponentName { get; set; }

        public string DisplayName { get; set; }

        public bool IsExcluded { get; set; }

        public string ExpectedValue { get; set; }

        public ValidationObject()
        {
            // Strings start empty and ComponentId at 0 until the caller fills them in.
            ActualValue = string.Empty;
            ComponentId = 0;
            ComponentName = string.Empty;
            DisplayName = string.Empty;
            IsExcluded = false;
            ExpectedValue = string.Empty;
        }

        public override string ToString()
        {
            // For example, ComponentName "FPGA", DisplayName "Unit1", ExpectedValue "2.0" and
            // ActualValue "1.9" give "FPGA mismatch on Unit1. Expected: 2.0 Actual: 1.9".
            return string.Format("{0} mismatch on {1}. Expected: {2} Actual: {3}", 
                ComponentName, DisplayName, ExpectedValue, ActualValue);
        }
    }
}

using System;
using System.Linq;
using System.Xml.Serialization;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// One device setting of a driver: its value and how it is shown.
    /// </summary>
    public class DriverInput
    {
        /// <summary>Creates an empty input.</summary>
        public DriverInput()
        {
            this.Group = string.Empty;
            this.Access = ConfigurationAccess.Basic;
            this.Presentation = ConfigurationPresentation.Normal;
            this.InputType = InputType.Device;
        }

        /// <summary>Name of the setting.</summary>
        public string Name { get; set; }

        /// <summary>Type the value must have.</summary>
        [XmlIgnore]
        public Type DataType { get; set; }

        /// <summary>Full name of <see cref="DataType"/> (its XML form, e.g. "System.UInt32").</summary>
        [XmlElement("DataType")]
        public string DataTypeName
        {
            // A missing DataType serializes as null, so the DataType element is left out of the
            // XML.
            get { return this.DataType == null ? null : this.DataType.FullName; }
            // GetType with throwOnError false gives null instead of throwing when the name cannot
            // be resolved. A bare FullName only resolves types of mscorlib or the calling
            // assembly, so other types read back as null.
            set { this.DataType = string.IsNullOrEmpty(value) ? null : Type.GetType(value, false); }
        }

        /// <summary>Grouping key in the settings list.</summary>
        public string Group { get; set; }

        /// <summary>Access class of the setting.</summary>
        public ConfigurationAccess Access { get; set; }

        /// <summary>How the setting is shown.</summary>
        public ConfigurationPresentation Presentation { get; set; }

        /// <summary>Whether the setting applies to the device or to one region.</summary>
        public InputType InputType { get; set; }

        /// <summary>Region index for region settings.</summary>
        public int Index { get; set; }

        /// <summary>Current value.</summary>
        public object Value { get; set; }

        /// <summary>Value given by the driver when none is set.</summary>
        public object DefaultValue { get; set; }

        /// <summary>Name of the pre- or post-region operation the setting configures, or empty.</summary>
        public string OperationName { get; set; }

        /// <summary>The operation the setting configures (linked by <see cref="IDriver.InitOnce"/>), or null.</summary>
        [XmlIgnore]
        public IRun Operation { get; set; }

        /// <summary>
        /// Sets the value of this setting in a driver (the driver's input of the same name, type and index),
        /// and switches its operation on or off when the value is a bool.
        /// </summary>
        public void SetValue(IDriver driver, object value)
        {
            // Prefer this very instance. Otherwise take the first input with the same name, type
            // and index, so later duplicates are never updated. A null driver or null Inputs
            // leaves only this copy to update.
            var target = driver == null || driver.Inputs == null
                ? null
                : driver.Inputs.FirstOrDefault(i => ReferenceEquals(i, this))
                  ?? driver.Inputs.FirstOrDefault(i => i.Name == this.Name && i.InputType == this.InputType && i.Index == this.Index);

            // This copy always takes the value, even when a separate target in the driver is
            // updated too.
            this.Value = value;
            if (target != null)
            {
                target.Value = value;
            }

            // Operation is not serialized and is linked by InitOnce, so a copy read from XML has
            // none; the driver's own input supplies it.
            var operation = (target ?? this).Operation;
            // Only bool values switch the operation; other values leave Enabled as it is.
            if (operation != null && value is bool)
            {
                operation.Enabled = (bool)value;
            }
        }

        /// <summary>Name and value.</summary>
        public override string ToString()
        {
            return string.Format("{0}={1}", this.Name, this.Value);
        }
    }
}

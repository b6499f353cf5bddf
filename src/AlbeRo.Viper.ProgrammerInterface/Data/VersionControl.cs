using System.Runtime.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// One component version that an archived job requires of the programmers that run it.
    /// </summary>
    [DataContract]
    public class VersionControl
    {
        /// <summary>
        /// The component.
        /// </summary>
        [DataMember]
        public VersioningComponents Id { get; set; }

        /// <summary>
        /// The required version (for the FPGA, the FPGA id).
        /// </summary>
        [DataMember]
        public string VersionStr { get; set; }

        /// <summary>
        /// Component and version, for logs.
        /// </summary>
        public override string ToString()
        {
            // Prints the enum name of Id; a null VersionStr prints as empty. ProgrammerFirmware
            // and SystemFirmware share values with Firmware and System, so either name may appear.
            return string.Format("{0} {1}", this.Id, this.VersionStr);
        }
    }
}

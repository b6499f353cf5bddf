using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// A programmer as the client knows it: its address, name and last known state. A data contract of the
    /// programmer service (GetProgrammerInfo) and the record kept in the programmer index.
    /// </summary>
    /// <remarks>
    /// A simulated programmer has no network address: its "address" is a simulator name, "sim" followed by
    /// digits (for example "sim6"), which is how ProgrammerListPresenter adds and recognises simulators.
    /// </remarks>
    [DataContract]
    public class ProgrammerInfoV1
    {
        #region Constants

        /// <summary>
        /// The pattern is anchored, so "sim", "sim6x" and "mysim6" do not match. IgnoreCase accepts
        /// "SIM6". CultureInvariant keeps case matching independent of the current culture.
        /// </summary>
        private static readonly Regex SimulatorName = new Regex(@"^sim\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        #endregion Constants

        #region Properties

        /// <summary>
        /// IPv4 address of the programmer, or the name of a simulator ("sim1").
        /// </summary>
        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// Name given to the programmer by the user; may be empty.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Last known state, as shown in the programmer list ("Idle", "Running"...).
        /// </summary>
        [DataMember]
        public string State { get; set; }

        /// <summary>
        /// Firmware version last read from the programmer.
        /// </summary>
        [DataMember]
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Serial number last read from the programmer.
        /// </summary>
        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// The name, or the IP address when the programmer has no name.
        /// </summary>
        public string DisplayName
        {
            // A null or empty Name falls back to the address. A whitespace-only name is shown as
            // it is.
            get { return string.IsNullOrEmpty(this.Name) ? this.IpAddress : this.Name; }
        }

        /// <summary>
        /// True when this entry is a simulated programmer (its address is a simulator name such as "sim6").
        /// </summary>
        public bool IsSimulator
        {
            get { return IsSimulatorName(this.IpAddress); }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// True when the text names a simulated programmer: "sim" followed by digits, in any case.
        /// </summary>
        private static bool IsSimulatorName(string address)
        {
            // Trim lets " sim6 " count as a simulator, but IpAddress itself keeps its spaces.
            return !string.IsNullOrEmpty(address) && SimulatorName.IsMatch(address.Trim());
        }

        /// <summary>
        /// True when the text is an IPv4 address in dotted-decimal form (four numbers 0-255).
        /// </summary>
        private static bool IsIpV4Address(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }

            // "10.0.0." splits into four parts with an empty last one, which the length check
            // below rejects.
            var parts = address.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            foreach (var part in parts)
            {
                // At most three characters keeps int.Parse below in range. Leading zeros pass, so
                // "010" is read as 10.
                if (part.Length == 0 || part.Length > 3)
                {
                    return false;
                }

                foreach (var c in part)
                {
                    // An ASCII range test, because char.IsDigit also accepts other Unicode digits
                    // and int.Parse would throw on them. It also rejects the signs and spaces
                    // int.Parse allows.
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                }

                // Cannot throw here: the part is one to three ASCII digits. "256" is rejected.
                if (int.Parse(part) > 255)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the address: an IPv4 address or a simulator name.
        /// </summary>
        /// <param name="errorMessage">Why the address is not valid; null when it is.</param>
        /// <returns>True when the address can be used.</returns>
        public bool IsValid(out string errorMessage)
        {
            errorMessage = null;

            // A whitespace-only address is rejected before the simulator and IPv4 checks.
            if (string.IsNullOrWhiteSpace(this.IpAddress))
            {
                errorMessage = "Error: An IP address is required.";
                return false;
            }

            if (this.IsSimulator || IsIpV4Address(this.IpAddress))
            {
                return true;
            }

            errorMessage = string.Format("Error: '{0}' is not a valid IP address.", this.IpAddress);
            return false;
        }

        /// <summary>
        /// The display name and address, for logs.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(this.Name) ? this.IpAddress : string.Format("{0} ({1})", this.Name, this.IpAddress);
        }

        #endregion Methods
    }
}

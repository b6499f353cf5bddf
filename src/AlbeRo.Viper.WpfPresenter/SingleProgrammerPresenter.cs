using System;
using AlbeRo.Viper.ProgrammerInterface.Data;
using Utils;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Handles an action the user asked for on one programmer of the list.
    /// </summary>
    public delegate void ProgrammerActionDelegate(SingleProgrammerPresenter presenter, ProgrammerAction programmerAction);

    /// <summary>
    /// One row of the programmer list: a networked programmer or a simulator.
    /// </summary>
    public class SingleProgrammerPresenter : PresenterBase
    {
        #region Members

        private readonly ProgrammerInfoV1 programmerInfo;
        private ChangeNotifier<bool> selected;
        private ChangeNotifier<string> ipAddress;
        private ChangeNotifier<string> name;
        private ChangeNotifier<string> state;
        private ChangeNotifier<string> firmwareVersion;
        private ChangeNotifier<string> serialNumber;
        private ChangeNotifier<string> apsDateStr;
        private ChangeNotifier<string> licenseStatus;
        private ChangeNotifier<bool> licenseExpired;
        private ChangeNotifier<string> newName;
        private ChangeNotifier<string> newIpAddress;
        private ChangeNotifier<string> statusText;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Creates the row of the given programmer.
        /// </summary>
        public SingleProgrammerPresenter(ProgrammerInfoV1 programmerInfo)
        {
            // A null info is replaced with an empty one, so the setters that write through to
            // programmerInfo never dereference null. GetProgrammerInfo then returns that
            // replacement.
            this.programmerInfo = programmerInfo ?? new ProgrammerInfoV1();

            this.selected = new ChangeNotifier<bool>(() => this.Selected, this.NotifyAction);
            this.ipAddress = new ChangeNotifier<string>(() => this.IpAddress, this.NotifyAction);
            this.name = new ChangeNotifier<string>(() => this.Name, this.NotifyAction);
            this.state = new ChangeNotifier<string>(() => this.State, this.NotifyAction);
            this.firmwareVersion = new ChangeNotifier<string>(() => this.FirmwareVersion, this.NotifyAction);
            this.serialNumber = new ChangeNotifier<string>(() => this.SerialNumber, this.NotifyAction);
            this.apsDateStr = new ChangeNotifier<string>(() => this.ApsDateStr, this.NotifyAction);
            this.licenseStatus = new ChangeNotifier<string>(() => this.LicenseStatus, this.NotifyAction);
            this.licenseExpired = new ChangeNotifier<bool>(() => this.LicenseExpired, this.NotifyAction);
            this.newName = new ChangeNotifier<string>(() => this.NewName, this.NotifyAction);
            this.newIpAddress = new ChangeNotifier<string>(() => this.NewIpAddress, this.NotifyAction);
            this.statusText = new ChangeNotifier<string>(() => this.StatusText, this.NotifyAction);

            // Initial values go straight into the notifiers, not through the property setters.
            // This skips the write-back to programmerInfo and the extra DisplayName and
            // IsSimulator notices during construction. Null strings become empty.
            this.ipAddress.Value = this.programmerInfo.IpAddress ?? string.Empty;
            this.name.Value = this.programmerInfo.Name ?? string.Empty;
            this.state.Value = this.programmerInfo.State ?? string.Empty;
            this.firmwareVersion.Value = this.programmerInfo.FirmwareVersion ?? string.Empty;
            this.serialNumber.Value = this.programmerInfo.SerialNumber ?? string.Empty;
            // These two fields are not read from the info; they stay empty until something outside
            // this class sets them.
            this.apsDateStr.Value = string.Empty;
            this.licenseStatus.Value = string.Empty;
            // This must come after the name and address are loaded, because it copies them into
            // the edit fields.
            this.newName.Value = this.Name;
            this.newIpAddress.Value = this.IpAddress;
            this.statusText.Value = string.Empty;
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Raised when the user asks for an action on this programmer (actuate, blink, reset, properties, log).
        /// </summary>
        public event ProgrammerActionDelegate ProgrammerActionEvent;

        #endregion Events

        #region Properties

        /// <summary>
        /// Whether the programmer is selected for a run or a maintenance command.
        /// </summary>
        public bool Selected
        {
            get { return this.selected.Value; }
            set { this.selected.Value = value; }
        }

        /// <summary>
        /// IP address of the programmer (a name such as "sim1" for a simulator).
        /// </summary>
        public string IpAddress
        {
            get { return this.ipAddress.Value; }
            // The address is written through to programmerInfo, so GetProgrammerInfo reflects the
            // edit. IsSimulator is read from programmerInfo, so it is re-announced once the new
            // address is stored there.
            set
            {
                this.ipAddress.Value = value;
                this.programmerInfo.IpAddress = value;
                this.OnPropertyChanged("DisplayName");
                this.OnPropertyChanged("IsSimulator");
            }
        }

        /// <summary>
        /// Name given to the programmer by the user.
        /// </summary>
        public string Name
        {
            get { return this.name.Value; }
            set
            {
                // DisplayName is derived from Name, so it is re-announced on every rename.
                this.name.Value = value;
                this.programmerInfo.Name = value;
                this.OnPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// The name, or the IP address when the programmer has no name.
        /// </summary>
        public string DisplayName
        {
            // A null or empty name falls back to the address. For example, name "" with address
            // "sim1" shows "sim1".
            get { return string.IsNullOrEmpty(this.Name) ? this.IpAddress : this.Name; }
        }

        /// <summary>
        /// Whether this row is a simulated programmer.
        /// </summary>
        public bool IsSimulator
        {
            get { return this.programmerInfo.IsSimulator; }
        }

        /// <summary>
        /// Displayed state of the programmer ("Idle", "No Contact", "Rebooting"...).
        /// </summary>
        public string State
        {
            get { return this.state.Value; }
            set
            {
                // Written through like the other stored fields; the licence and edit fields are
                // not.
                this.state.Value = value;
                this.programmerInfo.State = value;
            }
        }

        /// <summary>
        /// Firmware version last read from the programmer.
        /// </summary>
        public string FirmwareVersion
        {
            get { return this.firmwareVersion.Value; }
            set
            {
                this.firmwareVersion.Value = value;
                this.programmerInfo.FirmwareVersion = value;
            }
        }

        /// <summary>
        /// Serial number last read from the programmer.
        /// </summary>
        public string SerialNumber
        {
            get { return this.serialNumber.Value; }
            set
            {
                this.serialNumber.Value = value;
                this.programmerInfo.SerialNumber = value;
            }
        }

        /// <summary>
        /// Date of the annual programmer service licence, for display.
        /// </summary>
        public string ApsDateStr
        {
            get { return this.apsDateStr.Value; }
            set { this.apsDateStr.Value = value; }
        }

        /// <summary>
        /// Licence status text ("Expired!", "Expiring Soon!"...).
        /// </summary>
        public string LicenseStatus
        {
            get { return this.licenseStatus.Value; }
            set { this.licenseStatus.Value = value; }
        }

        /// <summary>
        /// Whether the programmer's licence has expired.
        /// </summary>
        public bool LicenseExpired
        {
            get { return this.licenseExpired.Value; }
            set { this.licenseExpired.Value = value; }
        }

        /// <summary>
        /// Name edited in the properties dialog.
        /// </summary>
        public string NewName
        {
            get { return this.newName.Value; }
            set { this.newName.Value = value; }
        }

        /// <summary>
        /// IP address edited in the properties dialog.
        /// </summary>
        public string NewIpAddress
        {
            get { return this.newIpAddress.Value; }
            set { this.newIpAddress.Value = value; }
        }

        /// <summary>
        /// Status shown in the properties dialog.
        /// </summary>
        public string StatusText
        {
            get { return this.statusText.Value; }
            set { this.statusText.Value = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The programmer as stored in the programmer index, with this row's current values.
        /// </summary>
        public ProgrammerInfoV1 GetProgrammerInfo()
        {
            // Returns the live instance, not a copy, so values set on this presenter are already
            // in it.
            return this.programmerInfo;
        }

        /// <summary>
        /// Whether the programmer can be reached: a simulator always, a networked programmer when it answers a ping.
        /// </summary>
        public bool Contactable()
        {
            // Simulators count as reachable without any network check. An empty address fails
            // without a ping.
            if (this.IsSimulator)
            {
                return true;
            }

            if (string.IsNullOrEmpty(this.IpAddress))
            {
                return false;
            }

            var canPing = NetworkManager.CanPing(this.IpAddress);
            // CanPing returns a nullable result; an unknown result (null) counts as unreachable.
            return canPing.HasValue && canPing.Value;
        }

        /// <summary>
        /// Asks for an action on this programmer (bound to its context menu).
        /// </summary>
        public void OnProgrammerAction(ProgrammerAction programmerAction)
        {
            if (programmerAction == ProgrammerAction.UpdateProperty)
            {
                // The properties dialog starts from the current values.
                this.NewName = this.Name;
                // Earlier unsaved edits are thrown away here, so the dialog opened by the handler
                // starts from the stored values.
                this.NewIpAddress = this.IpAddress;
                this.StatusText = string.Empty;
            }

            // The handler is copied to a local so that an unsubscribe between the check and the
            // call cannot leave it null. With no subscriber the action is dropped.
            var handler = this.ProgrammerActionEvent;
            if (handler != null)
            {
                handler(this, programmerAction);
            }
        }

        /// <summary>
        /// The display name.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayName;
        }

        #endregion Methods
    }
}

using System;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// One operation of a memory region (erase, program, verify...) as a check box of a data range.
    /// </summary>
    [CLSCompliant(false)]
    public class SingleOperationPresenter : PresenterBase
    {
        #region Members

        private readonly ISliceOperation operation;
        private ChangeNotifier<bool> enabled;

        #endregion Members

        /// <summary>
        /// Creates the presenter of the operation at the given index of its region's operations.
        /// </summary>
        public SingleOperationPresenter(ISliceOperation operation, int index)
        {
            this.operation = operation;
            this.Index = index;
            // The dirty flag is cleared only after the notifier exists, so a new presenter starts
            // out unmodified.
            this.enabled = new ChangeNotifier<bool>(() => this.Enabled, this.NotifyAction);
            this.ClearIsDirtyFlag();
        }

        #region Properties

        /// <summary>
        /// Index of the operation in its region's operations.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Name of the operation.
        /// </summary>
        public string Name
        {
            // A null operation gives an empty name, so bindings and ToString never see null.
            get { return this.operation == null ? string.Empty : this.operation.Name; }
        }

        /// <summary>
        /// Whether the operation runs on the data range.
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled.Value; }
            set { this.enabled.Value = value; }
        }

        #endregion Properties

        /// <summary>
        /// The operation's name.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}

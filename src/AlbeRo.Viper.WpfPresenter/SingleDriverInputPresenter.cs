using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// One device setting (driver input) of a job: its value, validated against the input's data type.
    /// </summary>
    [CLSCompliant(false)]
    public class SingleDriverInputPresenter : PresenterBase, IDataErrorInfo
    {
        #region Members

        /// <summary>
        /// The driver input this presenter was built from. Its Value is written back only by
        /// SetDriverInputFromPresenter.
        /// </summary>
        private readonly DriverInput input;
        private ChangeNotifier<object> inputValue;
        private ChangeNotifier<bool> hasError;
        private ChangeNotifier<string> errorText;
        private ChangeNotifier<string> parent;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Creates the presenter of one driver input, showing the value the driver holds.
        /// </summary>
        public SingleDriverInputPresenter(DriverInput input)
        {
            this.input = input;
            this.inputValue = new ChangeNotifier<object>(() => this.InputValue, this.NotifyAction);
            this.hasError = new ChangeNotifier<bool>(() => this.HasError, this.NotifyAction);
            this.errorText = new ChangeNotifier<string>(() => this.ErrorText, this.NotifyAction);
            this.parent = new ChangeNotifier<string>(() => this.Parent, this.NotifyAction);

            // Only an IOperation has a name. For any other IRun, or none, Parent is empty and the
            // setting is not grouped under an operation.
            var operation = input.Operation as IOperation;
            this.parent.Value = operation != null ? operation.Name : string.Empty;
            this.inputValue.Value = input.Value;
            this.Validate(input.Value);
            // Cleared last, so the value loaded here does not count as an edit. Only dirty
            // presenters are written back to the driver.
            this.ClearIsDirtyFlag();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Name of the setting.
        /// </summary>
        public string Name
        {
            get { return this.input.Name; }
        }

        /// <summary>
        /// Data type the value must convert to.
        /// </summary>
        public Type DataType
        {
            get { return this.input.DataType; }
        }

        /// <summary>
        /// Value shown and edited by the user; marks the presenter dirty and validates it.
        /// </summary>
        public object InputValue
        {
            get { return this.inputValue.Value; }
            set
            {
                // The raw value is kept even when it does not convert, so the user can see and
                // correct it. HasError and ErrorText follow every change.
                this.inputValue.Value = value;
                this.Validate(value);
            }
        }

        /// <summary>
        /// Whether the current value does not fit the input's data type.
        /// </summary>
        public bool HasError
        {
            get { return this.hasError.Value; }
            private set { this.hasError.Value = value; }
        }

        /// <summary>
        /// Why the current value is wrong, or empty.
        /// </summary>
        public string ErrorText
        {
            get { return this.errorText.Value; }
            private set { this.errorText.Value = value; }
        }

        /// <summary>
        /// Access class of the setting.
        /// </summary>
        public ConfigurationAccess CurrentAccessLevel
        {
            get { return this.input.Access; }
        }

        /// <summary>
        /// The driver operation the setting belongs to, or null.
        /// </summary>
        public IRun Operation
        {
            get { return this.input.Operation; }
        }

        /// <summary>
        /// First grouping key: the name of the operation the setting belongs to, or empty.
        /// </summary>
        public string Parent
        {
            get { return this.parent.Value; }
            set { this.parent.Value = value; }
        }

        /// <summary>
        /// Second grouping key.
        /// </summary>
        public string Group
        {
            get { return this.input.Group; }
        }

        /// <summary>
        /// How the setting is presented (hidden settings are not counted).
        /// </summary>
        public ConfigurationPresentation Presentation
        {
            get { return this.input.Presentation; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Writes the edited value, converted to the input's data type, into the driver's setting
        /// (the driver's input with the same name, type and index).
        /// </summary>
        public void SetDriverInputFromPresenter(IDriver driver)
        {
            // An invalid value never reaches the driver. Because this returns before the dirty
            // flag is cleared, the presenter stays dirty.
            if (driver == null || this.HasError)
            {
                return;
            }

            object value;
            string error;
            // InputValue may still be the typed text. This yields the value in the input's data
            // type.
            if (!TryConvert(this.InputValue, this.DataType, out value, out error))
            {
                return;
            }

            // The driver holds its settings as inputs: write the value into the driver's own input.
            if (driver.Inputs != null)
            {
                // A name alone can match several inputs. Input type and index pick the one this
                // presenter was built from. With no match, only the presenter's own input is
                // updated.
                var target = driver.Inputs.FirstOrDefault(
                    i => i != null && i.Name == this.input.Name && i.InputType == this.input.InputType && i.Index == this.input.Index);
                if (target != null)
                {
                    target.Value = value;
                }
            }

            this.input.Value = value;
            this.ClearIsDirtyFlag();
        }

        /// <summary>
        /// Converts a value (typically the text typed by the user) to the given type.
        /// </summary>
        public static bool TryConvert(object value, Type dataType, out object result, out string error)
        {
            // By default the result is the value itself, so a pass that needs no conversion
            // returns it unchanged.
            result = value;
            error = string.Empty;

            // With no data type, any value is accepted.
            if (dataType == null)
            {
                return true;
            }

            // Null fails only for non-nullable value types. For example, int rejects null, while
            // int? and string accept it.
            if (value == null)
            {
                if (dataType.IsValueType && Nullable.GetUnderlyingType(dataType) == null)
                {
                    error = string.Format("A value of type {0} is required.", dataType.Name);
                    return false;
                }

                return true;
            }

            // A value already of the target type passes untouched, e.g. a bool from a check box
            // for a bool input.
            if (dataType.IsInstanceOfType(value))
            {
                return true;
            }

            // A nullable type converts as its underlying type, so int? parses like int.
            var targetType = Nullable.GetUnderlyingType(dataType) ?? dataType;
            var text = value.ToString().Trim();

            try
            {
                if (targetType.IsEnum)
                {
                    // Parsing ignores case and also accepts numeric text. IsDefined then rejects
                    // numbers with no named member, except in Flags enums, where combinations such
                    // as 3 are valid.
                    result = Enum.Parse(targetType, text, true);
                    if (!Enum.IsDefined(targetType, result) && !targetType.IsDefined(typeof(FlagsAttribute), false))
                    {
                        error = string.Format("'{0}' is not a valid {1}.", text, targetType.Name);
                        return false;
                    }

                    return true;
                }

                // Integer primitives accept a "0x" prefix: "0x1F" gives 31. The text is read as
                // ulong and then narrowed, so "0x100" for a byte throws OverflowException and ends
                // up in the catch below.
                if (targetType != typeof(string) && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    && (targetType.IsPrimitive && targetType != typeof(bool) && targetType != typeof(float) && targetType != typeof(double)))
                {
                    var number = ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    result = Convert.ChangeType(number, targetType, CultureInfo.InvariantCulture);
                    return true;
                }

                var converter = TypeDescriptor.GetConverter(targetType);
                if (converter != null && converter.CanConvertFrom(typeof(string)))
                {
                    // Invariant culture: "1.5" parses the same on every machine, and "1,5" is not
                    // read as one and a half.
                    result = converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);
                    return true;
                }

                // Fallback for types whose converter cannot read strings.
                result = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex)
            {
                // Type converters wrap the parse failure, e.g. a FormatException, so the inner
                // message is the informative one.
                var inner = ex.InnerException ?? ex;
                error = string.Format("'{0}' is not a valid {1}: {2}", text, targetType.Name, inner.Message);
                result = value;
                return false;
            }
        }

        /// <summary>
        /// Only the pass or fail outcome and the message are kept. The converted value is
        /// discarded.
        /// </summary>
        private void Validate(object value)
        {
            object converted;
            string error;
            this.HasError = !TryConvert(value, this.DataType, out converted, out error);
            this.ErrorText = error;
        }

        #endregion Methods

        #region IDataErrorInfo members

        /// <summary>
        /// Validation message of a property (only InputValue is validated).
        /// </summary>
        public string this[string columnName]
        {
            // WPF asks for each bound property. Null means no error; only InputValue ever reports
            // one.
            get { return columnName == "InputValue" && this.HasError ? this.ErrorText : null; }
        }

        /// <summary>
        /// Validation message of the presenter.
        /// </summary>
        public string Error
        {
            get { return this.HasError ? this.ErrorText : string.Empty; }
        }

        #endregion IDataErrorInfo members
    }
}

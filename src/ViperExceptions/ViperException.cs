using System;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.WpfPresenter;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace ViperExceptions
{
    /// <summary>
    /// An error reported to the user: a name (title), where it came from, a message and a numeric code
    /// (a programmer <see cref="ErrorCodes"/> value or a <see cref="PresenterErrorCodes"/> value).
    /// </summary>
    public class ViperException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates a presenter error; the name is the code's description.
        /// </summary>
        public ViperException(PresenterErrorCodes code)
            : this(code, null)
        {
        }

        /// <summary>
        /// Creates a presenter error with a message (may be null).
        /// </summary>
        public ViperException(PresenterErrorCodes code, string message)
            : this(GetErrorCodeValue(code), message)
        {
            // Only the presenter constructors set ErrorName. The numeric constructor leaves
            // ErrorName and ErrorFrom null.
            this.ErrorName = NameOf(code);
        }

        /// <summary>
        /// Creates an error from a numeric code and a message (may be null).
        /// </summary>
        public ViperException(int errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
            this.ErrorMessage = message;
        }

        #endregion //Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the error's title.
        /// </summary>
        public string ErrorName { get; set; }

        /// <summary>
        /// Gets or sets where the error came from (programmer display name or address).
        /// </summary>
        public string ErrorFrom { get; set; }

        /// <summary>
        /// Gets or sets the error text shown to the user.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the numeric error code.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets the error text (<see cref="ErrorMessage"/> when set).
        /// </summary>
        public override string Message
        {
            // A null or empty ErrorMessage falls back to the base message. For a null message,
            // that is the framework's default text.
            get { return string.IsNullOrEmpty(this.ErrorMessage) ? base.Message : this.ErrorMessage; }
        }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// The numeric value of a programmer error code.
        /// </summary>
        public static int GetErrorCodeValue(ErrorCodes code)
        {
            // Convert.ToInt64 accepts any underlying enum type up to long. The unchecked cast
            // keeps the low 32 bits, so 0x80000000 becomes -2147483648.
            return unchecked((int)Convert.ToInt64(code));
        }

        /// <summary>
        /// The numeric value of a presenter error code.
        /// </summary>
        public static int GetErrorCodeValue(PresenterErrorCodes code)
        {
            return (int)code;
        }

        private static string NameOf(Enum code)
        {
            var description = code.GetDescription();
            // A code without a description uses its member name. For an undefined value, that name
            // is the number itself.
            return string.IsNullOrEmpty(description) ? code.ToString() : description;
        }

        #endregion //Methods
    }
}

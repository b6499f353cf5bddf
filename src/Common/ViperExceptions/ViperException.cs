using System;
using System.Runtime.Serialization;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.WpfPresenter;
using ErrorCodes = AlbeRo.Viper.Programmer.ErrorCodes;

namespace ViperExceptions
{
    /// <summary>
    /// An error reported to the user: a name (title), where it came from, a message and a numeric code
    /// (a programmer <see cref="ErrorCodes"/> value or a <see cref="PresenterErrorCodes"/> value).
    /// </summary>
    [Serializable]
    public class ViperException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates an error without code.
        /// </summary>
        public ViperException()
        {
        }

        /// <summary>
        /// Creates an error with a message.
        /// </summary>
        public ViperException(string message)
            : base(message)
        {
            this.ErrorMessage = message;
        }

        /// <summary>
        /// Creates an error with a message and its cause.
        /// </summary>
        public ViperException(string message, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorMessage = message;
        }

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
            this.ErrorName = NameOf(code);
        }

        /// <summary>
        /// Creates a programmer error with a message (may be null).
        /// </summary>
        public ViperException(ErrorCodes code, string message)
            : this(GetErrorCodeValue(code), message)
        {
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

        /// <summary>
        /// Deserialisation constructor.
        /// </summary>
        protected ViperException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.ErrorName = info.GetString("ErrorName");
            this.ErrorFrom = info.GetString("ErrorFrom");
            this.ErrorMessage = info.GetString("ErrorMessage");
            this.ErrorCode = info.GetInt32("ErrorCode");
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
            get { return string.IsNullOrEmpty(this.ErrorMessage) ? base.Message : this.ErrorMessage; }
        }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// The numeric value of a programmer error code.
        /// </summary>
        public static int GetErrorCodeValue(ErrorCodes code)
        {
            return unchecked((int)Convert.ToInt64(code));
        }

        /// <summary>
        /// The numeric value of a presenter error code.
        /// </summary>
        public static int GetErrorCodeValue(PresenterErrorCodes code)
        {
            return (int)code;
        }

        /// <summary>
        /// Stores the error fields for serialisation.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorName", this.ErrorName);
            info.AddValue("ErrorFrom", this.ErrorFrom);
            info.AddValue("ErrorMessage", this.ErrorMessage);
            info.AddValue("ErrorCode", this.ErrorCode);
        }

        private static string NameOf(Enum code)
        {
            var description = code.GetDescription();
            return string.IsNullOrEmpty(description) ? code.ToString() : description;
        }

        #endregion //Methods
    }
}

using System.Runtime.Serialization;
using ViperExceptions;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// An error as it crosses the programmer service: the serialisable form of a <see cref="ViperException"/>.
    /// </summary>
    [DataContract]
    public class ViperFault
    {
        /// <summary>
        /// Numeric error code (ViperException.GetErrorCodeValue of the programmer's or presenter's code).
        /// </summary>
        [DataMember]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Short title of the error.
        /// </summary>
        [DataMember]
        public string ErrorName { get; set; }

        /// <summary>
        /// Where the error comes from (usually a programmer's display name).
        /// </summary>
        [DataMember]
        public string ErrorFrom { get; set; }

        /// <summary>
        /// Text of the error.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The exception a fault stands for; null for a null fault.
        /// </summary>
        public static ViperException FromViperFault(ViperFault fault)
        {
            // Null in gives null out, so callers can pass an optional fault through without a
            // check of their own.
            if (fault == null)
            {
                return null;
            }

            // The initializer runs after the constructor, so ErrorName, ErrorFrom and ErrorMessage
            // always end up as the fault's values, whatever the constructor sets them to.
            return new ViperException(fault.ErrorCode, fault.ErrorMessage)
            {
                ErrorName = fault.ErrorName,
                ErrorFrom = fault.ErrorFrom,
                ErrorMessage = fault.ErrorMessage
            };
        }

        /// <summary>
        /// The fault that carries an exception over the wire; null for a null exception.
        /// </summary>
        public static ViperFault ToViperFault(ViperException exception)
        {
            // Null in gives null out, mirroring FromViperFault.
            if (exception == null)
            {
                return null;
            }

            return new ViperFault
            {
                ErrorCode = exception.ErrorCode,
                ErrorName = exception.ErrorName,
                ErrorFrom = exception.ErrorFrom,
                ErrorMessage = exception.ErrorMessage
            };
        }

        /// <summary>
        /// The fault in one line, for logs.
        /// </summary>
        public override string ToString()
        {
            // Null fields print as empty text, e.g. "[5] Timeout from : text" when ErrorFrom is
            // null.
            return string.Format("[{0}] {1} from {2}: {3}", this.ErrorCode, this.ErrorName, this.ErrorFrom, this.ErrorMessage);
        }
    }
}

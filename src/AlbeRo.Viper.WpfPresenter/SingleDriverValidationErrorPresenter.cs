using System;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// One validation error of a job, as listed under the job.
    /// </summary>
    [CLSCompliant(false)]
    public class SingleDriverValidationErrorPresenter : PresenterBase
    {
        private readonly DriverValidationError error;

        /// <summary>
        /// Creates the row of the given validation error.
        /// </summary>
        public SingleDriverValidationErrorPresenter(DriverValidationError error)
        {
            this.error = error;
        }

        /// <summary>
        /// Text of the error.
        /// </summary>
        public string Message
        {
            // A null error gives an empty row text instead of an exception.
            get { return this.error == null ? string.Empty : this.error.ToString(); }
        }

        /// <summary>
        /// Text of the error.
        /// </summary>
        public override string ToString()
        {
            return this.Message;
        }
    }
}

using System.Collections.Generic;

namespace AlbeRo.Viper.WpfPresenter.UIActions
{
    /// <summary>
    /// The answer of the firmware mismatch dialog: the user's choice and the programmers to go on with.
    /// </summary>
    public class FirmwareResult
    {
        /// <summary>
        /// Creates the answer.
        /// </summary>
        /// <param name="programmers">Display names of the programmers the user chose.</param>
        /// <param name="result">The user's choice.</param>
        public FirmwareResult(List<string> programmers, UiActionResult result)
        {
            // A null list becomes an empty one, so callers can enumerate Programmers without a
            // null check.
            this.Programmers = programmers ?? new List<string>();
            this.Result = result;
        }

        /// <summary>
        /// Gets the user's choice.
        /// </summary>
        public UiActionResult Result { get; private set; }

        /// <summary>
        /// Gets the display names of the programmers the user chose to retry with.
        /// </summary>
        public IEnumerable<string> Programmers { get; private set; }
    }
}

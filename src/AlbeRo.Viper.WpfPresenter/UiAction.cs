namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// The view actions a presenter can ask for through <see cref="UiActions.Execute"/>.
    /// </summary>
    public enum UiAction
    {
        /// <summary>Set the LFM view busy (payload: bool).</summary>
        SetLfmBusyState,

        /// <summary>Ask OK/Cancel (payload: message; returns bool).</summary>
        ShowOkCancelDialog,

        /// <summary>Edit a programmer's name and address (payload: SingleProgrammerPresenter; returns UiActionResult).</summary>
        ProgammerPropertiesDialog,

        /// <summary>Set the main view busy (payload: bool).</summary>
        SetBusyState,

        /// <summary>Minimise the main window.</summary>
        Minimize,

        /// <summary>Restore the main window.</summary>
        Restore,

        /// <summary>Dismiss the notifications with an error code (payload: int).</summary>
        DismissSpecificNotifications,

        /// <summary>Show a text in the log window (payload: string).</summary>
        ShowLog,

        /// <summary>Ask Retry/Ignore/Cancel (payload: message; returns UiActionResult).</summary>
        ShowRetryIgnoreCancelDialog,

        /// <summary>Show the programmer firmware mismatch (payload: Tuple&lt;string,string&gt;[]; returns FirmwareResult).</summary>
        ShowFirmwareMismatchDialog,

        /// <summary>Ask whether to continue a cancelled AH job (payload: "amount;processed"; returns UiActionResult).</summary>
        ContinueJobDialog,

        /// <summary>Show the FPGA mismatch (payload: FpgaInformation; returns UiActionResult).</summary>
        FpgaMismatchDialog,

        /// <summary>Show the version-control warning (payload: VersionControlValidation; returns UiActionResult).</summary>
        VersionControlWarningMessageBox,

        /// <summary>Close the Algo Updater download progress.</summary>
        CloseAlgoUpdaterDownloadProgress,

        /// <summary>Tell the user the Algo Updater download completed.</summary>
        NotifyUserOnCompletion
    }

    /// <summary>
    /// The answer of a view dialog.
    /// </summary>
    public enum UiActionResult
    {
        /// <summary>No answer.</summary>
        NoResult,

        /// <summary>Yes.</summary>
        Yes,

        /// <summary>No.</summary>
        No,

        /// <summary>Retry.</summary>
        Retry,

        /// <summary>Cancel.</summary>
        Cancel,

        /// <summary>Ignore.</summary>
        Ignore
    }
}

using System.ComponentModel;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Error codes raised by the presenters themselves; the values are kept apart from the
    /// programmer's error codes, since both reach the same notification list.
    /// </summary>
    public enum PresenterErrorCodes
    {
        /// <summary>An unexpected error.</summary>
        [Description("Unknown Error")]
        UnknownError = 9000,

        /// <summary>The output disk has too little free space.</summary>
        [Description("Not Enough Space")]
        NotEnoughSpace = 9001,

        /// <summary>The algorithm needs a newer Job Creator.</summary>
        [Description("Unsupported Algorithm")]
        UnsupportedAlgorithm = 9002,

        /// <summary>The job needs a newer Job Runner.</summary>
        [Description("Unsupported Job")]
        UnsupportedJob = 9003,

        /// <summary>A job cannot start because a requirement is not met.</summary>
        [Description("Job Cannot Start")]
        JobCannotStart = 9004,

        /// <summary>A pre-run plugin refused the run.</summary>
        [Description("Plugin Pre-Run Failed")]
        PluginPreRunFailed = 9005,

        /// <summary>A socket holds an adapter that does not fit the job.</summary>
        [Description("Adapter Mismatch")]
        AdapterMismatch = 9006,

        /// <summary>The connection to a programmer was lost.</summary>
        [Description("Lost Connection")]
        LostConnection = 9007,

        /// <summary>A programmer has no adapters.</summary>
        [Description("No Adapters Detected")]
        NoAdaptersDetected = 9008,

        /// <summary>A programmer does not support a feature (licence).</summary>
        [Description("Feature Not Supported")]
        FeatureNotSupported = 9009
    }
}

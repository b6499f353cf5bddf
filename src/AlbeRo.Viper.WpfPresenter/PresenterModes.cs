using System.ComponentModel;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// The UI modes of the Job Runner.
    /// </summary>
    public enum PresenterModes
    {
        /// <summary>Run jobs on the programmers directly.</summary>
        [Description("Normal Mode")]
        Normal = 0,

        /// <summary>Run jobs through the PSV auto-handler (AH700).</summary>
        [Description("PSV Mode")]
        PsvMode = 1
    }
}

using System;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Start and end of a job run, for the auto-handler's run report.
    /// </summary>
    public class RunDetails
    {
        /// <summary>
        /// When the run started.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// When the run ended.
        /// </summary>
        public DateTime EndTime { get; set; }
    }
}

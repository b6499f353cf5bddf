namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Diagnostics page of the application; the Job Runner only creates it.
    /// </summary>
    public class DiagnosticsPresenter : PresenterBase
    {
        /// <summary>
        /// Creates the page of the given application.
        /// </summary>
        public DiagnosticsPresenter(JobRunnerPresenter appPresenter)
        {
        }
    }
}

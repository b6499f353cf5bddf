using AlbeRo.Viper.WpfPresenter;

namespace PluginsInterface
{
    /// <summary>
    /// A plugin asked before a job runs; it can stop the run (MEF contract).
    /// </summary>
    public interface IPreRunPlugin
    {
        /// <summary>
        /// Runs before a job; false stops the run, with the reason in <paramref name="message"/>.
        /// </summary>
        bool Run(ref string message);

        /// <summary>
        /// Runs before the auto-handler starts; false stops the run, with the reason in <paramref name="message"/>.
        /// </summary>
        bool RunBeforeAH(AHSettings settings, ref string message);
    }
}

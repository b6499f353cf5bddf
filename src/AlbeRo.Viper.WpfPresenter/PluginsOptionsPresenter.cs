/*
 * Collects plugin option objects through plugin composition into PluginOptions and lets each
 * plugin load and later save its own settings. The constructor fills the collection and then calls
 * Load on each entry. SavePluginSettings then calls Save on the same entries. A failure in one
 * plugin is written to the console and does not stop the other plugins from being processed.
 */
namespace AlbeRo.Viper.WpfPresenter
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;

    using PluginsInterface;

    public class PluginsOptionsPresenter : PresenterBase
    {
        [ImportMany(typeof(IPluginOptions))]
        public ObservableCollection<IPluginOptions> PluginOptions { get; set; }

        public PluginsOptionsPresenter()
        {
            try
            {
                // Composition populates PluginOptions through the ImportMany property above, so
                // the collection only exists once this call succeeds.
                Plugins.LoadPlugins(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // An empty collection lets the loop below, and later SavePluginSettings, run over
                // zero plugins when composition throws.
                this.PluginOptions = new ObservableCollection<IPluginOptions>();
            }

            foreach (var po in this.PluginOptions)
            {
                try
                {
                    if (po.Load())
                    {
                        Console.WriteLine("Loaded plugin: {0}", po.Name);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Fatal error loading {0}\r\n{1}", po.Name, e.Message);
                }

            }
        }

        /// <summary>
        /// Saves the settings of each plugin.
        /// </summary>
        /// <returns>False when saving a plugin's settings threw an error.</returns>
        public bool SavePluginSettings()
        {
            // The result stays true unless a Save call throws; a Save that returns false is not
            // counted as a failure.
            var saved = true;
            foreach (var t in this.PluginOptions)
            {
                try
                {
                    if (t.Save())
                    {
                        Console.WriteLine("Saved plugin: {0}", t.Name);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Fatal error saving {0}\r\n{1}", t.Name, e.Message);
                    saved = false;
                }
            }

            return saved;
        }
    }
}

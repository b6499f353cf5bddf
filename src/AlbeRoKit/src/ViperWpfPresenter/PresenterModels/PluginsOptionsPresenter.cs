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
                Plugins.LoadPlugins(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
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

        public void SavePluginSettings()
        {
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
                }
            }
        }
    }
}

using System.Collections.ObjectModel;
using PluginsInterface;

namespace AlbeRo.Viper.WpfPresenter.DesignData
{
    /// <summary>
    /// Plugin options with known mock plugins in place of those found on disk (design data, debug menu).
    /// </summary>
    public class MockPluginOptionsPresenter : PluginsOptionsPresenter
    {
        /// <summary>
        /// Replaces the loaded plugins with two mock plugins, loaded like real ones.
        /// </summary>
        public MockPluginOptionsPresenter()
        {
            // This runs after the base constructor, so it replaces whatever collection the base
            // assigned.
            this.PluginOptions = new ObservableCollection<IPluginOptions>
            {
                new MockPluginOptions("Mock Serialization Plugin"),
                new MockPluginOptions("Mock Pre-Run Plugin")
            };

            // Each plugin is loaded the way real plugins are, so IsLoaded is already true when a
            // view reads it.
            foreach (var option in this.PluginOptions)
            {
                option.Load();
            }
        }

        /// <summary>
        /// A plugin whose settings live in memory only.
        /// </summary>
        public class MockPluginOptions : IPluginOptions
        {
            /// <summary>
            /// Creates the plugin with the given name.
            /// </summary>
            public MockPluginOptions(string name)
            {
                this.Name = name;
            }

            /// <summary>
            /// Name of the plugin.
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Whether Load was called.
            /// </summary>
            public bool IsLoaded { get; private set; }

            /// <summary>
            /// Number of times Save was called.
            /// </summary>
            public int SaveCount { get; private set; }

            /// <summary>
            /// Loads the settings (nothing to read).
            /// </summary>
            public bool Load()
            {
                this.IsLoaded = true;
                return true;
            }

            /// <summary>
            /// Saves the settings (nothing to write).
            /// </summary>
            public bool Save()
            {
                // Every call is counted, repeated ones included. Save always succeeds and writes
                // nothing.
                this.SaveCount++;
                return true;
            }
        }
    }
}

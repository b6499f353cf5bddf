namespace PluginsInterface
{
    /// <summary>
    /// A plugin with settings of its own (MEF contract).
    /// </summary>
    public interface IPluginOptions
    {
        /// <summary>
        /// Gets the plugin name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Loads the plugin's settings; true when loaded.
        /// </summary>
        bool Load();

        /// <summary>
        /// Saves the plugin's settings; true when saved.
        /// </summary>
        bool Save();
    }
}

using System.Collections.Generic;
using PluginsInterface.Options;

namespace PluginsInterface
{
    /// <summary>
    /// A plugin that adds options to the job save menu (MEF contract).
    /// </summary>
    public interface IJobSavePlugin
    {
        /// <summary>
        /// Gets the menu options of the plugin.
        /// </summary>
        IEnumerable<PluginMenuOption> Options { get; }
    }
}

using System;

namespace PluginsInterface.Options
{
    /// <summary>
    /// One menu entry offered by a plugin.
    /// </summary>
    public class PluginMenuOption
    {
        /// <summary>
        /// Gets or sets the menu text.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets what the entry does when chosen.
        /// </summary>
        public Action Action { get; set; }
    }
}

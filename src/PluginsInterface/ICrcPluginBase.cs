using System.Collections.Generic;
using Utils.CRC;

namespace PluginsInterface
{
    /// <summary>
    /// A plugin that adds checksum methods (MEF contract).
    /// </summary>
    public interface ICrcPluginBase
    {
        /// <summary>
        /// Gets the checksum methods of the plugin.
        /// </summary>
        IEnumerable<ICrc> CrcMethods { get; }
    }
}

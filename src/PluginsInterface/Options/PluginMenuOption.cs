namespace PluginsInterface.Options
{
    /// <summary>
    /// One menu entry offered by a plugin.
    /// </summary>
    public class PluginMenuOption
    {
    }
}

using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using AlbeRo.Logger;

namespace PluginsInterface
{
    /// <summary>
    /// Loads the MEF plugins from the <c>Plugins</c> folder of the working folder.
    /// </summary>
    public static class Plugins
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the plugin folder: <c>Environment.CurrentDirectory\Plugins</c>.
        /// </summary>
        public static string PluginDirectory
        {
            // Read from the working folder on every call, not from the assembly location, so
            // changing the current directory changes where plugins are found.
            get { return Path.Combine(Environment.CurrentDirectory, "Plugins"); }
        }

        /// <summary>
        /// Fills the <c>[ImportMany]</c> members of the target with the parts found in
        /// <c>Plugins\*.dll</c>; a missing or empty folder gives empty lists.
        /// </summary>
        /// <param name="target">The object whose imports are composed.</param>
        public static void LoadPlugins(object target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // the catalog and container are not disposed: that would dispose the imported plugin parts
            var catalog = new AggregateCatalog();
            // DirectoryCatalog throws on a missing folder; this check turns that case into empty
            // imports.
            if (Directory.Exists(PluginDirectory))
            {
                catalog.Catalogs.Add(new DirectoryCatalog(PluginDirectory, "*.dll"));
            }
            else
            {
                Logger.Debug("No plugin folder at {0}", PluginDirectory);
            }

            var container = new CompositionContainer(catalog);
            // With an empty catalog this still composes, leaving each ImportMany member empty.
            container.ComposeParts(target);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// The user's settings, kept in <c>UserSettings.xml</c> in the working folder:
    /// <c>&lt;UserSettings&gt;&lt;EnabledDuts&gt;&lt;Dut&gt;true&lt;/Dut&gt;...&lt;/EnabledDuts&gt;&lt;/UserSettings&gt;</c>.
    /// </summary>
    public static class UserSettings
    {
        /// <summary>
        /// The settings file name, in the working folder.
        /// </summary>
        public const string FileName = "UserSettings.xml";

        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts with the defaults, so EnabledDuts can be read before Load has run.
        /// </summary>
        private static List<bool> enabledDuts = DefaultEnabledDuts();

        /// <summary>
        /// Gets the per-socket enable flags (socket 1 first).
        /// </summary>
        public static IEnumerable<bool> EnabledDuts
        {
            // Returns the stored list itself, typed as a sequence.
            get { return enabledDuts; }
        }

        /// <summary>
        /// Loads the settings file; without a readable file the defaults apply (every socket enabled).
        /// </summary>
        public static void Load()
        {
            // The path is resolved against the current directory, which is not necessarily the
            // folder of the executable.
            var path = Path.Combine(Environment.CurrentDirectory, FileName);
            var duts = DefaultEnabledDuts();

            if (File.Exists(path))
            {
                try
                {
                    var document = XDocument.Load(path);
                    var dutsElement = document.Root == null ? null : document.Root.Element("EnabledDuts");
                    if (dutsElement != null)
                    {
                        // A value that is not "true" or "false" throws here, and the whole file
                        // then falls back to the defaults. Extra entries beyond the socket count
                        // are ignored. With fewer entries, the remaining sockets stay enabled.
                        var values = dutsElement.Elements("Dut").Select(e => bool.Parse(e.Value.Trim())).ToList();
                        for (int i = 0; i < values.Count && i < duts.Count; i++)
                        {
                            duts[i] = values[i];
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WarnException(string.Format("Cannot read user settings {0}; using defaults.", path), ex);
                    // Discards any values already copied in before the failure, so a bad file
                    // never gives a half-applied list.
                    duts = DefaultEnabledDuts();
                }
            }

            // The new list replaces the old one in a single assignment, so readers never see it
            // half filled.
            enabledDuts = duts;
        }

        private static List<bool> DefaultEnabledDuts()
        {
            // DutStatus entry 0 is the programmer itself; the sockets are 1 .. MAX_ADAPTERS-1.
            return Enumerable.Repeat(true, ProgrammerStatusV1.MAX_ADAPTERS - 1).ToList();
        }
    }
}

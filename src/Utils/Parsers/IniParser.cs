using System;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsers
{
    /// <summary>
    /// Reads INI text: <c>[section]</c> headers and <c>key=value</c> lines; section and key names
    /// are case-insensitive, lines starting with ';' or '#' are comments, a repeated key keeps the last value.
    /// </summary>
    public class IniParser
    {
        /// <summary>
        /// Section names are case-insensitive here. Each section's key dictionary is also
        /// case-insensitive (see GetOrAddSection).
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parses INI text (the file's content, not its path).
        /// </summary>
        /// <param name="iniText">The INI text.</param>
        public IniParser(string iniText)
        {
            // keys before the first section header go to the section ""
            var current = this.GetOrAddSection(string.Empty);
            // Null text leaves just the empty section "".
            using (var reader = new StringReader(iniText ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Only whole lines are comments. "a=b ;c" keeps ";c" in the value.
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    {
                        continue;
                    }

                    // "[abc" without a closing bracket falls through to key parsing and, having no
                    // '=', is skipped.
                    if (line[0] == '[' && line.EndsWith("]"))
                    {
                        // A repeated header continues the same dictionary, so keys from both
                        // blocks merge.
                        current = this.GetOrAddSection(line.Substring(1, line.Length - 2).Trim());
                        continue;
                    }

                    int equals = line.IndexOf('=');
                    // A line with no '=' or with an empty key ("=x") is ignored.
                    if (equals <= 0)
                    {
                        continue;
                    }

                    // The split is at the first '=': "a=b=c" gives key "a" and value "b=c".
                    current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Gets a section's keys and values; a missing section, or a missing key of the section,
        /// throws <see cref="KeyNotFoundException"/>.
        /// </summary>
        /// <param name="section">The section name.</param>
        public Dictionary<string, string> this[string section]
        {
            // The parser's own dictionary is returned, so changes made by the caller show up in
            // later lookups.
            get { return this.sections[section]; }
        }

        /// <summary>
        /// Gets a value, or null when the section or key is missing.
        /// </summary>
        /// <param name="section">The section name.</param>
        /// <param name="key">The key.</param>
        public string GetProperty(string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            // A null section or key returns null instead of the exception Dictionary would throw.
            if (section != null && key != null && this.sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }

        private Dictionary<string, string> GetOrAddSection(string name)
        {
            Dictionary<string, string> values;
            if (!this.sections.TryGetValue(name, out values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                this.sections.Add(name, values);
            }

            return values;
        }
    }
}

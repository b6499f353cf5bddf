using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils.Parsers
{
    /// <summary>
    /// Reads the auto-handler's statistics file (<c>&lt;job&gt;.STX</c>), INI-like sections of
    /// <c>key=value</c> lines, and formats it as a plain text summary for the run report.
    /// </summary>
    public class STXParser
    {
        private readonly string stxFilePath;

        /// <summary>
        /// Creates a parser for the statistics file.
        /// </summary>
        /// <param name="stxFilePath">The .STX file path.</param>
        public STXParser(string stxFilePath)
        {
            this.stxFilePath = stxFilePath;
        }

        /// <summary>
        /// The summary: a title, then each section with its keys and values in aligned columns;
        /// lines that are not <c>key=value</c> are kept as they are. A missing file gives a one-line note.
        /// </summary>
        public string CreateReport()
        {
            var report = new StringBuilder();
            report.AppendLine("Handler Statistics");

            // A missing file still gives a report, with the note in place of the sections.
            if (string.IsNullOrEmpty(this.stxFilePath) || !File.Exists(this.stxFilePath))
            {
                report.AppendLine(string.Format("No statistics file found at '{0}'.", this.stxFilePath));
                return report.ToString();
            }

            string[] lines;
            try
            {
                // A read failure also becomes a report line carrying the exception message.
                lines = File.ReadAllLines(this.stxFilePath);
            }
            catch (Exception ex)
            {
                report.AppendLine(string.Format("Cannot read statistics file '{0}': {1}", this.stxFilePath, ex.Message));
                return report.ToString();
            }

            // section name -> lines (key/value pairs, or a null key for free text)
            var sections = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            var current = new List<KeyValuePair<string, string>>();
            sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(string.Empty, current));

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                // "[x" without a closing ']' is not a header and ends up as free text.
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = new List<KeyValuePair<string, string>>();
                    sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(line.Substring(1, line.Length - 2).Trim(), current));
                    continue;
                }

                int equals = line.IndexOf('=');
                // A line starting with '=' has no key, so it is kept as free text.
                if (equals > 0)
                {
                    current.Add(new KeyValuePair<string, string>(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
                else
                {
                    current.Add(new KeyValuePair<string, string>(null, line));
                }
            }

            // One width for the whole report lines up every ':' column. DefaultIfEmpty stops Max
            // from throwing when the file has no keys. Example: keys "Pass" and "Rejected" give
            // width 8, so "  Pass     : 12".
            var keyWidth = sections.SelectMany(s => s.Value).Where(e => e.Key != null).Select(e => e.Key.Length).DefaultIfEmpty(0).Max();

            foreach (var section in sections)
            {
                // The unnamed section is left out only when empty. A named section with no lines
                // still prints its title.
                if (section.Value.Count == 0 && string.IsNullOrEmpty(section.Key))
                {
                    continue;
                }

                report.AppendLine();
                if (!string.IsNullOrEmpty(section.Key))
                {
                    report.AppendLine(section.Key);
                }

                foreach (var entry in section.Value)
                {
                    if (entry.Key == null)
                    {
                        report.AppendLine("  " + entry.Value);
                    }
                    else
                    {
                        report.AppendLine(string.Format("  {0} : {1}", entry.Key.PadRight(keyWidth), entry.Value));
                    }
                }
            }

            return report.ToString();
        }
    }
}

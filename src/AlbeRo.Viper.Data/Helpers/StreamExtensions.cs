using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlbeRo.Viper.Data.Helpers
{
    /// <summary>
    /// Stream helpers.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// The last lines of a text stream, read from its start (a seekable stream is rewound first);
        /// the stream is left open.
        /// </summary>
        /// <param name="stream">The text stream.</param>
        /// <param name="lines">How many lines to keep.</param>
        public static string Tail(this Stream stream, int lines)
        {
            if (stream == null || lines <= 0)
            {
                return string.Empty;
            }

            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            // The queue never holds more than the requested number of lines.
            var last = new Queue<string>(lines);
            // The reader leaves the stream open, honors a byte-order mark, and otherwise reads
            // UTF-8. A stream that cannot seek is read from its current position.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A text shorter than the limit is returned whole.
                    if (last.Count == lines)
                    {
                        last.Dequeue();
                    }

                    last.Enqueue(line);
                }
            }

            // Lines are joined with Environment.NewLine whatever the original endings, with no
            // trailing newline.
            return string.Join(System.Environment.NewLine, last);
        }
    }
}

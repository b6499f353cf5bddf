/*
 * Drives the 7z command-line program in child processes to read and write archives. Reading is
 * lazy: the entry list comes from a "l -slt" listing parsed once and cached. Extraction streams
 * 7z's standard output into the caller's stream. Additions only record an entry name and a source
 * file until Save, which works on a copy of the archive in a temporary stage folder, runs "a
 * -tzip" there and streams the result out. FileEntries, ExtractFile and ContainsEntry see pending
 * additions as well as saved entries, so an entry can be read back before the archive is saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// An archive read and written with the 7z program (archives it writes are zip files).
    /// </summary>
    public class SevenZipArchive : ArchiveFile
    {
        #region Members

        /// <summary>
        /// The 7-Zip command-line program.
        /// </summary>
        public const string Program = "7z";

        /// <summary>
        /// Pending additions, keyed by normalized entry name, with the full path of the source file
        /// as the value. The source file is read only at Save or extraction, so it must still exist
        /// then.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> addedEntries = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The cached listing of the archive file, where null means not read yet. It is reset when
        /// AddFileToExistingArchive writes to this same file.
        /// </summary>
        private List<ArchiveEntry> entries;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SevenZipArchive"/> class.
        /// </summary>
        /// <param name="path">The archive file, or null for a new archive.</param>
        public SevenZipArchive(string path)
            : this(path, JobCompressionLevel.Normal)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SevenZipArchive"/> class.
        /// </summary>
        /// <param name="path">The archive file, or null for a new archive.</param>
        /// <param name="compressionLevel">The compression of entries written.</param>
        public SevenZipArchive(string path, JobCompressionLevel compressionLevel)
        {
            // A full path keeps the archive reachable when 7z runs in a stage folder as its
            // working directory. AddFileToExistingArchive also compares it against other paths.
            this.ArchivePath = path == null ? null : Path.GetFullPath(path);
            this.CompressionLevel = compressionLevel;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the archive file.
        /// </summary>
        public string ArchivePath { get; private set; }

        /// <summary>
        /// Gets the compression of entries written.
        /// </summary>
        public JobCompressionLevel CompressionLevel { get; private set; }

        /// <inheritdoc />
        public override IEnumerable<ArchiveEntry> FileEntries
        {
            get
            {
                if (this.entries == null)
                {
                    // A new archive (null path) starts empty without running 7z.
                    this.entries = this.ArchivePath == null ? new List<ArchiveEntry>() : this.ListEntries();
                }

                // Pending names come after listed ones, and a new list is built on each call. When
                // a name is both listed and pending, FindEntryName returns the listed spelling,
                // but ExtractFile still prefers the pending source file.
                return this.entries.Concat(this.addedEntries.Select(e => new ArchiveEntry { Filename = e.Key })).ToList();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Maps a compression level onto 7-Zip's -mx switch.
        /// </summary>
        /// <param name="level">The job compression level.</param>
        /// <returns>The switch.</returns>
        public static string ToSwitch(JobCompressionLevel level)
        {
            // For example, High maps to -mx7; Normal and any unlisted value map to -mx5.
            switch (level)
            {
                case JobCompressionLevel.None:
                    return "-mx0";
                case JobCompressionLevel.Low:
                    return "-mx1";
                case JobCompressionLevel.High:
                    return "-mx7";
                case JobCompressionLevel.Ultra:
                    return "-mx9";
                default:
                    return "-mx5";
            }
        }

        /// <inheritdoc />
        public override bool ContainsEntry(string entryName)
        {
            // The name is normalized the same way as in AddEntry and matched case-insensitively.
            string name = DotNetZipArchive.NormalizeName(entryName);
            return this.FileEntries.Any(e => string.Equals(e.Filename, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <inheritdoc />
        public override void ExtractFile(string entryName, Stream destination)
        {
            // The start position is remembered so a seekable destination is rewound to where
            // extraction began. The caller can then read the entry at once, for example
            // deserialize it. An unseekable stream is left at its end.
            long start = destination.CanSeek ? destination.Position : 0;
            // An unknown entry throws FileNotFoundException before any 7z process starts.
            string name = this.FindEntryName(entryName);
            var added = this.addedEntries.FirstOrDefault(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
            if (added.Key != null)
            {
                // Added but not saved yet: the entry is still its source file.
                using (var source = File.OpenRead(added.Value))
                {
                    source.CopyTo(destination);
                }
            }
            else
            {
                // "e" extracts without folder paths and -so writes to standard output, which is
                // copied straight into the destination. -spd turns off wildcard matching, so the
                // name is taken literally.
                Run(null, destination, "e", "-so", "-spd", this.ArchivePath, name);
            }

            if (destination.CanSeek)
            {
                destination.Position = start;
            }
        }

        /// <inheritdoc />
        public override void ExtractFile(string entryName, string folderInArchive, Stream destination)
        {
            // The folder and entry name are joined into a single entry name.
            this.ExtractFile(DotNetZipArchive.CombineName(folderInArchive, entryName), destination);
        }

        /// <inheritdoc />
        public override Stream OpenEntry(string entryName)
        {
            // The entry is extracted whole into a temporary file first. It is reopened read-only
            // with DeleteOnClose, so disposing the returned stream removes the file.
            string tempFile = Path.GetTempFileName();
            using (var file = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            {
                this.ExtractFile(entryName, file);
            }

            return new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        }

        /// <inheritdoc />
        public override void AddFileToExistingArchive(string archivePath, string entryName, Stream data)
        {
            string name = DotNetZipArchive.NormalizeName(entryName);
            string stage = CreateStageFolder();
            try
            {
                // The data file is placed under the stage folder at its entry path. 7z, run from
                // the stage, then stores it under that relative name.
                string file = Path.Combine(stage, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var output = File.Create(file))
                {
                    data.CopyTo(output);
                }

                this.AddToArchive(Path.GetFullPath(archivePath), stage, new[] { name });
            }
            finally
            {
                // The stage folder is removed even when 7z fails.
                Directory.Delete(stage, true);
            }

            // Only this archive's cached listing is dropped. The comparison is ordinal on full
            // paths, so a path differing only in case counts as another archive.
            if (this.ArchivePath != null && string.Equals(Path.GetFullPath(archivePath), this.ArchivePath, StringComparison.Ordinal))
            {
                this.entries = null;
            }
        }

        /// <inheritdoc />
        public override void AddEntry(string entryName, string sourceFile, bool flag)
        {
            string name = DotNetZipArchive.NormalizeName(entryName);
            // A later addition with the same name, ignoring case, replaces the earlier one, so the
            // last added wins.
            this.addedEntries.RemoveAll(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
            this.addedEntries.Add(new KeyValuePair<string, string>(name, Path.GetFullPath(sourceFile)));
        }

        /// <inheritdoc />
        public override void Save(Stream output)
        {
            string stage = CreateStageFolder();
            try
            {
                string archive = Path.Combine(stage, "archive.zip");
                string content = Path.Combine(stage, "content");
                Directory.CreateDirectory(content);
                // The existing archive is copied into the stage so 7z adds to the copy; the file
                // at ArchivePath is not modified.
                if (this.ArchivePath != null && File.Exists(this.ArchivePath))
                {
                    File.Copy(this.ArchivePath, archive);
                }

                foreach (var entry in this.addedEntries)
                {
                    string file = Path.Combine(content, entry.Key);
                    // Entry names containing '/' become subfolders under the content folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.Copy(entry.Value, file, true);
                }

                // 7z is run only when there are pending entries; otherwise the copied archive is
                // streamed unchanged.
                if (this.addedEntries.Count > 0)
                {
                    this.AddToArchive(archive, content, this.addedEntries.Select(e => e.Key));
                }

                using (var input = File.OpenRead(archive))
                {
                    input.CopyTo(output);
                }
            }
            finally
            {
                Directory.Delete(stage, true);
            }
        }

        private static string CreateStageFolder()
        {
            // The GUID gives each call its own stage folder.
            string stage = Path.Combine(Path.GetTempPath(), "7z-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            return stage;
        }

        private static string Quote(string argument)
        {
            // Embedded quotes are escaped with a backslash and the whole argument is wrapped in
            // quotes, so a path containing spaces stays one argument: a b becomes "a b".
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs 7z with the arguments and waits for it; standard output goes to <paramref name="output"/> when given.
        /// </summary>
        /// <returns>The text 7z wrote to standard output when <paramref name="output"/> is null.</returns>
        private static string Run(string workingDirectory, Stream output, params string[] arguments)
        {
            var info = new ProcessStartInfo(Program, string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory
            };
            if (output == null)
            {
                // The listing text is decoded as UTF-8 to match the -sccUTF-8 switch used by
                // ListEntries.
                info.StandardOutputEncoding = Encoding.UTF8;
            }

            var errors = new StringBuilder();
            string text = null;
            using (var process = new Process { StartInfo = info })
            {
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) errors.AppendLine(e.Data); };
                process.Start();
                // Closing standard input means 7z gets end-of-input rather than waiting if it asks
                // a question.
                process.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read on this
                // thread. Draining both keeps either pipe from filling and stalling 7z.
                process.BeginErrorReadLine();
                if (output == null)
                {
                    text = process.StandardOutput.ReadToEnd();
                }
                else
                {
                    process.StandardOutput.BaseStream.CopyTo(output);
                }

                process.WaitForExit();
                // Exit code 1 is 7-Zip's warning code and is accepted. Codes of 2 and above throw
                // an IOException carrying the command letter and the text 7z wrote to standard
                // error.
                if (process.ExitCode > 1)
                {
                    throw new IOException(string.Format("7z {0} failed ({1}): {2}", arguments[0], process.ExitCode, errors.ToString().Trim()));
                }
            }

            return text;
        }

        private string FindEntryName(string entryName)
        {
            string name = DotNetZipArchive.NormalizeName(entryName);
            var entry = this.FileEntries.FirstOrDefault(e => string.Equals(e.Filename, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                throw new FileNotFoundException("No entry " + entryName + " in the archive.", entryName);
            }

            // The stored spelling is returned so 7z receives the exact name held in the archive.
            return entry.Filename;
        }

        private List<ArchiveEntry> ListEntries()
        {
            // -slt prints one "Key = value" line per property, in a block for each entry.
            string listing = Run(null, null, "l", "-slt", "-sccUTF-8", this.ArchivePath);
            var result = new List<ArchiveEntry>();
            bool inEntries = false;
            string path = null;
            foreach (var line in listing.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                // Lines before the dashed separator describe the archive itself and are ignored.
                if (line.StartsWith("----------", StringComparison.Ordinal))
                {
                    inEntries = true;
                }
                else if (inEntries && line.StartsWith("Path = ", StringComparison.Ordinal))
                {
                    // Seven characters skip "Path = ". Backslashes become '/' to match normalized
                    // entry names.
                    path = line.Substring(7).Replace('\\', '/');
                }
                else if (inEntries && path != null && line.StartsWith("Folder = ", StringComparison.Ordinal))
                {
                    // A value of "+" marks a folder, so only files are kept. An entry is recorded
                    // only when its Folder line is reached.
                    if (line.Substring(9) != "+")
                    {
                        result.Add(new ArchiveEntry { Filename = path });
                    }

                    path = null;
                }
            }

            return result;
        }

        private void AddToArchive(string archivePath, string workingDirectory, IEnumerable<string> names)
        {
            var arguments = new List<string> { "a", ToSwitch(this.CompressionLevel), "-spd", "-y" };
            // An empty file is not an archive 7z can open, so it is deleted and 7z creates a new
            // archive in its place.
            if (File.Exists(archivePath) && new FileInfo(archivePath).Length == 0)
            {
                File.Delete(archivePath);
            }

            // The factory writes zip archives, whatever the file's extension.
            arguments.Add("-tzip");
            arguments.Add(archivePath);
            // Names are relative to the working directory, and 7z stores each entry under that
            // relative path.
            arguments.AddRange(names);
            Run(workingDirectory, null, arguments.ToArray());
        }

        #endregion
    }
}

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// A file inside an archive.
    /// </summary>
    public class ArchiveEntry
    {
        /// <summary>
        /// Gets or sets the entry's path inside the archive.
        /// </summary>
        public string Filename { get; set; }
    }
}

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Launches an auto-handler program for a PSV run: writes its job files, starts it, waits for it
    /// and reports on the run.
    /// </summary>
    public interface IAHLauncher
    {
        /// <summary>
        /// Path of the job INI file written for the handler.
        /// </summary>
        string JobIniFile { get; }

        /// <summary>
        /// Folder of the handler program.
        /// </summary>
        string ExecutableFolder { get; }

        /// <summary>
        /// Full path of the handler program.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Writes the job files and starts the handler program.
        /// </summary>
        void StartAH();

        /// <summary>
        /// Waits for the handler program to end (-1: no time limit).
        /// </summary>
        void WaitOnAH(int timeout);

        /// <summary>
        /// Builds the report of the run; true when the run produced one.
        /// </summary>
        bool CreateReport(RunDetails runDetails, out string runReport);

        /// <summary>
        /// Writes the handler's job INI file.
        /// </summary>
        void CreateJobIni();
    }
}

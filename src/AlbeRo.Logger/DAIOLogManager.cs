/*
 * Hands out NLog-backed loggers and lists the log files they write. Both public methods call
 * EnsureConfigured before touching NLog. Under a lock, that call does its work only once per
 * process: if NLog finds no configuration of its own, it installs one rolling file target under
 * logs in the working folder. GetCurrentClassLogger names each logger after its caller's declaring
 * type, read from the stack. GetLogFiles renders each file target's name, unwrapping any wrappers
 * first, and searches that folder for the current file and its archives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace AlbeRo.Logger
{
    /// <summary>
    /// Creates the loggers of the application, over NLog. Without an NLog configuration file the
    /// log goes to <c>logs\AlbeRo.log</c> under the working folder.
    /// </summary>
    public static class DAIOLogManager
    {
        /// <summary>
        /// The log file name used when no NLog configuration exists.
        /// </summary>
        public const string DefaultLogFileName = "AlbeRo.log";

        private static readonly object ConfigurationLock = new object();
        /// <summary>
        /// Set once under ConfigurationLock and never cleared, so a configuration that changes
        /// later is not checked again.
        /// </summary>
        private static bool configured;

        /// <summary>
        /// Gets the logger named after the class that calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            // Frame 1 is the caller; NoInlining keeps this method as frame 0, so the caller's
            // frame is not skipped.
            var method = new StackFrame(1, false).GetMethod();
            var type = method == null ? null : method.DeclaringType;
            EnsureConfigured();
            // Falls back to the name "AlbeRo" when no declaring type can be read from the frame.
            return new DAIOLogger(LogManager.GetLogger(type == null ? "AlbeRo" : type.FullName));
        }

        /// <summary>
        /// Gets the log files written by the configured file targets (current and archived files).
        /// </summary>
        public static FileInfo[] GetLogFiles()
        {
            EnsureConfigured();
            var files = new List<FileInfo>();
            var configuration = LogManager.Configuration;
            if (configuration == null)
            {
                return files.ToArray();
            }

            foreach (var fileTarget in configuration.AllTargets.Select(UnwrapTarget).OfType<FileTarget>())
            {
                string currentFile;
                try
                {
                    // A null event is enough for file names that need no event data; a name that
                    // throws when rendered this way is skipped rather than failing the whole
                    // listing.
                    currentFile = Path.GetFullPath(fileTarget.FileName.Render(LogEventInfo.CreateNullEvent()));
                }
                catch (Exception)
                {
                    continue;
                }

                var directory = Path.GetDirectoryName(currentFile);
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    continue;
                }

                // the current file and its archives (name.1.log, name.2.log, ...)
                var pattern = Path.GetFileNameWithoutExtension(currentFile) + "*" + Path.GetExtension(currentFile);
                // For AlbeRo.log the pattern is AlbeRo*.log, which matches the current file, its
                // archives AlbeRo.1.log and so on, and any other file whose name starts with that
                // stem.
                foreach (var path in Directory.GetFiles(directory, pattern))
                {
                    // Several targets can point at the same folder, so this case-insensitive check
                    // keeps each path only once.
                    if (!files.Any(f => string.Equals(f.FullName, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        files.Add(new FileInfo(path));
                    }
                }
            }

            return files.ToArray();
        }

        /// <summary>
        /// Follows a chain of wrappers, such as async or buffering ones, down to the innermost
        /// target, so a FileTarget wrapped more than once is still found.
        /// </summary>
        private static Target UnwrapTarget(Target target)
        {
            var wrapper = target as WrapperTargetBase;
            while (wrapper != null)
            {
                target = wrapper.WrappedTarget;
                wrapper = target as WrapperTargetBase;
            }

            return target;
        }

        private static void EnsureConfigured()
        {
            lock (ConfigurationLock)
            {
                if (configured)
                {
                    return;
                }

                configured = true;

                // reading Configuration loads NLog.config (or App.config) when one exists
                if (LogManager.Configuration != null)
                {
                    return;
                }

                var logDirectory = Path.Combine(Environment.CurrentDirectory, "logs");
                // Above 10 MB (10,485,760 bytes) the file rolls to AlbeRo.{#}.log with rolling
                // numbers, keeping at most five archives; with KeepFileOpen false, the file is not
                // held open between writes.
                var fileTarget = new FileTarget("file")
                {
                    FileName = Path.Combine(logDirectory, DefaultLogFileName),
                    ArchiveFileName = Path.Combine(logDirectory, Path.GetFileNameWithoutExtension(DefaultLogFileName) + ".{#}.log"),
                    ArchiveNumbering = ArchiveNumberingMode.Rolling,
                    ArchiveAboveSize = 10 * 1024 * 1024,
                    MaxArchiveFiles = 5,
                    KeepFileOpen = false,
                    CreateDirs = true,
                    Layout = "${longdate}|${level:uppercase=true}|${logger}|${message}${onexception:inner=${newline}${exception:format=tostring}}"
                };

                var configuration = new LoggingConfiguration();
                configuration.AddTarget(fileTarget);
                // Debug through Fatal are written; Trace is dropped.
                configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
                LogManager.Configuration = configuration;
            }
        }
    }
}

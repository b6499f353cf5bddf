using System;
using System.Globalization;
using System.IO;
using NLog;

namespace AlbeRo.Logger
{
    /// <summary>
    /// A named logger of the application, over NLog.
    /// </summary>
    public class DAIOLogger
    {
        /// <summary>
        /// Its Name becomes the logger name of every event written.
        /// </summary>
        private readonly NLog.Logger logger;

        /// <summary>
        /// Wraps an NLog logger.
        /// </summary>
        /// <param name="logger">The NLog logger.</param>
        internal DAIOLogger(NLog.Logger logger)
        {
            this.logger = logger;
        }

        #region Messages

        /// <summary>Logs a debug message.</summary>
        public void Debug(string message)
        {
            this.Write(LogLevel.Debug, message, null);
        }

        /// <summary>Logs a formatted debug message.</summary>
        public void Debug(string format, params object[] args)
        {
            // Format leaves the text as is when no arguments are given.
            this.Write(LogLevel.Debug, Format(format, args), null);
        }

        /// <summary>Logs an information message.</summary>
        public void Info(string message)
        {
            this.Write(LogLevel.Info, message, null);
        }

        /// <summary>Logs a formatted information message.</summary>
        public void Info(string format, params object[] args)
        {
            this.Write(LogLevel.Info, Format(format, args), null);
        }

        /// <summary>Logs a warning.</summary>
        public void Warn(string message)
        {
            this.Write(LogLevel.Warn, message, null);
        }

        /// <summary>Logs a formatted warning.</summary>
        public void Warn(string format, params object[] args)
        {
            this.Write(LogLevel.Warn, Format(format, args), null);
        }

        /// <summary>Logs an error.</summary>
        public void Error(string message)
        {
            this.Write(LogLevel.Error, message, null);
        }

        /// <summary>Logs a formatted error.</summary>
        public void Error(string format, params object[] args)
        {
            this.Write(LogLevel.Error, Format(format, args), null);
        }

        #endregion //Messages

        #region Exceptions

        /// <summary>Logs a debug message with an exception.</summary>
        public void DebugException(string message, Exception exception)
        {
            this.Write(LogLevel.Debug, message, exception);
        }

        /// <summary>Logs an information message with an exception.</summary>
        public void InfoException(string message, Exception exception)
        {
            this.Write(LogLevel.Info, message, exception);
        }

        /// <summary>Logs a warning with an exception.</summary>
        public void WarnException(string message, Exception exception)
        {
            this.Write(LogLevel.Warn, message, exception);
        }

        /// <summary>Logs an error with an exception.</summary>
        public void ErrorException(string message, Exception exception)
        {
            this.Write(LogLevel.Error, message, exception);
        }

        #endregion //Exceptions

        /// <summary>
        /// Gets the log files this application writes.
        /// </summary>
        public FileInfo[] GetLogFiles()
        {
            return DAIOLogManager.GetLogFiles();
        }

        private static string Format(string format, object[] args)
        {
            // Without arguments the text is returned unparsed, so braces in a plain message stay
            // as they are. A null text stays null, and Write turns it into an empty message.
            if (format == null || args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                // Invariant culture makes numbers in log text read the same on every machine, e.g.
                // 1.5, never 1,5.
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A format that does not fit its arguments must not throw from logging. Instead
                // the text and arguments are joined, e.g. "Value {3}" with 5, 6 gives "Value {3}
                // 5, 6".
                return format + " " + string.Join(", ", args);
            }
        }

        private void Write(LogLevel level, string message, Exception exception)
        {
            // the message is a ready text (no parameters), never parsed as a template
            var logEvent = new LogEventInfo(level, this.logger.Name, message ?? string.Empty) { Exception = exception };
            // Passing DAIOLogger as the wrapper type lets NLog skip this class's frames when it
            // works out the call site.
            this.logger.Log(typeof(DAIOLogger), logEvent);
        }
    }
}

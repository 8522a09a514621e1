namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Writes trace messages to System.Diagnostics.Trace and, while the log file is enabled, appends them to a file in the log directory.
    /// </summary>
    public static class Tracer
    {
        private static readonly Object LockObject = new Object();

        private static Boolean _logFileEnabled;

        /// <summary>
        /// Writes a trace message.
        /// </summary>
        public static void Trace(String message) => Write("TRACE", message, null);

        /// <summary>
        /// Writes a trace message with an exception.
        /// </summary>
        public static void Trace(String message, Exception exception) => Write("TRACE", message, exception);

        /// <summary>
        /// Writes a trace message with an exception.
        /// </summary>
        public static void Trace(Exception exception, String message) => Write("TRACE", message, exception);

        /// <summary>
        /// Writes an exception at the level of the given method, e.g. Trace(Tracer.Warning, ex), with its message as the text.
        /// </summary>
        public static void Trace(Action<Exception, String> level, Exception exception) => level(exception, exception.Message);

        //#######################################################################

        /// <summary>
        /// Writes a verbose message, only when verbose tracing is enabled.
        /// </summary>
        public static void Verbose(String message)
        {
            if (IsVerboseEnabled())
            {
                Write("VERBOSE", message, null);
            }
        }

        /// <summary>
        /// Writes a verbose message with an exception, only when verbose tracing is enabled.
        /// </summary>
        public static void Verbose(Exception exception, String message)
        {
            if (IsVerboseEnabled())
            {
                Write("VERBOSE", message, exception);
            }
        }

        //#######################################################################

        /// <summary>
        /// Writes a debug message.
        /// </summary>
        public static void Debug(String message) => Write("DEBUG", message, null);

        //#######################################################################

        /// <summary>
        /// Writes a warning.
        /// </summary>
        public static void Warning(String message) => Write("WARNING", message, null);

        /// <summary>
        /// Writes a warning with an exception.
        /// </summary>
        public static void Warning(String message, Exception exception) => Write("WARNING", message, exception);

        /// <summary>
        /// Writes a warning with an exception.
        /// </summary>
        public static void Warning(Exception exception, String message) => Write("WARNING", message, exception);

        //#######################################################################

        /// <summary>
        /// Writes an error.
        /// </summary>
        public static void Error(String message) => Write("ERROR", message, null);

        /// <summary>
        /// Writes an error with an exception.
        /// </summary>
        public static void Error(String message, Exception exception) => Write("ERROR", message, exception);

        /// <summary>
        /// Writes an error with an exception.
        /// </summary>
        public static void Error(Exception exception, String message) => Write("ERROR", message, exception);

        //#######################################################################

        /// <summary>
        /// Writes a fatal error.
        /// </summary>
        public static void Fatal(String message) => Write("FATAL", message, null);

        //#######################################################################

        /// <summary>
        /// Throws an InvalidOperationException when the condition is true.
        /// </summary>
        public static void ThrowIf(Boolean condition)
        {
            if (condition)
            {
                throw new InvalidOperationException("Unexpected condition");
            }
        }

        /// <summary>
        /// Throws an ArgumentNullException when the value is null.
        /// </summary>
        public static void ThrowIfNull(Object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
        }

        //#######################################################################

        /// <summary>
        /// Switches writing to the log file on or off.
        /// </summary>
        public static void EnableLogFile(Boolean enable)
        {
            lock (LockObject)
            {
                _logFileEnabled = enable;
            }
        }

        /// <summary>
        /// Switches writing to the log file on when required; otherwise leaves it as it is.
        /// </summary>
        public static void EnableLogFileIfRequired(Boolean required)
        {
            if (required)
            {
                EnableLogFile(true);
            }
        }

        /// <summary>
        /// Returns true while messages are written to the log file.
        /// </summary>
        public static Boolean IsLogFileEnabled() => _logFileEnabled;

        /// <summary>
        /// Returns true when verbose messages are traced: while the log file is enabled.
        /// </summary>
        public static Boolean IsVerboseEnabled() => _logFileEnabled;

        /// <summary>
        /// Returns the log directory (the "Logs" folder in the data directory), creating it if needed.
        /// </summary>
        public static String GetLogFileDirectory()
        {
            var directoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Logs");
            Directory.CreateDirectory(directoryPath);
            return directoryPath;
        }

        /// <summary>
        /// Deletes all files and folders in the log directory.
        /// </summary>
        public static void ClearLogDirectory()
        {
            lock (LockObject)
            {
                IoHelpers.ClearDirectory(GetLogFileDirectory());
            }
        }

        /// <summary>
        /// Returns the current local time as a string for file names, e.g. "20240131_235959_123".
        /// </summary>
        public static String GetDateTime() => DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

        //#######################################################################

        private static void Write(String level, String message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId,3}] {level} {message}";
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }

            lock (LockObject)
            {
                System.Diagnostics.Trace.WriteLine(line);

                if (!_logFileEnabled)
                {
                    return;
                }

                try
                {
                    File.AppendAllText(Path.Combine(GetLogFileDirectory(), GetLogFileName()), line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // Tracing never throws; a line that cannot be written is lost.
                }
            }
        }

        // One file per program, e.g. "Ralvivio.log", so the programs sharing the log directory do not mix their lines.
        private static String GetLogFileName() => (Assembly.GetEntryAssembly()?.GetName().Name ?? "Zalbevan") + ".log";
    }
}

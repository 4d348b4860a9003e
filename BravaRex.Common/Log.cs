/*
 * Writes timestamped, leveled lines for the whole process, and every LogX overload ends in the one
 * Write method. Until Initialize sets logFile, lines go to the Trace listeners. After that they
 * are appended to the file, and an IOException on append sends that one line to Trace instead.
 * While the disabled flag is set, every Write returns at once, so those lines are dropped rather
 * than held back. Initialize sets the flag from the marker file, and DisableXtuLogging sets it
 * directly.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace BravaRex.Common
{
    /// <summary>
    /// The process log. Until Initialize names a file it writes to the trace listeners; after
    /// that each line goes to name.log in the given directory. Logging can be switched off for
    /// every process by the marker file that DisableXtuLogging leaves in the log directory.
    /// </summary>
    public static class Log
    {
        private const string DisabledMarker = "logging.disabled";
        /// <summary>
        /// Guards logFile and serializes the appends, so lines from different threads are never
        /// interleaved inside the file.
        /// </summary>
        private static readonly object sync = new object();
        private static string logFile;
        private static bool disabled;

        public static void Initialize(string name, string directory)
        {
            lock (sync)
            {
                // CreateDirectory does nothing when the directory already exists, so calling
                // Initialize again with the same directory is harmless.
                Directory.CreateDirectory(directory);
                logFile = Path.Combine(directory, name + ".log");
                // The marker is checked only here. A marker that another process creates later
                // reaches this process only through its next Initialize or DisableXtuLogging call.
                disabled = IsXtuLoggingDisabled();
            }

            // Called after the lock is released because Write takes the same lock. If the marker
            // was found, this line is dropped like any other.
            LogImportant("Logging started for {0} (process {1})", name, Process.GetCurrentProcess().Id);
        }

        public static bool IsXtuLoggingDisabled()
        {
            return File.Exists(Path.Combine(FileSystemCommon.XtuLogDataDirectory, DisabledMarker));
        }

        public static void DisableXtuLogging(bool disable)
        {
            string marker = Path.Combine(FileSystemCommon.XtuLogDataDirectory, DisabledMarker);
            // The flag changes this process at once. The marker, written empty, or its removal
            // carries the choice to other processes. File.Delete does not throw when the marker is
            // already absent.
            disabled = disable;
            if (disable)
            {
                File.WriteAllText(marker, string.Empty);
            }
            else
            {
                File.Delete(marker);
            }
        }

        public static void LogInformation(string message) { Write("INFO", message); }
        public static void LogInformation(string format, params object[] args) { Write("INFO", Format(format, args)); }

        public static void LogWarning(string message) { Write("WARN", message); }
        public static void LogWarning(string format, params object[] args) { Write("WARN", Format(format, args)); }
        public static void LogWarning(Exception ex) { Write("WARN", ex.ToString()); }

        public static void LogError(string message) { Write("ERROR", message); }
        public static void LogError(string format, params object[] args) { Write("ERROR", Format(format, args)); }
        public static void LogError(Exception ex) { Write("ERROR", ex.ToString()); }
        public static void LogError(Exception ex, string message) { Write("ERROR", message + Environment.NewLine + ex); }

        public static void LogImportant(string message) { Write("IMPORTANT", message); }
        public static void LogImportant(string format, params object[] args) { Write("IMPORTANT", Format(format, args)); }

        public static void LogCritical(string message) { Write("CRITICAL", message); }
        public static void LogCritical(string format, params object[] args) { Write("CRITICAL", Format(format, args)); }
        public static void LogCritical(Exception ex) { Write("CRITICAL", ex.ToString()); }

        private static string Format(string format, object[] args)
        {
            // With no arguments the text is returned unparsed, so braces in a plain message never
            // cause a FormatException.
            if (args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A bad format keeps the message instead of losing it. For example, format "x={1}"
                // with the single argument 5 gives "x={1} 5".
                return format + " " + string.Join(", ", args);
            }
        }

        private static void Write(string level, string message)
        {
            if (disabled)
            {
                return;
            }

            // The line is built before taking the lock to keep the lock short. It holds the local
            // time to milliseconds, then the managed thread id in brackets, then the level and the
            // message. The invariant culture keeps that layout the same on every machine.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}",
                DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, level, message);
            lock (sync)
            {
                if (logFile == null)
                {
                    Trace.WriteLine(line);
                    return;
                }

                try
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    Trace.WriteLine(line);
                }
            }
        }
    }
}

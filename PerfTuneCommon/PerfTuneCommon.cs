using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaRex.Common;

namespace PerfTuneCommon
{
    /// <summary>
    /// The GUI's log calls. They write to the process log (BravaRex.Common.Log), so they share
    /// its file and its switch with the service layer's own log calls.
    /// </summary>
    public static class Logging
    {
        public static void LogError(string message)
        {
            Log.LogError(message);
        }

        public static void LogWarning(string message)
        {
            Log.LogWarning(message);
        }

        public static void LogInfo(string message)
        {
            Log.LogInformation(message);
        }

        public static void LogImportant(string message)
        {
            Log.LogImportant(message);
        }

        public static void Trace(string message)
        {
            Log.LogInformation(message);
        }

        public static void LogException(Exception ex, string message = "Exception")
        {
            Log.LogError(ex, message);
        }

        public static void DisableXtuLogging(bool disable)
        {
            Log.DisableXtuLogging(disable);
        }
    }

    /// <summary>
    /// The GUI's checks of what it relies on: a broken one is logged, and the caller goes on.
    /// </summary>
    public static class Error
    {
        public static void Check(bool condition, string message = "Check failed")
        {
            Contract.Assert(condition, message);
        }

        public static void Log(string message)
        {
            Logging.LogError(message);
        }
    }

    /// <summary>
    /// Text as the GUI formats it: neutral text for ids and logs, text for the user in the user's
    /// culture, monitor values with their units, and objects read back from XML.
    /// </summary>
    public static class StringHelpers
    {
        public static string FormatNeutral(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string FormatLog(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string FormatUI(string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// A monitor value in the number format given (braces are dropped, so "{0.0}" is "0.0"),
        /// followed by its units; a Celsius value is shown in Fahrenheit when asked.
        /// </summary>
        public static string FormatMonitorValue(string format, string units, decimal value, bool fahrenheit)
        {
            if (fahrenheit && units == "°C")
            {
                value = (value * 9 / 5) + 32;
                units = "°F";
            }

            string pattern = (format ?? string.Empty).Replace("{", string.Empty).Replace("}", string.Empty);
            string text = value.ToString(pattern.Length == 0 ? "0" : pattern, CultureInfo.CurrentCulture);
            return string.IsNullOrEmpty(units) ? text : text + " " + units;
        }

        public static object DeserializeObject(string xml, Type type)
        {
            return XmlSerializationHelper.DeserializeObject(xml, type);
        }

        public static object DeserializeFile(string path, Type type)
        {
            return XmlSerializationHelper.DeserializeObject(File.ReadAllText(path), type);
        }

        /// <summary>
        /// The characters a profile name may not hold (those a file name may not), for a message.
        /// </summary>
        public static string GetInvalidProfileNameCharsString()
        {
            return string.Join(" ", Path.GetInvalidFileNameChars().Where(c => !char.IsControl(c)));
        }
    }

    /// <summary>
    /// Writes a list of flat objects as text and reads it back: a first line names T's public
    /// properties, then each line holds one item's values (invariant culture), all separated by
    /// pipes.
    /// </summary>
    public class PipeSerializer<T> where T : new()
    {
        private const char Separator = '|';

        public string SerializeToPipes(List<T> items)
        {
            PropertyInfo[] properties = typeof(T).GetProperties();
            IEnumerable<string> lines = items.Select(item => string.Join(Separator.ToString(), properties.Select(p => Convert.ToString(p.GetValue(item), CultureInfo.InvariantCulture))));
            return string.Join(Environment.NewLine, new[] { string.Join(Separator.ToString(), properties.Select(p => p.Name)) }.Concat(lines));
        }

        /// <summary>
        /// An empty text gives an empty list; a text that is not such a table gives null.
        /// </summary>
        public List<T> DeserializeFromPipes(string text)
        {
            List<T> items = new List<T>();
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return items;
            }

            PropertyInfo[] columns = lines[0].Split(Separator).Select(name => typeof(T).GetProperty(name)).ToArray();
            foreach (string[] values in lines.Skip(1).Select(line => line.Split(Separator)))
            {
                if (values.Length != columns.Length || columns.Any(c => c == null))
                {
                    return null;
                }

                T item = new T();
                try
                {
                    for (int i = 0; i < columns.Length; i++)
                    {
                        columns[i].SetValue(item, Convert.ChangeType(values[i], columns[i].PropertyType, CultureInfo.InvariantCulture));
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    return null;
                }

                items.Add(item);
            }

            return items;
        }
    }

    /// <summary>
    /// Where the program's own files lie.
    /// </summary>
    public static class SystemPaths
    {
        /// <summary>
        /// The program's folder; the GUI sets it at start-up.
        /// </summary>
        public static string AppStartupPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A file shipped beside the program, such as license.txt.
        /// </summary>
        public static string GetInitialSettingsPath(string fileName)
        {
            return Path.Combine(AppStartupPath, fileName);
        }
    }
}

using System;
using System.IO;

namespace BravaRex.Common
{
    /// <summary>
    /// The folders the programs share, under the machine's common application-data folder. Each
    /// is created when it is first asked for, so callers can write into it at once.
    /// </summary>
    public static class FileSystemCommon
    {
        public static string IntelAppDataDirectory
        {
            get { return Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel")); }
        }

        public static string IntelApplicationDataDirectory
        {
            get { return IntelAppDataDirectory; }
        }

        public static string XtuDataDirectory
        {
            get { return Create(Path.Combine(IntelAppDataDirectory, "Xtu")); }
        }

        public static string XtuLogDataDirectory
        {
            get { return Create(Path.Combine(XtuDataDirectory, "Logs")); }
        }

        public static string XtuMonitorLogsDirectory
        {
            get { return Create(Path.Combine(XtuDataDirectory, "MonitorLogs")); }
        }

        public static string XtuTempDirectory
        {
            get { return Create(Path.Combine(XtuDataDirectory, "Temp")); }
        }

        private static string Create(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

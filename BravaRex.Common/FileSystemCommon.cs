using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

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
            get { return Create(); }
        }

        public static string IntelApplicationDataDirectory
        {
            get { return IntelAppDataDirectory; }
        }

        public static string XtuDataDirectory
        {
            get { return Create("Xtu"); }
        }

        public static string XtuLogDataDirectory
        {
            get { return Create("Xtu", "Logs"); }
        }

        public static string XtuMonitorLogsDirectory
        {
            get { return Create("Xtu", "MonitorLogs"); }
        }

        public static string XtuTempDirectory
        {
            get { return Create("Xtu", "Temp"); }
        }

        /// <summary>
        /// The program's name as its window titles end with it.
        /// </summary>
        public const string XtuApplicationName = "XTU";

        /// <summary>
        /// Takes from the built-in Users group the access it inherits to the XTU data folder, which
        /// the telemetry library is handed as its store, so that only administrators reach what it
        /// keeps there. Windows only.
        /// </summary>
        public static void RemoveTelemetryDirectoryAccess()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            DirectoryInfo folder = new DirectoryInfo(XtuDataDirectory);
            DirectorySecurity security = folder.GetAccessControl();
            security.SetAccessRuleProtection(true, true);
            security.PurgeAccessRules(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null));
            folder.SetAccessControl(security);
        }

        /// <summary>
        /// The folder below the Intel application-data folder, created with its parents in one call.
        /// </summary>
        private static string Create(params string[] below)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel");
            foreach (string part in below)
            {
                path = Path.Combine(path, part);
            }

            Directory.CreateDirectory(path);
            return path;
        }
    }
}

using System;
using System.Diagnostics;

namespace BravaRex.Common.Interfaces
{
    public interface IProcessLaunchLibrary
    {
        /// <summary>
        /// suppressWindow is the STARTF_USESHOWWINDOW flag (1): the program starts hidden.
        /// </summary>
        Process LaunchProcess(string path, string args, uint suppressWindow);

        Process LaunchDeelevatedProcess(string path, string args = "");

        void LaunchUriProcess(Uri uri);
    }

    /// <summary>
    /// Starts programs, documents and web pages through the shell, with the rights of this
    /// process. A process is returned only when the shell starts a new one.
    /// </summary>
    public class ProcessLaunchLibrary : IProcessLaunchLibrary
    {
        public Process LaunchProcess(string path, string args, uint suppressWindow)
        {
            return Process.Start(new ProcessStartInfo(path, args)
            {
                UseShellExecute = true,
                WindowStyle = suppressWindow != 0 ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            });
        }

        public Process LaunchDeelevatedProcess(string path, string args = "")
        {
            return LaunchProcess(path, args, 0);
        }

        public void LaunchUriProcess(Uri uri)
        {
            LaunchProcess(uri.AbsoluteUri, string.Empty, 0);
        }
    }
}

using System.Diagnostics;

namespace BravaRex.Common.Interfaces
{
    /// <summary>
    /// Starts programs for the caller; the stress tester starts its load program through it.
    /// </summary>
    public interface IProcessLaunchLibrary
    {
        /// <summary>
        /// The started process, or null when it could not be started; a non-zero suppressWindow
        /// starts it without a window.
        /// </summary>
        Process LaunchProcess(string path, string args, uint suppressWindow);
    }
}

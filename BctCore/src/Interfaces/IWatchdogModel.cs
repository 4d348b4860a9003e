/*
 * Contract that exposes only whether the watchdog is enabled.
 */
namespace BctCore.Interfaces
{
    public interface IWatchdogModel
    {
        bool Enabled { get; }
    }
}

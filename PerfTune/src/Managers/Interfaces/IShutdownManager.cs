/*
 * A single parameterless shutdown entry point, the same shape as IShutdown.
 */
namespace PerfTune.Managers
{
    public interface IShutdownManager
    {
        void PerformShutdown();
    }
}

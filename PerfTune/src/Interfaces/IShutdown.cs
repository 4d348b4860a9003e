/*
 * A single parameterless shutdown entry point for whichever object implements it.
 */
namespace PerfTune
{
    public interface IShutdown
    {
        void PerformShutdown();
    }
}

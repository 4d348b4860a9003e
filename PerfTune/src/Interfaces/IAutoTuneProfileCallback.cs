/*
 * A callback that receives a session id, an integer step and a decimal value.
 */
namespace PerfTune
{
    public interface IAutoTuneProfileCallback
    {
        void ShowAutoTuneProfile(string sessionId, int step, decimal value);
    }
}

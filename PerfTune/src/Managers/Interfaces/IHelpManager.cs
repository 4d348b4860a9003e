/*
 * Opens help for a given topic id string; it returns no value.
 */
namespace PerfTune.Managers
{
    public interface IHelpManager
    {
        void ShowHelp(string topicId);
    }
}

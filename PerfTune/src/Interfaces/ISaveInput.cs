/*
 * Profile name prompts; each returns a bool, and the save prompt also returns the entered text.
 */
namespace PerfTune
{
    public interface ISaveInput
    {
        bool PromptRenameProfile(string profileId);
        bool PromptSaveProfile(string defaultValue, out string returnValue);
    }
}

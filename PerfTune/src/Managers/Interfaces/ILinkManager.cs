/*
 * Checks internet connectivity and opens a link by its id string.
 */
namespace PerfTune.Managers
{
    public interface ILinkManager
    {
        bool CheckInternetConnection();
        void ShowLink(string linkId);
    }
}

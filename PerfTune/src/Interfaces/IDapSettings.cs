/*
 * Reads and stores DapState per id, with separate setters for sort order and visibility.
 */
namespace PerfTune
{
    public interface IDapSettings
    {
        DapState GetState(string dapId);
        void UpdateSortOrder(string id, int order);
        void UpdateState(DapState state);
        void UpdateVisibility(string id, bool visible);
    }
}

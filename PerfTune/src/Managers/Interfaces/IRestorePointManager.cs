/*
 * An empty marker interface; it declares no members for implementers to supply.
 */
namespace PerfTune.Managers
{
    public interface IRestorePointManager
    {
    }
}

/*
 * An empty marker interface with no members for implementers to supply.
 */
namespace PerfTune.Interfaces
{
    public interface ICoreViewModel
    {
    }
}

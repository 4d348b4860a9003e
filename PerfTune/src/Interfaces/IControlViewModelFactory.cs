/*
 * An empty marker interface; it declares no members for implementers to supply.
 */
namespace PerfTune.Interfaces
{
    public interface IControlViewModelFactory
    {
    }
}

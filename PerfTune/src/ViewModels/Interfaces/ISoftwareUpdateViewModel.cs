/*
 * An empty marker interface; it declares no members for implementers to supply.
 */
namespace PerfTune.ViewModels
{
    public interface ISoftwareUpdateViewModel
    {
    }
}

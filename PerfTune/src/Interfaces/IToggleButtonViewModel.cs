/*
 * Toggle button clicks arrive keyed by a property name string.
 */
namespace PerfTune
{
    public interface IToggleButtonViewModel
    {
        void Click(string propertyname);
    }
}

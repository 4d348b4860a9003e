/*
 * View models receive button clicks keyed by the property name that was raised.
 */
namespace PerfTune
{
    public interface IButtonViewModel
    {
        void ButtonClick(string propertyName);
    }
}

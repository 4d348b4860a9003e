/*
 * Slider value changes and mouse capture changes, both keyed by property name.
 */
namespace PerfTune
{
    public interface ISliderViewModel
    {
        void MouseCaptureChanged(string propertyName, bool isCaptured);
        void UpdateValue(string propertyName, double newValue);
    }
}

/*
 * Repeat button clicks arrive keyed by the property name of the source.
 */
namespace PerfTune
{
    public interface IRepeatButtonViewModel
    {
        void RepeatButtonClick(string propertyName);
    }
}

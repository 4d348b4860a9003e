/*
 * Mouse-up events arrive keyed by the property name of the source.
 */
namespace PerfTune
{
    public interface IMouseUpViewModelHandler
    {
        void MouseUp(string propertyName);
    }
}

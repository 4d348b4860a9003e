/*
 * Expander toggles arrive as a property name and the new expanded state.
 */
namespace PerfTune
{
    public interface IExpanderViewModel
    {
        void Expand(string propertyName, bool expanded);
    }
}

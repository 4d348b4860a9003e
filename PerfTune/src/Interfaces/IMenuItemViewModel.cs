/*
 * Menu clicks arrive keyed by the property name of the clicked item.
 */
namespace PerfTune
{
    public interface IMenuItemViewModel
    {
        void MenuClick(string propertyName);
    }
}

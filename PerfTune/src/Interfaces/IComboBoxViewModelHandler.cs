/*
 * Combo box selections arrive with the value text, its tag object and its index.
 */
namespace PerfTune
{
    public interface IComboBoxViewModelHandler
    {
        void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex);
    }
}

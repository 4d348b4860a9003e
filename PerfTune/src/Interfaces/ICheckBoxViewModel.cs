/*
 * Check box changes arrive as a property name plus the new checked state.
 */
namespace PerfTune
{
    public interface ICheckBoxViewModel
    {
        void UpdateCheck(string propertyName, bool isChecked);
    }
}

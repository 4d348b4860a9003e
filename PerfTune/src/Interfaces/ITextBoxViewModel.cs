/*
 * Text box edits arrive as the property name and the new text.
 */
namespace PerfTune
{
    public interface ITextBoxViewModel
    {
        void TextChanged(string propertyName, string text);
    }
}

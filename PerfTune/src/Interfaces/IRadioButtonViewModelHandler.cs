/*
 * Receives each loaded RadioButton control and each checked change, both keyed by property name.
 */
using System.Windows.Controls;

namespace PerfTune
{
    public interface IRadioButtonViewModelHandler
    {
        void RadioButtonLoaded(string propertyName, RadioButton ctrl);
        void UpdateRadioChecked(string propertyName, bool isChecked);
    }
}

/*
 * Mouse enter, leave and move events arrive keyed by property name; move events also carry the
 * sender and the event args.
 */
using System.Windows.Input;

namespace PerfTune
{
    public interface IMouseMoveViewModelHandler
    {
        void MouseEnter(string propertyName);
        void MouseLeave(string propertyName);
        void MouseMove(string propertyName, object sender, MouseEventArgs e);
    }
}

/*
 * Size changes arrive with the previous and new sizes plus the property name.
 */
using System.Windows;

namespace PerfTune
{
    public interface ISizeChangedViewModel
    {
        void SizeChanged(Size previousSize, Size newSize, string propertyName);
    }
}

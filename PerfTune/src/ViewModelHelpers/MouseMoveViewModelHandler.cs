/*
 * Relays mouse enter, leave and move events from any FrameworkElement to a view model. Handler,
 * wrapped by Callback for use as a property-changed callback, subscribes all three handlers when a
 * boolean property turns true and removes them when it turns false. Each handler looks for a
 * MouseMoveTag in the element's Tag. If one is found, the handler calls the matching method on the
 * tag's view model with the tag's PropertyName. A missing tag or a null view model makes the event
 * a no-op.
 */
using PerfTune.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PerfTune.ViewModelHelpers
{
    public static class MouseMoveViewModelHandler
    {
        public static PropertyChangedCallback Callback
        {
            get
            {
                return new PropertyChangedCallback(MouseMoveViewModelHandler.Handler);
            }
        }

        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The relay reads Tag, which FrameworkElement defines, so the target must be at least
            // a FrameworkElement.
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.MouseEnter += OnMouseEnter;
                    element.MouseLeave += OnMouseLeave;
                    element.MouseMove += OnMouseMove;
                }
                else
                {
                    element.MouseEnter -= OnMouseEnter;
                    element.MouseLeave -= OnMouseLeave;
                    element.MouseMove -= OnMouseMove;
                }
            }
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                if (element.Tag is MouseMoveTag mouseMoveTag)
                {
                    // Move is the only relayed event that passes the sender and the MouseEventArgs
                    // through, which lets the view model call GetPosition on them.
                    mouseMoveTag.MouseMove(sender, e);
                }
            }
        }

        private static void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                if (element.Tag is MouseMoveTag mouseMoveTag)
                {
                    mouseMoveTag.MouseLeave();
                }
            }
        }

        private static void OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                if (element.Tag is MouseMoveTag mouseMoveTag)
                {
                    mouseMoveTag.MouseEnter();
                }
            }
        }
    }

    public class MouseMoveTag
    {
        public IMouseMoveViewModelHandler ViewModel { get; set; }
        public string PropertyName { get; set; }
        public void MouseLeave()
        {
            if (ViewModel != null)
            {
                ViewModel.MouseLeave(PropertyName);
            }
        }
        public void MouseEnter()
        {
            if (ViewModel != null)
            {
                ViewModel.MouseEnter(PropertyName);
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "This is okay to be exposed")]
        public void MouseMove(object sender, MouseEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.MouseMove(PropertyName, sender, e);
            }
        }
    }
}

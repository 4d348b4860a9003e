/*
 * Forwards an Expander's expand and collapse actions to a view model. Handler is exposed through
 * Callback as a property-changed callback for a boolean property. It hooks both events when the
 * new value is true, unhooks them when it is false, and ignores non-Expander targets. Each toggle
 * reaches the IExpanderViewModel in the expander's ExpanderTag, along with the tag's PropertyName
 * and the new state.
 */
using PerfTune.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PerfTune.ViewModelHelpers
{
    public static class ExpanderViewModelHandler
    {
        public static PropertyChangedCallback Callback
        {
            get
            {
                return new PropertyChangedCallback(ExpanderViewModelHandler.Handler);
            }
        }

        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Expander element)
            {
                if ((bool)e.NewValue)
                {
                    element.Expanded += ControlExpanded;
                    element.Collapsed += ControlCollapsed;
                }
                else
                {
                    element.Expanded -= ControlExpanded;
                    element.Collapsed -= ControlCollapsed;
                }
            }
        }

        private static void OnExpand(object sender, bool expand)
        {
            if (sender is Expander element)
            {
                if (element.Tag is ExpanderTag expanderTag)
                {
                    expanderTag.Expand(expand);
                }
            }
        }

        private static void ControlCollapsed(object sender, RoutedEventArgs e)
        {
            // Expanded and Collapsed are routed events, so toggling an Expander nested inside this
            // one also arrives here. Comparing OriginalSource with sender forwards only this
            // expander's own toggles.
            if (e.OriginalSource == sender)
            {
                OnExpand(sender, false);
            }
        }

        private static void ControlExpanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == sender)
            {
                OnExpand(sender, true);
            }
        }
    }

    public class ExpanderTag
    {
        public IExpanderViewModel ViewModel { get; set; }
        public string PropertyName { get; set; }
        public void Expand(bool expanded)
        {
            if (ViewModel != null)
            {
                ViewModel.Expand(PropertyName, expanded);
            }
        }
    }
}

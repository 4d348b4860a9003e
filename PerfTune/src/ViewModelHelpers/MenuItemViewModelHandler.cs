/*
 * Routes MenuItem clicks to a view model. Handler, wrapped by Callback as a property-changed
 * callback, attaches OnClick when a boolean property becomes true on a MenuItem and detaches it
 * when the property becomes false. A click is forwarded only when the item's Tag is a MenuItemTag
 * with a view model, which then receives the tag's PropertyName to identify the item.
 */
using PerfTune.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PerfTune.ViewModelHelpers
{
    public static class MenuItemViewModelHandler
    {
        public static PropertyChangedCallback Callback
        {
            get
            {
                return new PropertyChangedCallback(MenuItemViewModelHandler.Handler);
            }
        }

        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MenuItem element)
            {
                if ((bool)e.NewValue)
                {
                    element.Click += OnClick;
                }
                else
                {
                    element.Click -= OnClick;
                }
            }
        }

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem element)
            {
                if (element.Tag is MenuItemTag menuTag)
                {
                    menuTag.MenuClick();
                }
            }
        }
    }

    public class MenuItemTag
    {
        public IMenuItemViewModel ViewModel { get; set; }
        public string PropertyName { get; set; }
        public void MenuClick()
        {
            if (ViewModel != null)
            {
                ViewModel.MenuClick(PropertyName);
            }
        }
    }
}

/*
 * Lets a WPF button forward its clicks to a view model through an attached boolean property.
 * Setting the property to true on a Button hooks the shared OnClick handler, and setting it to
 * false unhooks it. On a click, the button's Tag must hold a ButtonTag. That tag's view model
 * receives the tag's PropertyName, so one view model can tell many buttons apart by that string.
 */
using PerfTune.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PerfTune.ViewModelHelpers
{


    public static class ButtonViewModelHandler
    {
        /// <summary>
        /// Registered under the name ButtonHandler2, which matches the
        /// GetButtonHandler2/SetButtonHandler2 accessors. It defaults to false, so no click handler
        /// is attached until the property is set.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
            DependencyProperty.RegisterAttached("ButtonHandler2", typeof(bool), typeof(ButtonViewModelHandler), new UIPropertyMetadata(false, Callback));

        public static PropertyChangedCallback Callback
        {
            get
            {
                return new PropertyChangedCallback(ButtonViewModelHandler.Handler);
            }
        }

        public static bool GetButtonHandler2(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler2(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Button element)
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
            if (sender is Button element)
            {
                if (element.Tag is ButtonTag menuTag)
                {
                    menuTag.Click();
                }
            }
        }
    }

    public class ButtonTag
    {
        public IButtonViewModel ViewModel { get; set; }
        public string PropertyName { get; set; }
        public void Click()
        {
            if (ViewModel != null)
            {
                ViewModel.ButtonClick(PropertyName);
            }
        }
    }
}

namespace IAPControlPanel.DataTemplateSelectors
{
    using System.Windows;
    using System.Windows.Controls;
    using IAPControlPanel.Storage;

    /// <summary>
    /// Shows a pairing by device or by application, as the window's view box selects, and a user
    /// without pairings by name. The templates are resources of App.xaml.
    /// </summary>
    public class PairingTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// The pairing templates, in the order of the window's view box.
        /// </summary>
        private static readonly string[] PairingTemplateKeys = { "DevicePairingTemplate", "ApplicationPairingTemplate" };

        /// <summary>
        /// Gets or sets the index of the pairing template: 0 by device, 1 by application.
        /// </summary>
        public int SelectedTemplateIndex { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element == null || item == null)
            {
                return null;
            }

            var key = item is PairingItem ? PairingTemplateKeys[SelectedTemplateIndex] : "UserWithoutPairingsTemplate";
            return element.FindResource(key) as DataTemplate;
        }
    }
}

namespace IAPControlPanel.Converters
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using IAPControlPanel.Models;

    /// <summary>
    /// A value converter that converts a <see cref="TrustStatus"/> to an application-friendly string.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Called from XAML")]
    class TrustStatusTextConverter : IValueConverter
    {
        /// <summary>
        /// Converts a <see cref="TrustStatus"/> to an application-friendly string.
        /// </summary>
        /// <param name="value">
        /// The <see cref="TrustStatus"/> to convert.
        /// </param>
        /// <param name="targetType">
        /// The type to convert to.  Must be string.
        /// </param>
        /// <param name="parameter">
        /// Not used.
        /// </param>
        /// <param name="culture">
        /// The culture to use in the converter.
        /// </param>
        /// <returns>
        /// The specified status converted to a text value.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed TrustStatus is accepted; null or any other type throws instead of
            // falling back to default text.
            if (value is TrustStatus)
            {
                var status = (TrustStatus)value;
                switch (status)
                {
                    case TrustStatus.Trusted:
                        // TryFindResource returns null for a missing key, so the binding shows
                        // empty text rather than failing.
                        return Application.Current.TryFindResource("TrustedTrustStatus");

                    case TrustStatus.Untrusted:
                        return Application.Current.TryFindResource("UntrustedTrustStatus");

                    case TrustStatus.Denied:
                        return Application.Current.TryFindResource("DeniedTrustStatus");

                    default:
                        // Values outside the three named members, for example a TrustStatus cast
                        // from 7, throw here.
                        throw new InvalidEnumArgumentException("value", (int)value, typeof(TrustStatus));
                }
            }
            else
            {
                throw new ArgumentException("value is not a TrustStatus");
            }
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="value">
        /// Not implemented.
        /// </param>
        /// <param name="targetType">
        /// Not implemented.
        /// </param>
        /// <param name="parameter">
        /// Not implemented.
        /// </param>
        /// <param name="culture">
        /// Not implemented.
        /// </param>
        /// <returns>
        /// Not implemented.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a binding that writes back through this converter throws.
            throw new NotImplementedException();
        }
    }
}

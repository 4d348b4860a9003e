/*
 * Holds the title and message for a startup error window and splits the message into WPF text runs
 * and clickable links. The displayed service version comes from the application manager.
 * Tokenizing follows the same steps as the platform error view model: split on spaces, turn
 * absolute http or https tokens into hyperlinks, and open them through Process.Start when clicked.
 * SetErrorMessage must run before the view enumerates TokenizeFormatText, because the iterator
 * reads ErrorMessage lazily.
 */
using PerfTune.Managers;
using PerfTuneCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace PerfTune.ViewModels
{
    public class StartupErrorWindowViewModel : ViewModelBase<StartupErrorWindowViewModel>
    {
        public StartupErrorWindowViewModel()
        {
            ErrorTitle = "";
            ErrorMessage = "";
        }

        public string ErrorTitle { get; private set; }
        public string ErrorMessage { get; private set; }

        public string ServiceVersion
        {
            get
            {
                // A null or empty version gives an empty string so no label text appears; any
                // other version is prefixed with "XTU ".
                string serviceVersion = AppManager.ServiceVersion;
                return string.IsNullOrEmpty(serviceVersion) ? string.Empty : "XTU " + serviceVersion;
            }
        }

        public void SetErrorTitle(string title)
        {
            ErrorTitle = title;
        }

        public void SetErrorMessage(string message)
        {
            ErrorMessage = message;
        }

        public IEnumerable<Inline> TokenizeFormatText()
        {
            string[] myTokens = ErrorMessage.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in myTokens)
            {
                yield return StartupErrorWindowViewModel.ProcessFormatTextToken(token);
            }
        }

        /// <summary>
        /// Each token gets a trailing space back, since the split in TokenizeFormatText removed the
        /// separators.
        /// </summary>
        static Inline ProcessFormatTextToken(string token)
        {
            var newText = token + " ";
            Uri uri;
            bool isUri = Uri.TryCreate(token, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            if (isUri)
            {
                // Create a new hyperlink from a string that is a valid Uri
                var hyperLink = new Hyperlink { NavigateUri = uri };
                hyperLink.Inlines.Add(newText);
                hyperLink.RequestNavigate += Hyperlink_RequestNavigate;
                return hyperLink;
            }
            else
            {
                return new Run(newText);
            }
        }

        static void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}

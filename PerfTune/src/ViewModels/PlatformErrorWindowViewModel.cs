/*
 * Turns a list of platform-check error strings into visibility flags and messages for an error
 * window, and turns a free-text message into WPF inlines with clickable web links. SetErrorList is
 * the main entry point. It scans the caller's list for IPF-related text and then picks one display
 * case by a fixed priority: non-Intel, locked hardware, IPF, then virtualization-based security.
 * It sets the matching Show* properties and logs whatever strings remain in the list. Each Show*
 * setter raises a change notification through the base class so a bound view updates.
 * TokenizeFormatText reads ErrorMessage, so SetErrorMessage has to run before the view enumerates
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BravaRex.Common.Interfaces;
using BravaRex.Common;
using Intel.Overclocking.SDK.ServiceInfo;
using System.Windows.Documents;

namespace PerfTune.ViewModels
{
    public class PlatformErrorWindowViewModel : ViewModelBase<PlatformErrorWindowViewModel>
    {
        /// <summary>
        /// SetErrorList matches these strings against its input in two ways: the three IPF strings
        /// by substring, and the rest only by exact, whole-entry equality, so callers must pass
        /// those verbatim.
        /// </summary>
        public const string UvpSupportedNotEnabled = "Need to have the latest BIOS, Windows patches, and have Undervolt Protection enabled in BIOS";
        public const string VbsEnabledAndRunning = "Virtualization-based security using hardware virtualization and hypervisor";
        public const string NonIntelPlatformDetected = "Processor not supported";
        public const string LockedHardware = "This system is not capable of overclocking. Please check that your CPU and motherboard both support overclocking.";
        public const string IpfVersionUnsupported = "Unsupported IPF version installed on system.";
        public const string CannotConnectToIpf = "IPF not properly installed or running";
        public const string IpfRebootRequired = "A system reboot is required for IPF to function properly. Please reboot your system before using XTU.";
        public const string AnotherPerformanceTuningApp = "If there is another performance tuning application running, you must close it before trying to start this application.";

        /// <summary>
        /// Holds the IPF error text chosen by SetErrorList; an empty value means none was found,
        /// and that is how SetErrorList decides whether the IPF case applies.
        /// </summary>
        private string __ipfErrorMessage;

        /// <summary>
        /// Every flag starts Collapsed, so a panel appears only after SetErrorList or a setter
        /// makes it Visible.
        /// </summary>
        private Visibility showVbsRunningError = Visibility.Collapsed;
        private Visibility showVbsNoUvpSupportError = Visibility.Collapsed;
        private Visibility showAllUpdatesNeededError = Visibility.Collapsed;
        private Visibility showNonIntelPlatformError = Visibility.Collapsed;
        private Visibility showLockedHardwareError = Visibility.Collapsed;
        private Visibility showIpfRebootRequiredError = Visibility.Collapsed;
        private Visibility showWarningForDisablingWindowsServices = Visibility.Collapsed;
        private Visibility showXtuHelpDocumentLink = Visibility.Collapsed;
        private Visibility showIPFDownloadLink = Visibility.Collapsed;
        private Visibility showAnotherTuningAppError = Visibility.Collapsed;
        private Visibility __showIpfError = Visibility.Collapsed;

        public PlatformErrorWindowViewModel()
        {
            // These start as empty strings rather than null so TokenizeFormatText can call Split
            // before any message has been set.
            ErrorTitle = "";
            ErrorMessage = "";
            IpfErrorMessage = "";
        }

        public string ErrorTitle { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Reads the version from the overclocking service on every get, so it is never cached. A
        /// non-empty version v is shown as "XTU " followed by v, while a null or empty version
        /// yields an empty string.
        /// </summary>
        public string ServiceVersion { 
            get
            {
                string serviceVersion = ServiceInfoLibrary.Instance.ServiceInfo.GetOverclockingServiceVersion();
                return string.IsNullOrEmpty(serviceVersion) ? string.Empty : "XTU " + serviceVersion;
            }
        }

        public void SetErrorTitle(string title)
        {
            ErrorTitle = title;
        }

        public Visibility ShowVbsNoUvpSupportError
        {
            get
            {
                return showVbsNoUvpSupportError;
            }
            set
            {
                showVbsNoUvpSupportError = value;
                NotifyPropertyChanged((p) => p.ShowVbsNoUvpSupportError);
            }
        }

        public Visibility ShowVbsRunningError
        {
            get
            {
                return showVbsRunningError;
            }
            set
            {
                showVbsRunningError = value;
                NotifyPropertyChanged((p) => p.ShowVbsRunningError);
            }
        }

        public Visibility ShowAllUpdatesNeededError
        {
            get
            {
                return showAllUpdatesNeededError;
            }
            set
            {
                showAllUpdatesNeededError = value;
                NotifyPropertyChanged((p) => p.ShowAllUpdatesNeededError);
            }
        }

        public Visibility ShowWarningForDisablingWindowsServices
        {
            get
            {
                return showWarningForDisablingWindowsServices;
            }
            set
            {
                showWarningForDisablingWindowsServices = value;
                NotifyPropertyChanged((p) => p.ShowWarningForDisablingWindowsServices);
            }
        }

        public Visibility ShowNonIntelPlatformError
        {
            get
            {
                return showNonIntelPlatformError;
            }
            set
            {
                showNonIntelPlatformError = value;
                NotifyPropertyChanged((p) => p.ShowNonIntelPlatformError);
            }
        }

        public Visibility ShowLockedHardwareError
        {
            get
            {
                return showLockedHardwareError;
            }
            set
            {
                showLockedHardwareError = value;
                NotifyPropertyChanged((p) => p.ShowLockedHardwareError);
            }
        }

        public Visibility ShowIpfRebootRequiredError
        {
            get
            {
                return showIpfRebootRequiredError;
            }
            set
            {
                showIpfRebootRequiredError = value;
                NotifyPropertyChanged((p) => p.ShowIpfRebootRequiredError);
            }
        }

        /// <summary>
        /// Setting this raises a notification so a bound text element shows the chosen IPF message.
        /// </summary>
        public string IpfErrorMessage
        {
            get
            {
                return __ipfErrorMessage;
            }
            set
            {
                __ipfErrorMessage = value;
                NotifyPropertyChanged((p) => p.IpfErrorMessage);
            }
        }

        public Visibility ShowIpfError
        {
            get
            {
                return __showIpfError;
            }
            set
            {
                __showIpfError = value;
                NotifyPropertyChanged((p) => p.ShowIpfError);
            }
        }

        public Visibility ShowXtuHelpDocumentLink
        {
            get
            {
                return showXtuHelpDocumentLink;
            }
            set
            {
                showXtuHelpDocumentLink = value;
                NotifyPropertyChanged((p) => p.ShowXtuHelpDocumentLink);
            }
        }

        public Visibility ShowIPFDownloadLink
        {
            get
            {
                return showIPFDownloadLink;
            }
            set
            {
                showIPFDownloadLink = value;
                NotifyPropertyChanged((p) => p.ShowIPFDownloadLink);
            }
        }

        public Visibility ShowAnotherTuningAppError
        {
            get
            {
                return showAnotherTuningAppError;
            }
            set
            {
                showAnotherTuningAppError = value;
                NotifyPropertyChanged((p) => p.ShowAnotherTuningAppError);
            }
        }

        public void SetErrorMessage(string message)
        {
            ErrorMessage = message;
        }

        /// <summary>
        /// Mutates the caller's list, because the VBS branches remove the entries they handle. Only
        /// one of the four cases runs; if none matches, every flag keeps its previous value.
        /// ShowAnotherTuningAppError is assigned only in the IPF case, so the other cases leave it
        /// as it was.
        /// </summary>
        public void SetErrorList(List<string> errors)
        {
            // Reset first so a message left over from a previous call cannot make the IPF case
            // apply.
            IpfErrorMessage = string.Empty;

            // remember the last IPF service version, connection or reboot required error
            foreach (string error in errors)
            {
                // This is a substring test, so an entry with extra text around one of these
                // phrases still counts, for example the reboot sentence followed by a detail.
                if (error.Contains(IpfVersionUnsupported) || error.Contains(CannotConnectToIpf) || error.Contains(IpfRebootRequired))
                {
                    this.IpfErrorMessage = error;
                }
            }

            // Exact-entry checks start here, and the order of this chain sets the priority. For
            // example, a list with both the non-Intel and the locked-hardware entries shows only
            // the non-Intel panel.
            if (errors.Contains(NonIntelPlatformDetected))
            {
                // if non-Intel hardware is detected, only show that error message
                this.showVbsRunningError = Visibility.Collapsed;
                this.ShowAllUpdatesNeededError = Visibility.Collapsed;
                this.showVbsNoUvpSupportError = Visibility.Collapsed;
                this.ShowNonIntelPlatformError = Visibility.Visible;
                this.ShowLockedHardwareError = Visibility.Collapsed;
                this.ShowWarningForDisablingWindowsServices = Visibility.Collapsed;
                this.ShowXtuHelpDocumentLink = Visibility.Collapsed;

                this.ShowIpfError = Visibility.Collapsed;
                this.ShowIPFDownloadLink = Visibility.Collapsed;
            }
            else if (errors.Contains(LockedHardware))
            {
                this.showVbsRunningError = Visibility.Collapsed;
                this.ShowAllUpdatesNeededError = Visibility.Collapsed;
                this.showVbsNoUvpSupportError = Visibility.Collapsed;
                this.ShowNonIntelPlatformError = Visibility.Collapsed;
                this.ShowLockedHardwareError = Visibility.Visible;
                this.ShowWarningForDisablingWindowsServices = Visibility.Collapsed;
                this.ShowXtuHelpDocumentLink = Visibility.Collapsed;

                this.ShowIpfError = Visibility.Collapsed;
                this.ShowIPFDownloadLink = Visibility.Collapsed;
            }
            else if (!string.Equals(IpfErrorMessage, string.Empty))
            {
                //If there is an IPF error, show that first
                this.showVbsRunningError = Visibility.Collapsed;
                this.ShowAllUpdatesNeededError = Visibility.Collapsed;
                this.showVbsNoUvpSupportError = Visibility.Collapsed;
                this.ShowNonIntelPlatformError = Visibility.Collapsed;
                this.ShowLockedHardwareError = Visibility.Collapsed;
                this.ShowWarningForDisablingWindowsServices = Visibility.Collapsed;
                this.ShowXtuHelpDocumentLink = Visibility.Visible;

                this.ShowIpfError = Visibility.Visible;
                this.ShowIPFDownloadLink = Visibility.Visible;

                // Only this case looks at the other-tuning-app entry; the notice shows when that
                // exact string is in the list and is hidden otherwise.
                this.ShowAnotherTuningAppError = errors.Contains(AnotherPerformanceTuningApp) ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (errors.Contains(VbsEnabledAndRunning))
            {
                // When both entries are present, the VBS-running panel shows, and both entries are
                // removed so the loop below does not log them.
                if (errors.Contains(UvpSupportedNotEnabled))
                {
                    errors.Remove(VbsEnabledAndRunning);
                    errors.Remove(UvpSupportedNotEnabled);
                    this.showVbsRunningError = Visibility.Visible;
                    this.ShowAllUpdatesNeededError = Visibility.Collapsed;
                    this.showVbsNoUvpSupportError = Visibility.Collapsed;
                    this.ShowNonIntelPlatformError = Visibility.Collapsed;
                    this.ShowLockedHardwareError = Visibility.Collapsed;
                    this.ShowWarningForDisablingWindowsServices = Visibility.Visible;
                    this.ShowXtuHelpDocumentLink = Visibility.Visible;
                    this.ShowIpfError = Visibility.Collapsed;
                    this.ShowIPFDownloadLink = Visibility.Collapsed;
                }
                else
                {
                    // When VBS appears alone, only its own entry is removed, and the
                    // no-UVP-support panel shows instead of the VBS-running one.
                    errors.Remove(VbsEnabledAndRunning);
                    //Show turn off virtualization only
                    this.showVbsNoUvpSupportError = Visibility.Visible;
                    this.showVbsRunningError = Visibility.Collapsed;
                    this.ShowAllUpdatesNeededError = Visibility.Collapsed;
                    this.ShowNonIntelPlatformError = Visibility.Collapsed;
                    this.ShowLockedHardwareError = Visibility.Collapsed;
                    this.ShowWarningForDisablingWindowsServices = Visibility.Visible;
                    this.ShowXtuHelpDocumentLink = Visibility.Visible;
                    this.ShowIpfError = Visibility.Collapsed;
                    this.ShowIPFDownloadLink = Visibility.Collapsed;
                }
            }

            // log any error messages that we are unable to recognize
            if (errors.Count > 0)
            {
                foreach (string error in errors)
                {
                    PerfTuneCommon.Logging.LogError("Unrecognized platorm error: " + error);
                }
            }
        }

        /// <summary>
        /// Splits ErrorMessage on spaces only and drops empty pieces; tabs and line breaks stay
        /// inside tokens. The method is a lazy iterator, so it reads ErrorMessage when the view
        /// enumerates it, not when it is called.
        /// </summary>
        public IEnumerable<Inline> TokenizeFormatText()
        {
            string[] myTokens = ErrorMessage.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in myTokens)
            {
                yield return PlatformErrorWindowViewModel.ProcessFormatTextToken(token);
            }
        }

        /// <summary>
        /// Adds a trailing space to every token so consecutive inlines read as the original words.
        /// For example, the words "see", an https address and "now" give a Run, a Hyperlink and a
        /// Run.
        /// </summary>
        static Inline ProcessFormatTextToken(string token)
        {
            var newText = token + " ";
            Uri uri;
            // The scheme test matters because Uri.TryCreate also accepts other absolute URIs, such
            // as file paths or mailto; those are rendered as plain text.
            bool isUri = Uri.TryCreate(token, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            if (isUri)
            {
                // Create a new hyperlink from a string that is a valid Uri
                var hyperLink = new Hyperlink { NavigateUri = uri };
                hyperLink.Inlines.Add(newText);
                // A Hyperlink outside a navigation host does not navigate on its own, so this
                // handler is what opens the address.
                hyperLink.RequestNavigate += Hyperlink_RequestNavigate;
                return hyperLink;
            }
            else
            {
                return new Run(newText);
            }
        }

        /// <summary>
        /// Passes the absolute URI to Process.Start and marks the event handled so WPF does no
        /// further navigation.
        /// </summary>
        static void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}

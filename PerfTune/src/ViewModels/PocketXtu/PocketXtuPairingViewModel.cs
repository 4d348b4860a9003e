/*
 * Shows the pairing prompt for a connecting client. When the manager raises ClientPairing, the
 * view gets the auth key and the prompt becomes visible; PairingCompleted hides it again. The Deny
 * button, tagged "Deny", goes through ButtonClick to cancel the connection. AuthKey and
 * PairingVisible have private setters that raise no notification, so the handlers raise the change
 * events themselves.
 */
namespace PerfTune.ViewModels.PocketXtu
{
    using System.Windows;
    using BravaRex.Common;
    using PerfTune.Managers.Interfaces;
    using PerfTune.ViewModelHelpers;

    public class PocketXtuPairingViewModel : ViewModelBase<PocketXtuPairingViewModel>, IButtonViewModel
    {
        /// <summary>
        /// Registered with ButtonViewModelHandler.Callback as its change callback, the same way as
        /// in AutoTuneProgressViewModel.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(PocketXtuPairingViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));
        private const string DenyButtonTagId = "Deny";
        private readonly IPocketXtuManager pocketXtuManager;

        public PocketXtuPairingViewModel(IPocketXtuManager pocketXtuManager)
        {
            Contract.Assert(pocketXtuManager != null, "pocketXtuManager must not be null");
            this.pocketXtuManager = pocketXtuManager;
            this.pocketXtuManager.ClientPairing += this.OnClientPairing;
            this.pocketXtuManager.PairingCompleted += this.OnPairingCompleted;
            this.DenyButtonTag = new ButtonTag() { PropertyName = DenyButtonTagId, ViewModel = this };
        }

        public ButtonTag DenyButtonTag { get; private set; }

        public bool PairingVisible { get; private set; }

        public string AuthKey { get; private set; }

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Only the Deny tag is acted on; any other property name is ignored.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            if (propertyName == DenyButtonTagId)
            {
                this.pocketXtuManager.CancelConnection();
            }
        }

        private void OnPairingCompleted()
        {
            // Only visibility changes here, and the last auth key stays in AuthKey.
            this.PairingVisible = false;
            this.NotifyPropertyChanged(x => x.PairingVisible);
        }

        private void OnClientPairing(string authKey)
        {
            this.AuthKey = authKey;
            this.PairingVisible = true;
            this.NotifyPropertyChanged(x => x.AuthKey);
            this.NotifyPropertyChanged(x => x.PairingVisible);
        }
    }
}

/*
 * A confirmation dialog whose constructor only loads its XAML through InitializeComponent.
 */
namespace PerfTune.Views.Modals
{
    public partial class HotkeyProfilePairLegalWindow : ConfirmationWindow
    {
        public HotkeyProfilePairLegalWindow()
        {
            InitializeComponent();
        }
    }
}

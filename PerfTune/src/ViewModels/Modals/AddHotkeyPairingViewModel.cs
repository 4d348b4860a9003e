using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Intel.Overclocking.SDK.Profile;

namespace PerfTune.ViewModels.Modals
{
    /// <summary>
    /// The dialog that pairs a hotkey with a profile: the profiles not yet paired can be chosen,
    /// and a pairing is valid once a profile and a key are chosen and that hotkey is not in use.
    /// </summary>
    public class AddHotkeyPairingViewModel
    {
        private readonly List<HotkeyPattern> existingHotkeys;

        public AddHotkeyPairingViewModel(IEnumerable<string> profiles, IEnumerable<HotkeyPattern> existingHotkeys, IEnumerable<string> existingProfiles)
        {
            this.existingHotkeys = existingHotkeys.ToList();
            AvailableProfiles = profiles.Except(existingProfiles).ToList();
        }

        public List<string> AvailableProfiles { get; private set; }

        public string SelectedProfile { get; set; }

        public Key SelectedKey { get; set; }

        public ModifierKeys SelectedHotkeyModifiers { get; set; }

        public bool IsPairingValid
        {
            get
            {
                return !string.IsNullOrEmpty(SelectedProfile) && SelectedKey != Key.None
                    && !existingHotkeys.Any(h => h.Key == SelectedKey && h.Modifiers == SelectedHotkeyModifiers);
            }
        }
    }
}

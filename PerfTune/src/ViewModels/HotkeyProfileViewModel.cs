/*
 * Backs one hotkey-to-profile pairing shown in a list. It holds the profile name, the hotkey
 * pattern and its display text, and raises PropertyChanged on each property set so bindings
 * refresh. The Remove and Edit commands hand this object back to its parent
 * MidnightCanyonViewModel, which does the deletion or editing. The constructor sets the properties
 * before it creates the commands, so the display text and automation IDs are ready before either
 * command can run.
 */
using System.ComponentModel;
using Intel.Overclocking.SDK.Profile;
using System.Windows.Input;

namespace PerfTune.ViewModels
{
    public class HotkeyProfileViewModel : INotifyPropertyChanged
    {
        private bool __IsEnabled = false;
        public bool IsEnabled
        {
            get
            {
                return __IsEnabled;
            }

            set
            {
                __IsEnabled = value;

                // The event is copied to a local first so the null check and the call see the same
                // delegate, even if a subscriber detaches in between.
                var handler = PropertyChanged;
                handler?.Invoke(this, new PropertyChangedEventArgs("IsEnabled"));
            }
        }

        private Intel.Overclocking.SDK.Profile.HotkeyPattern __HotkeyPattern;
        public Intel.Overclocking.SDK.Profile.HotkeyPattern HotkeyPattern
        {
            get
            {
                return __HotkeyPattern;
            }

            set
            {
                __HotkeyPattern = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HotkeyPattern"));

                // Sets the Hotkey combination used to execute this profile.  
                HotkeyCombinationDisplay = value.ToString();
            }
        }

        private string __HotkeyCombinationDisplay;
        /// <summary>
        /// Normally written by the HotkeyPattern setter from the pattern's ToString. Setting it
        /// directly changes the text without touching the pattern.
        /// </summary>
        public string HotkeyCombinationDisplay
        {
            get
            {
                return __HotkeyCombinationDisplay;
            }

            set
            {
                __HotkeyCombinationDisplay = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HotkeyCombinationDisplay"));
            }
        }

        private string __ProfileName;
        public string ProfileName
        {
            get
            {
                return __ProfileName;
            }

            set
            {
                __ProfileName = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProfileName"));
            }
        }

        private MidnightCanyonViewModel __Parent;
        public MidnightCanyonViewModel Parent
        {
            get
            {
                return __Parent;
            }

            set
            {
                __Parent = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Parent"));
            }
        }

        public ICommand RemoveCommand { get; private set; }
        private void ExecuteRemoveCommand()
        {
            // Passes this instance itself, so the parent receives the very pairing whose button
            // was pressed.
            Parent.DeleteHotkeyProfilePairing(this);
        }

        public ICommand EditCommand { get; private set; }
        private void ExecuteEditCommand()
        {
            Parent.EditHotkeyProfilePair(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public HotkeyProfileViewModel(MidnightCanyonViewModel parent, string profileName, Intel.Overclocking.SDK.Profile.HotkeyPattern pattern)
        {
            ProfileName = profileName;
            HotkeyPattern = pattern;
            Parent = parent;

            // Both can-execute predicates always return true, so these commands never disable
            // their buttons.
            RemoveCommand = new ParameterlessCommand(ExecuteRemoveCommand, () => true);
            EditCommand = new ParameterlessCommand(ExecuteEditCommand, () => true);
        }

        /// <summary>
        /// Computed on each read from the current display text, so the buttons in each row get IDs
        /// that differ by hotkey combination.
        /// </summary>
        public string HppEditAutomationId => "HppEditId:" + HotkeyCombinationDisplay;
        public string HppDeleteAutomationId => "HppDeleteId:" + HotkeyCombinationDisplay;
    }
}

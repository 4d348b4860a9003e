/*
 * Groups XMP profiles that share one set of memory slots into a bindable unit. The constructor
 * wraps each profile key in an XmpProfileViewModel with a tooltip chosen by GetProfileTooltip,
 * preselects the first profile, and builds a display name from the slot numbers. Name and
 * SelectedProfile raise PropertyChanged on every set, even when the value is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Intel.Overclocking.SDK.ServiceInfo;
using PerfTune.Managers;
using PerfTune.Models;
using BravaRex.Common;

namespace PerfTune.ViewModels
{
    internal class XmpProfileGroupViewModel
        : INotifyPropertyChanged
    {
        private string __Name;

        public event PropertyChangedEventHandler PropertyChanged;

        public XmpProfileGroupViewModel(IEnumerable<XmpProfileKey> profileKeys, IEnumerable<int> slots, IXmpModel xmpModel,
            IMessageBox messageBox)
        {
            Profiles = new ObservableCollection<XmpProfileViewModel>(profileKeys
                .Select(x => new XmpProfileViewModel(x, xmpModel, GetProfileTooltip(x), messageBox)));
            if (Profiles.Count > 0)
            {
                // Assigns the backing field, so no PropertyChanged is raised here; with no profile
                // keys, SelectedProfile stays null.
                __SelectedProfile = Profiles.First();
            }
            // Example: slots 0 and 2 give "Slots 0,2", and a single slot 1 gives "Slot 1".
            string nameBase = slots.Count() > 1 ? "Slots" : "Slot";
            Name = nameBase + " " + string.Join(",", slots.Select(x => x.ToString()));
        }
        
        private string GetProfileTooltip(XmpProfileKey profile)
        {
            // Only DDR5 profiles numbered 3 or 4 get the user-profile text; every other memory
            // type or number gets the manufacturer text.
            if (profile.DRAMType == DRAMType.DDR5 && (profile.Number == 3 || profile.Number == 4))
            {
                return "This is an XMP User Profile. It can be edited at runtime, however changes to this profile will only be reflected by system performance after reboot and if this is selected as the active profile in BIOS.";
            }
            else
            {
                return "This is an XMP Manufacturer Profile. It cannot be modified and will not be active unless this is selected as the active profile in BIOS.";
            }
        }

        public string Name
        {
            get
            {
                return __Name;
            }
            set
            {
                __Name = value;
                // The event is raised only when at least one handler is attached.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }

        public ObservableCollection<XmpProfileViewModel> Profiles { get; private set; }

        private XmpProfileViewModel __SelectedProfile;
        public XmpProfileViewModel SelectedProfile
        {
            get
            {
                return __SelectedProfile;
            }
            set
            {
                __SelectedProfile = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedProfile"));
                }
            }
        }
    }


}

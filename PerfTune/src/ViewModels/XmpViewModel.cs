/*
 * Builds the XMP page model. It reads the available profiles from the model, groups them by the
 * set of memory slots they apply to, and wraps each group in an XmpProfileGroupViewModel with its
 * profiles ordered by number. Slot sets are held as 64-bit bitmasks so groups can be compared with
 * bitwise operations. Construction fails if two groups share some but not all slots, and the first
 * group is preselected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PerfTune.Managers;
using PerfTune.Models;
using BravaRex.Common;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;

namespace PerfTune.ViewModels
{
    internal class XmpViewModel : ManualControlViewModelBase, INotifyPropertyChanged
    {
        public XmpViewModel()
            : this(new XmpModel(TuningLibrary.Instance, ServiceInfoLibrary.Instance), IoC.Resolve<IMessageBox>())
        {
        }

        public XmpViewModel(IXmpModel model, IMessageBox messageBox)
        {
            ControlType = Intel.Overclocking.SDK.Profile.ControlType.Xmp;
            IsControlEnabled = true;

            IEnumerable<XmpProfileKey> allProfiles = model.GetAvailableProfiles();
            // Each slot list becomes a mask key, so profiles for slots [0,1] and [1,0] land in the
            // same group.
            var slotBasedGroups = allProfiles.GroupBy(x => ListToSlotMask(x.Slots));

            for (int i = 0; i < slotBasedGroups.Count(); ++i)
            {
                for (int j = i; j < slotBasedGroups.Count(); ++j)
                {
                    // Because j starts at i, each group is also compared with itself; equal masks
                    // never count as a collision.
                    if (CheckSlotMaskPartialCollision(slotBasedGroups.ElementAt(i).Key, slotBasedGroups.ElementAt(j).Key))
                    {
                        throw new ArgumentException("Cannot display partially overlapping slot masks.");
                    }
                }
            }

            this.ProfileGroups = new ObservableCollection<XmpProfileGroupViewModel>();
            foreach (var group in slotBasedGroups)
            {
                List<XmpProfileKey> orderedProfiles = group.OrderBy(x => x.Number).ToList();
                XmpProfileGroupViewModel profileGroupViewModel = new XmpProfileGroupViewModel(orderedProfiles,
                    SlotMaskToList(group.Key), model, messageBox);
                ProfileGroups.Add(profileGroupViewModel);
            }
            if (ProfileGroups.Count > 0)
            {
                __SelectedProfileGroup = ProfileGroups.First();
            }
        }

        private ulong ListToSlotMask(List<int> slots)
        {
            ulong mask = 0;
            foreach (int slot in slots)
            {
                // Slot n sets bit n, so slots 0 and 2 give mask 5.
                mask |= (ulong)1 << slot;
            }
            return mask;
        }

        private IEnumerable<int> SlotMaskToList(ulong slotMask)
        {
            List<int> retVal = new List<int>();
            // Reads back bits 0 through 62 in ascending order, so mask 5 yields [0, 2].
            for (int i = 0; i < 63; ++i)
            {
                if ((slotMask & ((ulong)1 << i)) != 0)
                {
                    retVal.Add(i);
                }
            }
            return retVal;
        }

        public bool HasMultipleProfiles
        {
            get
            {
                // Counts slot groups, not profiles: a single group holding several profiles gives
                // false.
                return ProfileGroups.Count > 1;
            }
        }

        public string SelectedProfileName
        {
            get
            {
                // Requires at least one group; with none, SelectedProfileGroup is null at this
                // point.
                return SelectedProfileGroup.Name;
            }
        }

        private bool CheckSlotMaskPartialCollision(ulong mask1, ulong mask2)
        {
            // Example: masks 5 (slots 0 and 2) and 12 (slots 2 and 3) differ but share bit 2, so
            // they collide; masks 3 and 12 share no bit and pass.
            return mask1 != mask2 && (mask1 & mask2) != 0;
        }

        public ObservableCollection<XmpProfileGroupViewModel> ProfileGroups { get; private set; }

        private XmpProfileGroupViewModel __SelectedProfileGroup;
        public XmpProfileGroupViewModel SelectedProfileGroup
        {
            get
            {
                return __SelectedProfileGroup;
            }
            set
            {
                __SelectedProfileGroup = value;
                NotifyPropertyChanged("SelectedProfileGroup");
            }
        }
    }
}

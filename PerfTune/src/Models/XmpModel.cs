/*
 * Builds the list of XMP memory profiles from each DIMM's SPD data, pairing each profile with the
 * tuning controls whose ids ControlIdHelper derives from control type, profile number and slot. A
 * DIMM whose profiles match a group already stored, in names, numbers and control values, is
 * folded into that group. One profile can therefore stand for several slots, and each control can
 * hold several control ids. Callers list profiles by key and fetch controls by the key's Id. They
 * write values back through ApplyProfile, which proposes and applies them through the manual
 * tuning manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Overclocking.SDK.Profile;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.Models.Common;

namespace PerfTune.Models
{
    /// <summary>
    /// Used as a dictionary key with no Equals or GetHashCode override, so lookups go by reference.
    /// Compare is the value match used when merging DIMMs.
    /// </summary>
    internal class XmpProfileKey
    {
        public int Id;
        public string Name;
        public int Number;
        public DRAMType DRAMType;
        public List<int> Slots;

        /// <summary>
        /// Matches on Name and Number only; Id, DRAMType and Slots are ignored.
        /// </summary>
        public bool Compare(XmpProfileKey other)
        {
            return (other.Name == Name) && (other.Number == Number);
        }

        /// <summary>
        /// Takes the union of both slot lists, deduplicated and sorted, e.g. [2] merged with [0, 2]
        /// gives [0, 2]. Both Slots lists must be non-null.
        /// </summary>
        public void Merge(XmpProfileKey other)
        {
            Slots = Slots.Concat(other.Slots).Distinct().OrderBy(x => x).ToList();
        }
    }

    internal class XmpControlInfo : IXmpControlInfo
    {
        public string Name { get; set; }
        public List<uint> ControlIds;
        public string Description;

        public ControlIdHelper.XmpControls XmpControlType { get; set; }

        public XmpControlGroup Group;

        public bool ReadOnly;

        public decimal Value { get; set; }
        public decimal MinValue;
        public decimal MaxValue;
        public string Units;
        public PerfTuneCommon.DataClasses.TuningControl Control;

        /// <summary>
        /// Compares type, value, read-only flag and range, so Name, Description, Units and control
        /// ids may differ between matching controls.
        /// </summary>
        public bool Compare(XmpControlInfo other)
        {
            return XmpControlType == other.XmpControlType && Value.Equals(other.Value)
                                                          && ReadOnly == other.ReadOnly && MinValue.Equals(other.MinValue)
                                                          && MaxValue.Equals(other.MaxValue);
        }

        public void Merge(XmpControlInfo other)
        {
            // Keeps this control's ids first, then appends the other's new ids, without sorting.
            ControlIds = ControlIds.Concat(other.ControlIds).Distinct().ToList();
        }
    }

    internal class XmpModel : IXmpModel
    {
        /// <summary>
        /// Each key is a profile, possibly spanning several slots after merging, and each value is
        /// that profile's controls.
        /// </summary>
        private Dictionary<XmpProfileKey, List<XmpControlInfo>> _profiles;

        public XmpModel(ITuningLibrary tuning, IServiceInfoLibrary serviceInfo)
        {
            _profiles = new Dictionary<XmpProfileKey, List<XmpControlInfo>>();

            var tuningManager = IoC.Resolve<IManualTuningManager>();

            // Counts across all DIMMs, so every key created gets a distinct Id, including keys
            // later discarded by merging.
            var profileId = 0;

            // Distinct drops repeated values that Enum.GetValues returns when enum members share a
            // value.
            var xmpControlTypes = Enum.GetValues(typeof(ControlIdHelper.XmpControls)).Cast<ControlIdHelper.XmpControls>().Distinct();
            var tuningControls = tuningManager.GetControls();

            foreach (var dimm in serviceInfo.SpdInfo)
            {
                List<KeyValuePair<XmpProfileKey, List<XmpControlInfo>>> xmpProfileControlInfos = new List<KeyValuePair<XmpProfileKey, List<XmpControlInfo>>>();
                var xmpNames = dimm.GetXmpNames();

                foreach (var xmpNumber in xmpNames.Keys)
                {
                    var key = new XmpProfileKey
                    {
                        Name = xmpNames[xmpNumber],
                        Number = (int)xmpNumber,
                        DRAMType = dimm.DRAMType,
                        Slots = new List<int> { (int)dimm.Index },
                        Id = profileId++
                    };

                    var controlInfo = new List<XmpControlInfo>();
                    // Computed once per profile and shared by all of its controls.
                    var readOnly = IsProfileReadOnly(key);

                    foreach (var xmpControlType in xmpControlTypes)
                    {
                        var controlId = ControlIdHelper.GetXmpControlId((ControlIdHelper.XmpControls)xmpControlType,
                            xmpNumber, (uint)dimm.Index);
                        // SingleOrDefault throws if two tuning controls share the id. A missing
                        // control is skipped, so a profile's control list can be shorter than the
                        // enum.
                        var tuningControl = tuningControls.Where(x => x.Id.Equals(controlId.ToString())).SingleOrDefault();
                        if (tuningControl != null)
                        {
                            decimal max = 0;
                            decimal min = 0;
                            // PossibleValues is taken as ordered ascending: the first entry gives
                            // the minimum and the last the maximum. With no entries, both stay 0.
                            if (tuningControl.PossibleValues != null && tuningControl.PossibleValues.Count > 0)
                            {
                                max = tuningControl.PossibleValues[tuningControl.PossibleValues.Count - 1].Value;
                                min = tuningControl.PossibleValues[0].Value;
                            }
                            controlInfo.Add(new XmpControlInfo
                            {
                                Description = tuningControl.Description,
                                ControlIds = new List<uint> { controlId },
                                XmpControlType = (ControlIdHelper.XmpControls)xmpControlType,
                                Group = XmpControlToXmpControlGroup((ControlIdHelper.XmpControls)xmpControlType),
                                MaxValue = max,
                                MinValue = min,
                                Name = tuningControl.Name,
                                ReadOnly = readOnly,
                                Value = tuningControl.ActiveValue.Value,
                                Units = tuningControl.Units,
                                Control = tuningControl
                            });
                        }
                    }
                    xmpProfileControlInfos.Add(new KeyValuePair<XmpProfileKey, List<XmpControlInfo>>(key, controlInfo));
                }
                // When the DIMM's profile set matches a stored group, AggregateProfiles has
                // already merged it in and nothing is added. Otherwise each of its profiles
                // becomes a new entry.
                if (!AggregateProfiles(xmpProfileControlInfos))
                {
                    foreach (var xmpProfileControlInfo in xmpProfileControlInfos)
                    {
                        _profiles[xmpProfileControlInfo.Key] = xmpProfileControlInfo.Value;
                    }
                }
            }
        }

        private bool IsProfileReadOnly(XmpProfileKey key)
        {
            // Only profile numbers 3 and 4 are editable: 1 or 2 gives read-only, 3 gives editable,
            // 5 gives read-only.
            var xmpNumber = key.Number;
            var isReadOnly = xmpNumber < 3 || xmpNumber > 4;
            return isReadOnly;
        }

        private bool AggregateProfiles(List<KeyValuePair<XmpProfileKey, List<XmpControlInfo>>> slotProfiles)
        {
            // Groups stored entries by their first slot, which is the DIMM's index, or the lowest
            // slot once merged. Each group is thus the profile set of one DIMM or of several
            // merged DIMMs. When _profiles is empty there are no groups, and false is returned.
            var groupedProfilesByName = _profiles.GroupBy(x => x.Key.Slots.First());

            foreach (var profileByName in groupedProfilesByName)
            {
                bool isSameProfileScheme = true;

                // A group must hold as many profiles as the new DIMM. A DIMM with no XMP names has
                // zero profiles, so it can never match and is never stored.
                if (profileByName.Count() != slotProfiles.Count())
                {
                    continue;
                }

                // Profiles are paired by position, the i-th stored entry of the group with the
                // i-th new entry, so both sides must come in the same order.
                for (int i = 0; i < profileByName.Count() && isSameProfileScheme; i++)
                {
                    var existingSlotProfile = profileByName.ElementAt(i);
                    var newSlotProfile = slotProfiles.ElementAt(i);

                    isSameProfileScheme &= existingSlotProfile.Key.Compare(newSlotProfile.Key);
                    isSameProfileScheme &= existingSlotProfile.Value.Count() == newSlotProfile.Value.Count();
                    if (isSameProfileScheme)
                    {
                        // Both sides' controls are sorted by their first control id and compared
                        // pair by pair, so equal counts alone are not enough: every pair must
                        // match.
                        var orderedInfo1 = existingSlotProfile.Value.OrderBy(x => x.ControlIds.FirstOrDefault());
                        var orderedInfo2 = newSlotProfile.Value.OrderBy(x => x.ControlIds.FirstOrDefault());

                        for (int j = 0; j < orderedInfo2.Count() && isSameProfileScheme; j++)
                        {
                            isSameProfileScheme &= orderedInfo1.ElementAt(j).Compare(orderedInfo2.ElementAt(j));
                        }
                    }
                }

                // Example: DIMM 0 is stored with profiles 1 and 2, and DIMM 1 reports the same
                // names and numbers with equal control values. The keys then become slots [0, 1],
                // and each control gains DIMM 1's control id. Only the first matching group is
                // merged.
                if (isSameProfileScheme)
                {
                    MergeSlotProfiles(profileByName, slotProfiles);
                    return true;
                }
            }

            return false;
        }

        private void MergeSlotProfiles(IEnumerable<KeyValuePair<XmpProfileKey, List<XmpControlInfo>>> existingSlotProfiles, IEnumerable<KeyValuePair<XmpProfileKey, List<XmpControlInfo>>> slotProfiles)
        {
            // Uses the same positional and first-control-id pairing as AggregateProfiles. Existing
            // keys and controls are changed in place, which leaves the dictionary valid because
            // keys hash by reference.
            for (int i = 0; i < slotProfiles.Count(); i++)
            {
                var existingSlotProfile = existingSlotProfiles.ElementAt(i);
                var newSlotProfile = slotProfiles.ElementAt(i);

                existingSlotProfile.Key.Merge(newSlotProfile.Key);

                var orderedInfo1 = existingSlotProfile.Value.OrderBy(x => x.ControlIds.FirstOrDefault());
                var orderedInfo2 = newSlotProfile.Value.OrderBy(x => x.ControlIds.FirstOrDefault());

                for (int j = 0; j < orderedInfo2.Count(); j++)
                {
                    orderedInfo1.ElementAt(j).Merge(orderedInfo2.ElementAt(j));
                }
            }
        }

        private XmpControlGroup XmpControlToXmpControlGroup(ControlIdHelper.XmpControls controlType)
        {
            switch (controlType)
            {
                case ControlIdHelper.XmpControls.FrequencyMT:
                    return XmpControlGroup.Frequency;

                case ControlIdHelper.XmpControls.VoltageVDD:
                case ControlIdHelper.XmpControls.VoltageVDDQ:
                case ControlIdHelper.XmpControls.VoltageVDD2:
                case ControlIdHelper.XmpControls.VoltageVPP:
                    return XmpControlGroup.Voltage;

                case ControlIdHelper.XmpControls.TimingCL:
                case ControlIdHelper.XmpControls.TimingtRCD:
                case ControlIdHelper.XmpControls.TimingtRPmin:
                case ControlIdHelper.XmpControls.TimingtRCDmin:
                case ControlIdHelper.XmpControls.TimingtRAS:
                case ControlIdHelper.XmpControls.TimingtFAW:
                    return XmpControlGroup.PrimaryTiming;

                case ControlIdHelper.XmpControls.TimingtRCmin:
                case ControlIdHelper.XmpControls.TimingtRRDDS:
                case ControlIdHelper.XmpControls.TimingtRRDLR:
                case ControlIdHelper.XmpControls.TimingtRFCmin:
                case ControlIdHelper.XmpControls.TimingtRFCminX:
                case ControlIdHelper.XmpControls.TimingtRFCminSamebank:
                case ControlIdHelper.XmpControls.TimingtWR:
                case ControlIdHelper.XmpControls.TimingtWRmin:
                    return XmpControlGroup.SecondaryTiming;

                case ControlIdHelper.XmpControls.TimingtCCD_Lmin:
                case ControlIdHelper.XmpControls.TimingtRRDSG:
                case ControlIdHelper.XmpControls.TimingtRRDDLx2:
                case ControlIdHelper.XmpControls.TimingtRRDDLx4:
                case ControlIdHelper.XmpControls.TimingtRRDDLx8:
                case ControlIdHelper.XmpControls.TimingtODT_RTT_ON_RTT_OFF:
                    return XmpControlGroup.TertiaryTiming;

                // An XmpControls member not listed here throws, which aborts the constructor
                // whenever a tuning control exists for it.
                default:
                    Log.LogError(string.Format("Unknown XmpControl [{0}] passed to XmpControlToXmpControlGroup.", controlType));
                    throw new ArgumentException("Unknown XmpControl passed to XmpControlToXmpControlGroup.");
            }
        }

        public IEnumerable<XmpProfileKey> GetAvailableProfiles()
        {
            // Returns the live key collection, not a copy.
            return _profiles.Keys;
        }

        public IEnumerable<XmpControlInfo> GetControlsForProfile(int id)
        {
            // For an unknown id, FirstOrDefault yields a default pair, and null is returned.
            return _profiles.Where(x => x.Key.Id == id).FirstOrDefault().Value;
        }

        /// <summary>
        /// Proposes each control id with its value and applies the change. A change that needs a
        /// reboot is applied only when the user agrees, asked as the manual tuning page asks; on
        /// no it stays proposed, as there, and the result is null.
        /// </summary>
        public XmpTuningRequestResult ApplyProfile(IEnumerable<KeyValuePair<uint, decimal>> controlsToTune)
        {
            var tuningManager = IoC.Resolve<IManualTuningManager>();
            var changes = new XtuTuningChangeList();
            foreach (var control in controlsToTune)
            {
                // Control ids are sent as strings, the same form the constructor matches against
                // tuning control Ids.
                changes.ProposedValues.Add(new TuningItem(control.Key.ToString(), new TuningValue { Value = control.Value }, true));
            }

            if (!tuningManager.ProposeChanges(changes))
            {
                return new XmpTuningRequestResult(false, "The values could not be proposed.");
            }

            // Any answer but true counts as no.
            if (tuningManager.RebootRequired && IoC.Resolve<IInputManager>().MessageBoxYesNo(IoC.Resolve<IMessageBox>(), string.Empty, "Applying this change requires a reboot, would you like to proceed?", "Yes", "No", false) != true)
            {
                return null;
            }

            // RebootRequired, as set by ProposeChanges, is passed on to ApplyChanges.
            bool applied = tuningManager.ApplyChanges(tuningManager.RebootRequired, false);
            return new XmpTuningRequestResult(applied, applied ? string.Empty : "The values could not be applied.");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Xmp = BravaRex.Common.ControlIdHelper.XmpControls;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The XMP profiles of the memory modules as tuning controls, one per field of each profile
    /// (ids from ControlIdHelper.GetXmpControlId). The profiles from index 3 on are the editable
    /// ones; a write edits the profile and writes it back to the module, and takes effect at the
    /// next boot.
    /// </summary>
    public class XmpAccess : IHardwareAccessDevice
    {
        internal static readonly IReadOnlyList<Xmp> Fields = Enum.GetValues(typeof(Xmp)).Cast<Xmp>().Distinct().ToList();

        private readonly Dictionary<uint, IXmpProfile> profiles = new Dictionary<uint, IXmpProfile>();
        private readonly List<TuningControlData> controls = new List<TuningControlData>();

        public XmpAccess(ISPDAccess spd)
        {
            foreach (IXMPSlot slot in spd.XmpSlots)
            {
                foreach (IXmpProfile profile in slot.XmpProfiles)
                {
                    foreach (Xmp field in Fields.Where(f => profile.IsControlSupportedByXMPRevision(slot.XMPRevision, f)))
                    {
                        if (TryRead(profile, field, out decimal value))
                        {
                            uint id = ControlIdHelper.GetXmpControlId(field, profile.Index, slot.Index);
                            profiles[id] = profile;
                            controls.Add(new TuningControlData
                            {
                                ControlId = id,
                                RebootRequired = true,
                                Settable = profile.Index >= SpdConstants.INDEX_OF_FIRST_EDITABLE_PROFILE_DDR5,
                                Active = value,
                                Default = value,
                                AtBoot = value,
                                SupportedValues = SupportedValues(field, value)
                            });
                        }
                    }
                }
            }
        }

        public bool SuppliesDefaultValue => true;

        public bool IsRealTimeDevice => false;

        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls => controls;

        public TuningResult Write(uint controlId, decimal value)
        {
            if (ControlIdHelper.IsBroadcastControl(controlId))
            {
                return new TuningResult(controlId, TuningErrorCode.Success);
            }

            if (!profiles.TryGetValue(controlId, out IXmpProfile profile))
            {
                return new TuningResult(controlId, TuningErrorCode.InvalidControl);
            }

            bool written = profile.SetValue(ControlIdHelper.GetControlFromXmpControlId(controlId), value) && profile.WriteXMPProfile();
            return new TuningResult(controlId, written ? TuningErrorCode.Success : TuningErrorCode.FailureToApplySetting);
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            if (profiles.TryGetValue(controlID, out IXmpProfile profile) && TryRead(profile, ControlIdHelper.GetControlFromXmpControlId(controlID), out decimal value))
            {
                return value;
            }

            throw new ArgumentOutOfRangeException(nameof(controlID), controlID, "Not an XMP control of this system");
        }

        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            var values = new Dictionary<uint, decimal>();
            foreach (var profile in profiles)
            {
                if (TryRead(profile.Value, ControlIdHelper.GetControlFromXmpControlId(profile.Key), out decimal value))
                {
                    values[profile.Key] = value;
                }
            }

            return values;
        }

        /// <summary>
        /// The proposed XMP values that their profile refuses. Only the timings, kept as times
        /// and written in clocks, have a check beyond their supported values: whether the clocks
        /// fit at the frequency the same profile will have (the proposed one, else the one
        /// already proposed, else its own). A profile with no frequency cannot convert them, so
        /// any but an empty timing is refused there.
        /// </summary>
        public IEnumerable<Pair<uint, TuningErrorCode>> ValidateProposal(Dictionary<TuningControlData, decimal> currentProposed, Dictionary<uint, decimal> proposal)
        {
            var failures = new List<Pair<uint, TuningErrorCode>>();
            foreach (var entry in proposal.Where(p => ControlIdHelper.IsXmpControl(p.Key)))
            {
                if (!profiles.TryGetValue(entry.Key, out IXmpProfile profile))
                {
                    failures.Add(new Pair<uint, TuningErrorCode>(entry.Key, TuningErrorCode.ControlUndefined));
                    continue;
                }

                ControlIdHelper.ParseXmpControlId(entry.Key, out uint profileIndex, out uint slotIndex, out Xmp field);
                if (!ControlIdHelper.FrequencyDependentXMPControls.Contains(field))
                {
                    continue;
                }

                uint frequencyId = ControlIdHelper.GetXmpControlId(Xmp.Frequency, profileIndex, slotIndex);
                decimal speed;
                if (!proposal.TryGetValue(frequencyId, out speed))
                {
                    var known = currentProposed.FirstOrDefault(c => c.Key.ControlId == frequencyId);
                    if (known.Key != null)
                    {
                        speed = known.Value;
                    }
                    else
                    {
                        TryRead(profile, Xmp.Frequency, out speed);
                    }
                }

                if ((speed == 0 && entry.Value != 0) || !profile.IsProposedValueValid(field, entry.Value, speed))
                {
                    failures.Add(new Pair<uint, TuningErrorCode>(entry.Key, TuningErrorCode.ValueOutOfRange));
                }
            }

            return failures;
        }

        internal static bool TryRead(IXmpProfile profile, Xmp field, out decimal value)
        {
            try
            {
                return profile.TryGetValue(field, out value);
            }
            catch (Exception ex)
            {
                // A profile that holds no frequency yet cannot convert its times to clocks.
                Log.LogInformation("XMP profile {0} of slot {1} has no {2}: {3}", profile.Index, profile.Slot, field, ex.Message);
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Decimal places of a field: three for voltages, none otherwise.
        /// </summary>
        internal static uint Precision(Xmp field)
        {
            return field >= Xmp.VoltageVDD && field <= Xmp.VoltageVPP ? 3u : 0u;
        }

        /// <summary>
        /// The values a field may take (the current one always among them): DDR speeds in even
        /// MT/s, voltages in 5 mV steps, refresh times up to 2047 clocks, other timings up to 255.
        /// </summary>
        private static List<decimal> SupportedValues(Xmp field, decimal current)
        {
            IEnumerable<decimal> range;
            if (field == Xmp.FrequencyMT)
            {
                range = Enumerable.Range(0, 2801).Select(i => 3200m + 2m * i);
            }
            else if (Precision(field) == 3)
            {
                range = Enumerable.Range(0, 261).Select(i => 0.8m + 0.005m * i);
            }
            else if (field == Xmp.TimingtRFCmin || field == Xmp.TimingtRFCminX || field == Xmp.TimingtRFCminSamebank)
            {
                range = Enumerable.Range(1, 2047).Select(i => (decimal)i);
            }
            else
            {
                range = Enumerable.Range(field == Xmp.TimingtODT_RTT_ON_RTT_OFF ? 0 : 1, 255).Select(i => (decimal)i);
            }

            return range.Concat(new[] { current }).Distinct().OrderBy(v => v).ToList();
        }
    }
}

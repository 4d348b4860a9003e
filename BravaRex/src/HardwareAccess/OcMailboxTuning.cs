/*
 * Builds one tuning control per OC mailbox field that the platform and mailbox report as
 * supported, all during construction. Each control's field is read once at that point to seed its
 * starting values; later requests read the mailbox again. A write is checked against the control's
 * supported-value list before it reaches the mailbox, and the mailbox completion code becomes the
 * result. Each control's data sits both in a map keyed by control id, used for lookups, and in the
 * list returned by TuningControls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The tuning controls held in the OC mailbox, each one field of it (OcMailboxAccess): the
    /// turbo ratio limits and per-core ratio limits of the P- and E-cores, the cache ratio, the
    /// core and cache voltage (override, offset, mode), and read-only the maximum non-turbo ratio
    /// and the base clocks. Ratio controls are offered when the domain reports ratio overclocking,
    /// voltage controls when it reports voltage override and offset; a control's values are read
    /// from the mailbox each time they are asked for. TuningAggregation asks this device, by its
    /// type name, for single control values.
    /// </summary>
    public class OcMailboxTuning : IHardwareAccessDevice
    {
        /// <summary>
        /// Ratios starts every ratio list here, and it is also the floor for the highest ratio a
        /// domain reports.
        /// </summary>
        private const decimal MinimumRatio = 8;

        private readonly IOcMailboxAccess mailbox;
        private readonly bool isClient;
        /// <summary>
        /// Add stores each entry here and appends the same TuningControlData to tuningControls, so
        /// the two collections share objects.
        /// </summary>
        private readonly Dictionary<uint, Control> controls = new Dictionary<uint, Control>();
        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();

        public OcMailboxTuning(IOcMailboxAccess mailbox, IPlatformInformation platform)
        {
            this.mailbox = mailbox;
            isClient = platform.ProcessorConstants.IsClient;
            // Any one of these flags leaves both collections empty. Write then returns
            // InvalidControl and GetTuningControlByID throws for every id.
            if (platform.SystemCompatibilityFlags.HasFlag(SystemCompatibility.IpfNotInstalled)
                || platform.SystemCompatibilityFlags.HasFlag(SystemCompatibility.IpfDisabled)
                || platform.SystemCompatibilityFlags.HasFlag(SystemCompatibility.IpfObsolete)
                || platform.SystemCompatibilityFlags.HasFlag(SystemCompatibility.RebootRequired))
            {
                Log.LogWarning("OC mailbox tuning: the platform framework is not available; no controls");
                return;
            }

            // The ratio keeps no decimals and the two clocks keep two. Each control lists only the
            // value read now.
            ReadOnly(0, OcMailboxAccess.MaxNonTurboRatio, 0);
            ReadOnly(1, OcMailboxAccess.BaseClock, 2);
            ReadOnly(32005, OcMailboxAccess.SocBaseClock, 2);

            if (mailbox.RatioSupported(MailboxDomain.IA_Core))
            {
                var pRatios = Ratios(MailboxDomain.IA_Core);
                // When the Atom domain reports no ratio support, the E-cores are offered the
                // P-core ratio list.
                var eRatios = mailbox.RatioSupported(MailboxDomain.Atom) ? Ratios(MailboxDomain.Atom) : pRatios;
                // The count is capped by both the core count and the id table, so 8 P-cores with a
                // 6-entry table give 6 pairs of controls.
                for (int i = 0; i < platform.NumPhysicalPCores && i < ControlIdHelper.ProcessorCoreRatioLimit.Count; i++)
                {
                    // Per-core fields are consecutive: core i uses the base field plus i.
                    Settable(ControlIdHelper.CoreMaxTurboRatio[i], OcMailboxAccess.PCoreTurboRatioLimits + (uint)i, pRatios, 0);
                    Settable(ControlIdHelper.ProcessorCoreRatioLimit[i], OcMailboxAccess.PCoreRatioLimits + (uint)i, pRatios, 0);
                }

                for (int i = 0; i < platform.NumPhysicalECores && i < ControlIdHelper.EfficientCoreRatioLimits.Count; i++)
                {
                    Settable(ControlIdHelper.EfficientCoreMaxTurboRatio[i], OcMailboxAccess.ECoreTurboRatioLimits + (uint)i, eRatios, 0);
                    Settable(ControlIdHelper.EfficientCoreRatioLimits[i], OcMailboxAccess.ECoreRatioLimits + (uint)i, eRatios, 0);
                }
            }

            if (mailbox.RatioSupported(MailboxDomain.CLR))
            {
                // The ring ratio uses field 0 of the CLR domain's VF group.
                Settable(ControlIdHelper.RingRatioLimit, Vf(MailboxDomain.CLR, 0), Ratios(MailboxDomain.CLR), 0);
            }

            // Override 0 leaves the voltage to the processor; mode 1 makes an override static.
            var overrides = new[] { 0m }.Concat(Enumerable.Range(0, 261).Select(i => 0.5m + 0.005m * i)).ToList();
            // Overrides run from 0.5 to 1.8 (0.5 + 0.005 × 260), plus 0. Offsets are the 1001
            // whole numbers from -500 to 500.
            var offsets = Enumerable.Range(-500, 1001).Select(i => (decimal)i).ToList();
            var modes = new List<decimal> { 0, 1 };
            foreach (var domain in new[] { MailboxDomain.IA_Core, MailboxDomain.CLR })
            {
                // The voltage id set is picked by position: element 0 for IA_Core and element 2
                // for CLR.
                var set = ControlIdHelper.PackageVoltageControls.ElementAt(domain == MailboxDomain.IA_Core ? 0 : 2);
                if (mailbox.VoltageOverrideSupported(domain))
                {
                    // Overrides keep three decimals so that the 0.005 steps survive the rounding
                    // in Read.
                    Settable(set.OverrideId, Vf(domain, 1), overrides, 3);
                    Settable(set.ModeId, Vf(domain, 2), modes, 0);
                }

                // Offset support is checked separately from override support, so a domain may get
                // either group, both or neither.
                if (mailbox.VoltageOffsetSupported(domain))
                {
                    Settable(set.OffsetId, Vf(domain, 3), offsets, 0);
                }
            }
        }

        public bool SuppliesDefaultValue => true;

        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls => tuningControls;

        /// <summary>
        /// Writes the value to the control's field; the broadcast pseudo controls have no field
        /// here and succeed. The result carries the mailbox completion code as a tuning error.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value)
        {
            if (ControlIdHelper.IsBroadcastControl(controlId))
            {
                return new TuningResult(controlId, TuningErrorCode.Success);
            }

            if (!controls.TryGetValue(controlId, out Control control))
            {
                return new TuningResult(controlId, TuningErrorCode.InvalidControl);
            }

            if (!control.Data.Settable)
            {
                return new TuningResult(controlId, TuningErrorCode.ControlNotSettable);
            }

            // This is an exact match with no rounding. A value of 1.2345 is not in the override
            // list, so it is rejected.
            if (!control.Data.SupportedValues.Contains(value))
            {
                return new TuningResult(controlId, TuningErrorCode.InvalidDataToWrite);
            }

            // The raw mailbox return is cast to a completion code and logged, then converted with
            // isClient. The same code can therefore map differently on client and non-client
            // processors.
            var code = (MailboxCompletionCode)mailbox.WriteFormattedMailboxValue(control.FieldId, value);
            Log.LogInformation("OC mailbox tuning: {0} = {1} -> {2}", ControlIdHelper.ControlIdToString(controlId), value, code);
            return new TuningResult(controlId, code.ToTuningErrorCode(isClient));
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            if (!controls.TryGetValue(controlID, out Control control))
            {
                // Unlike Write, an unknown id throws here instead of returning an error code.
                throw new ArgumentOutOfRangeException(nameof(controlID), controlID, "Not an OC mailbox control of this system");
            }

            return Read(control);
        }

        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // Reads the mailbox once per control, so the map shows live values and not the seeded
            // Active values.
            return controls.Values.ToDictionary(c => c.Data.ControlId, Read);
        }

        private decimal Read(Control control)
        {
            // Rounds away from zero: with three decimals, a raw value of 1.2345 becomes 1.235.
            return Math.Round(mailbox.ReadFormattedMailboxValue(control.FieldId), control.Decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// From the minimum ratio to the highest the domain reports it can be overclocked to.
        /// </summary>
        private List<decimal> Ratios(MailboxDomain domain)
        {
            // The highest ratio is the low byte of the domain's capabilities field. A low byte of
            // 55 gives 8 to 55 (48 values); a low byte of 0 gives only [8].
            decimal highest = Math.Max(MinimumRatio, mailbox.ReadMailboxValue(OcMailboxAccess.Capabilities + (byte)domain) & 0xFF);
            return Enumerable.Range((int)MinimumRatio, (int)(highest - MinimumRatio) + 1).Select(r => (decimal)r).ToList();
        }

        private static uint Vf(MailboxDomain domain, uint field)
        {
            // Each domain owns four consecutive VF fields, with 0 ratio, 1 override, 2 mode and 3
            // offset. A domain whose byte value is 2 puts its offset at VfFields + 11.
            return OcMailboxAccess.VfFields + 4u * (byte)domain + field;
        }

        private void ReadOnly(uint controlId, uint fieldId, int decimals)
        {
            Control control = Add(controlId, fieldId, decimals, false, null);
            // Runs after Add because the only supported value is the one Add has just read.
            control.Data.SupportedValues = new List<decimal> { control.Data.Active };
        }

        private void Settable(uint controlId, uint fieldId, List<decimal> supportedValues, int decimals)
        {
            Add(controlId, fieldId, decimals, true, supportedValues);
        }

        private Control Add(uint controlId, uint fieldId, int decimals, bool settable, List<decimal> supportedValues)
        {
            var control = new Control { FieldId = fieldId, Decimals = decimals };
            // This single read sets Active, Default and AtBoot, so all three reflect the mailbox
            // at construction.
            decimal value = Read(control);
            control.Data = new TuningControlData
            {
                ControlId = controlId,
                Settable = settable,
                Active = value,
                Default = value,
                AtBoot = value,
                SupportedValues = supportedValues
            };
            // Indexing a repeated id replaces its map entry, while the list keeps every entry that
            // was added.
            controls[controlId] = control;
            tuningControls.Add(control.Data);
            return control;
        }

        /// <summary>
        /// Pairs a mailbox field and its rounding with the data exposed to callers.
        /// </summary>
        private class Control
        {
            public uint FieldId;
            public int Decimals;
            public TuningControlData Data;
        }
    }
}

/*
 * Builds the list of tunable BIOS knobs from recorded hardware calls and maps control values
 * between display and hardware form. Initialize parses the recorded ACPI GetAvailableControls
 * result. For each control it then combines the recorded SMI ReadValues entries, the live SMI
 * tuning control and validation results into a BctKnob appended to TunableControls.
 * FindHardwareValue, FindDataValue and GetSupportedValueDictionary all look values up in
 * acpiHardwareInit.AvailableControls. Unity calls Initialize after construction because of its
 * InjectionMethod attribute, and the constructor fills the turbo id list that Initialize depends
 * on. DumpControls writes the knobs as a [BIOS] table, and PerformSmiRestart arms
 * restart-on-reboot before rebooting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using Microsoft.Practices.Unity;

using ControlValidation;

namespace BctCore.Models
{
    public class TunableControlsModel : ITunableControlsModel
    {
        /// <summary>
        /// Filled only by Initialize and never cleared, so a second Initialize call appends every
        /// control again.
        /// </summary>
        private readonly List<BctKnob> controlCollection = new List<BctKnob>();

        /// <summary>
        /// Source of each control's supported display/hardware value pairs; Initialize and every
        /// lookup method search its AvailableControls by ControlId.
        /// </summary>
        private readonly IAcpiHwInit acpiHardwareInit;

        /// <summary>
        /// Resolved by the container under the name "Smi"; in Initialize its TuningControls supply
        /// each control's live active value.
        /// </summary>
        private readonly IHardwareAccessDevice smiHardwareAccessDevice;

        private readonly IAcpiHardwareRecording acpiHardwareRecording;

        /// <summary>
        /// Its SmiHardwareRecord may be null; Initialize and GenerateSmiEntryList both check for
        /// that before reading it.
        /// </summary>
        private readonly ISmiHardwareRecording smiHardwareRecording;

        /// <summary>
        /// Read only by ValidateTurboControl, for the lock state, processor family and physical
        /// core count.
        /// </summary>
        private readonly IPlatformInformation platformInfo;

        /// <summary>
        /// Position matters: ValidateTurboControl treats an id's zero-based index here as one less
        /// than the number of cores that id needs.
        /// </summary>
        private readonly List<uint> turboControlList = new List<uint>();

        /// <summary>
        /// Stores the injected services and fills the turbo id list, which must be ready before the
        /// container calls Initialize.
        /// </summary>
        public TunableControlsModel(
            IAcpiHwInit acpiHardwareInit,
            [Dependency("Smi")] IHardwareAccessDevice smiAccessDevice,
            IAcpiHardwareRecording acpiHardwareRecording,
            ISmiHardwareRecording smiRecording,
            IPlatformInformation platInfo)
        {
            Contract.Assert(acpiHardwareInit != null, "acpiHardwareInit parameter must not be null");
            Contract.Assert(smiAccessDevice != null, "SMI hardware access device must not be null");
            Contract.Assert(acpiHardwareRecording != null, "acpiHardwareRecording parameter must not be null");
            Contract.Assert(platInfo != null, "platInfo parameter must not be null");

            this.acpiHardwareInit = acpiHardwareInit;
            this.smiHardwareAccessDevice = smiAccessDevice;
            this.acpiHardwareRecording = acpiHardwareRecording;
            this.smiHardwareRecording = smiRecording;
            this.platformInfo = platInfo;
            this.GetTurboControlList();
        }

        /// <summary>
        /// Returns the model's own list rather than a copy, so changes made by callers also show up
        /// in DumpControls.
        /// </summary>
        public List<BctKnob> TunableControls
        {
            get
            {
                return this.controlCollection;
            }
        }

        /// <summary>
        /// Maps a hardware value to its display value for the control; when the control or the
        /// value is not listed, the hardware value is returned unchanged. Example: if control 5
        /// lists hardware 3 with display 1.5, input 3 gives 1.5 and input 9 gives 9. Duplicates
        /// resolve to the first match.
        /// </summary>
        public decimal FindHardwareValue(uint controlId, uint hardwareValue)
        {
            var control = this.acpiHardwareInit.AvailableControls.FirstOrDefault(p => p.ControlId == controlId);

            if (control != null)
            {
                var val = control.SupportedValues.FirstOrDefault(p => p.HardwareValue == hardwareValue);

                if (val != null)
                {
                    return val.DisplayValue;
                }
            }

            return hardwareValue;
        }

        /// <summary>
        /// Builds a display-to-hardware map for the control, or returns null (not an empty map)
        /// when the control id is unknown. If two settings share a display value, the later one
        /// overwrites the earlier, e.g. (1.5→3) then (1.5→4) leaves 1.5→4.
        /// </summary>
        public Dictionary<decimal, uint> GetSupportedValueDictionary(uint controlId)
        {
            var dict = new Dictionary<decimal, uint>();
            var control = this.acpiHardwareInit.AvailableControls.FirstOrDefault(p => p.ControlId == controlId);

            if (control == null)
            {
                return null;
            }

            foreach (var setting in control.SupportedValues)
            {
                dict[setting.DisplayValue] = setting.HardwareValue;
            }

            return dict;
        }

        /// <summary>
        /// Inverse of FindHardwareValue: returns the hardware value whose display value equals the
        /// given decimal, or 0 when the control or value is missing. A result of 0 therefore cannot
        /// be told apart from a real hardware value of 0. Decimal equality ignores trailing zeros,
        /// so 1.50 matches 1.5.
        /// </summary>
        public uint FindDataValue(uint controlId, decimal value)
        {
            var control = this.acpiHardwareInit.AvailableControls.FirstOrDefault(p => p.ControlId == controlId);

            if (control == null)
            {
                return 0;
            }

            var setting = control.SupportedValues.FirstOrDefault(p => p.DisplayValue == value);

            if (setting == null)
            {
                return 0;
            }

            return setting.HardwareValue;
        }

        /// <summary>
        /// Two separate try blocks keep a failure to set restart-on-reboot from stopping the
        /// reboot. Restart is armed first so it is in place before Reboot is called, and exceptions
        /// are only logged, never rethrown.
        /// </summary>
        public void PerformSmiRestart()
        {
            try
            {
                var manager = IoC.Resolve<IRestartManager>();
                manager.StartOnReboot(true);
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception interacting with restart manager");
            }

            try
            {
                var system = IoC.Resolve<ISystemMethods>();
                system.Reboot();
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception restarting the system");
            }
        }

        /// <summary>
        /// Writes one row per knob under a "[BIOS]" header line; RealtimeActiveValue is always -1
        /// here, and SmiActiveValue is the BIOS active value cast to int.
        /// </summary>
        public string DumpControls()
        {
            var output = new List<BiosDeviceInput>();

            foreach (var control in this.TunableControls)
            {
                var item = new BiosDeviceInput();
                item.Id = control.Id;
                item.Flags = control.Flags;
                item.Default = control.DefaultBiosValue;
                item.MaxData = control.MaxBiosValue;
                item.MinData = control.MinBiosValue;
                item.MinDisplay = control.MinDisplayValue;
                item.MaxDisplay = control.MaxDisplayValue;
                item.Precision = control.Precision;
                item.NumItems = control.ValueCount;
                item.RealtimeActiveValue = -1;
                // In the default unchecked context, an unset ActiveBiosValue of uint.MaxValue
                // becomes -1 after this cast.
                item.SmiActiveValue = (int)control.ActiveBiosValue;

                output.Add(item);
            }

            string result = "[BIOS]\r\n";
            result += TableReader<BiosDeviceInput>.WriteItems(output);

            return result;
        }

        /// <summary>
        /// Builds the knob collection; an exception that escapes the per-control steps ends the
        /// whole loop, and the knobs already added are kept. If the ACPI record cannot be parsed,
        /// no knobs are added and the collection stays empty.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Complex class")]
        [InjectionMethod]
        public void Initialize()
        {
            try
            {
                var acpiHwRecord = this.acpiHardwareRecording.AcpiHardwareRecord;
                Contract.Assert(acpiHwRecord != null, "ACPI hardware record must not be null");

                Log.LogInformation("Retrieving record for GetAvailalableControls call");
                IEnumerable<AcpiControlInfo> controlInfo = null;

                if (this.smiHardwareRecording.SmiHardwareRecord != null)
                {
                    Log.LogInformation("Num records raw: " + this.smiHardwareRecording.SmiHardwareRecord.Count);
                }

                // Parsed once before the loop and reused for every control; it is an empty list
                // when no SMI record is available.
                var smiEntryList = this.GenerateSmiEntryList();

                if (TryParseGetAvailableControls(acpiHwRecord, out controlInfo))
                {
                    foreach (var control in controlInfo)
                    {
                        // uint.MaxValue in both active values and IsValid false mark the knob as
                        // not yet read. DefaultValue is the display form of the BIOS default,
                        // falling back to the raw default when no mapping exists.
                        var knob = new BctKnob
                        {
                            Id = control.Id,
                            Precision = control.Precision,
                            MinDisplayValue = control.MinimumDisplayValue,
                            MaxDisplayValue = control.MaximumDisplayValue,
                            MinBiosValue = control.MinimumBiosValue,
                            MaxBiosValue = control.MaximumBiosValue,
                            ValueCount = control.ValueCount,
                            DefaultBiosValue = control.DefaultValue,
                            DefaultValue = this.FindHardwareValue(control.Id, control.DefaultValue),
                            Flags = control.Flags,
                            ActiveBiosValue = uint.MaxValue,
                            ActiveValue = uint.MaxValue,
                            IsValid = false
                        };

                        Log.LogInformation("Control " + control.Id + ": ValueCount = " + control.ValueCount + " Default = " + control.DefaultValue);

                        TuningControlData tunController = null;

                        try
                        {
                            // If enumerating the device's tuning controls throws, the control is
                            // skipped through continue: no knob is added and SetupErrors never
                            // runs for it.
                            tunController = this.smiHardwareAccessDevice.TuningControls.FirstOrDefault(
                                v => v.ControlId == control.Id);
                        }
                        catch (Exception ex)
                        {
                            Log.LogError(ex, "Exception acquiring device via SMI for id: " + control.Id);
                            continue;
                        }

                        // ActiveBiosValue is taken only when exactly one SMI entry has this id;
                        // with zero entries, or for example two, it stays uint.MaxValue.
                        if (smiEntryList.Count(p => p.ControlId == control.Id) == 1)
                        {
                            knob.ActiveBiosValue = smiEntryList.FirstOrDefault(p => p.ControlId == control.Id).SettingValue;
                        }

                        if (tunController != null)
                        {
                            knob.ActiveValue = tunController.Active;
                            // IsValid comes only from BiosValidation on the live tuning control;
                            // knobs without one keep IsValid false.
                            knob.IsValid = BiosValidation.ValidateControl(tunController).IsValid;
                        }
                        else
                        {
                            // Without a live tuning control, the number of SMI entries picks the
                            // error. Exactly one gives ControlNotFoundInBiosError, while zero or
                            // several give IncorrectNumberOfControlsInBiosError with the count,
                            // e.g. "contained 0 entries".
                            int entryCount = smiEntryList.Count(p => p.ControlId == control.Id);

                            if (entryCount == 1)
                            {
                                ControlValidationManager.Add(control.Id, ValidationErrorType.ControlNotFoundInBiosError, "The SMI request for this control returned a value that was out of the supported value range.");
                            }
                            else
                            {
                                var msg = string.Format("The SMI request contained {0} entries for this control.", entryCount);

                                ControlValidationManager.Add(control.Id, ValidationErrorType.IncorrectNumberOfControlsInBiosError, msg);
                            }

                            knob.ActiveValue = uint.MaxValue;

                            Log.LogError("No SMI Tuning control found for control: " + control.Id);
                        }

                        var accessControl = this.acpiHardwareInit.AvailableControls.FirstOrDefault(v => v.ControlId == control.Id);
                        if (accessControl != null && accessControl.SupportedValues != null)
                        {
                            // Only display values are kept; Select is deferred, so the sequence is
                            // evaluated from the control's SupportedValues each time it is
                            // enumerated.
                            knob.SupportedValues = accessControl.SupportedValues.Select(v => v.DisplayValue);
                        }

                        if (this.turboControlList.Contains(knob.Id))
                        {
                            // Turbo validation adds its results to ControlValidationManager, so it
                            // has to run before SetupErrors copies them onto the knob.
                            this.ValidateTurboControl(knob.Id);
                        }

                        // Must follow every ControlValidationManager.Add for this id in this pass,
                        // or those results would be missing from the knob.
                        SetupErrors(knob);
                        controlCollection.Add(knob);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception initializing tunable controls model");
            }
        }

        /// <summary>
        /// Uses only the first recorded GetAvailableControls call. It returns false with
        /// controlInfo null when there is no such record, when the record holds a thrown exception,
        /// or when deserializing its return value throws.
        /// </summary>
        private static bool TryParseGetAvailableControls(
            IEnumerable<AcpiMethodCallRecord> acpiHwRecord, out IEnumerable<AcpiControlInfo> controlInfo)
        {
            Contract.Assert(acpiHwRecord != null, "acpiHwRecord parameter must not be null");
            controlInfo = null;

            var getAvailableControlsCall = acpiHwRecord.FirstOrDefault(
                v => v.MethodCall == AcpiMethodCallType.GetAvailableControls);
            if (getAvailableControlsCall == null)
            {
                Log.LogWarning("There are no records for ACPI calls to GetAvailableControls");
                return false;
            }

            if (getAvailableControlsCall.ExceptionThrown != null)
            {
                Log.LogWarning("The record for the ACPI GetAvailableControls indicates it failed");
                return false;
            }

            try
            {
                controlInfo =
                    AcpiHardwareSerialization.FromGetAvailableControls(
                        getAvailableControlsCall.ReturnValue);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to parse GetAvailableControls record");
                Log.LogWarning(ex);
                controlInfo = null;
                return false;
            }

            return true;
        }

        private static void SetupErrors(BctKnob knob)
        {
            // Copies every result ControlValidationManager holds for this id, whenever it was
            // added, and writes each description to trace output.
            var validationList = ControlValidationManager.ValidationResults.Where(p => p.Id == knob.Id).ToList();

            validationList.ForEach((p) => knob.ValidationResults.Add(p));

            if (validationList.Count > 0)
            {
                validationList.ForEach(p => System.Diagnostics.Trace.WriteLine(p.Description));
            }
        }

        /// <summary>
        /// Uses only the first ReadValues record. It returns an empty list, not null, when there is
        /// no SMI record, no ReadValues data, or reading and parsing throw, in which case the
        /// exception is logged.
        /// </summary>
        private List<SmiSettingEntry> GenerateSmiEntryList()
        {
            List<SmiSettingEntry> dataList = new List<SmiSettingEntry>();

            if (this.smiHardwareRecording.SmiHardwareRecord != null)
            {
                try
                {
                    var readCall = this.smiHardwareRecording.SmiHardwareRecord.FirstOrDefault(p => p.MethodCall == SmiMethodCallType.ReadValues);

                    if (readCall.DataValue != null)
                    {
                        dataList = SmiHardwareSerialization.FromReadValues(readCall.DataValue).ToList();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception creating SMI entry list");
                }
            }

            return dataList;
        }

        /// <summary>
        /// List order sets the core requirement: the id at index 0 needs 1 core, and the id at
        /// index 7 needs 8.
        /// </summary>
        private void GetTurboControlList()
        {
            this.turboControlList.Add(29);
            this.turboControlList.Add(30);
            this.turboControlList.Add(31);
            this.turboControlList.Add(32);
            this.turboControlList.Add(42);
            this.turboControlList.Add(43);
            this.turboControlList.Add(96);
            this.turboControlList.Add(97);
        }

        // Validates that the specified Turbo control is supported for the current system.
        private void ValidateTurboControl(uint controlId)
        {
            // This is to prevent locked pre-SNB CPUs from being overclocked. Any new lockable platforms
            // in the future that do not use SNB-level security will need to change this code.
            if ((!platformInfo.IsUnlockedPart) && (platformInfo.ProcessorFamily < ProcessorFamily.Sandybridge))
            {
                // Locked parts of a family earlier than Sandybridge get the unsupported error and
                // return, so the core-count check below is skipped for them.
                ControlValidationManager.Add(controlId, ValidationErrorType.ControlNotSupportedError,
                                             "Turbo ratio limit controls are unsupported on locked parts.");
                return;
            }

            // Make sure the user isn't trying to set a turbo bin for a core that doesn't exist
            int i = this.turboControlList.IndexOf(controlId);
            // Index i needs i + 1 cores. Example: id 96 is at index 6, so a 4-core processor (4 <
            // 7) gets the error and an 8-core one does not. Ids reach this method only after a
            // Contains check, so IndexOf never returns -1 here.
            if (this.platformInfo.NumPhysicalCpuCores < i + 1)
            {
                ControlValidationManager.Add(controlId, ValidationErrorType.ControlNotSupportedError,
                                             "This Turbo Ratio Limit is unsupported for the current processor's core count.");
            }
        }
    }
}

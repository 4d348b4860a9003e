/*
 * Keeps the list of SMI controls and moves their settings to and from the hardware. Initialize is
 * marked for Unity to call after construction. It copies the service's driver records into
 * SmiRecords, then builds one SmiItem for each entry of the recorded Init call, taking supported,
 * default and active values from the matching ACPI control. Callers then set ProposedValue on
 * items. WriteChanges serializes only the items whose proposed hardware value differs from
 * ActiveBiosValue and sends them through the SMI service, and GetWritePreview returns the same
 * buffer without sending it. RefreshValues reads the settings back and resets each item's active
 * and proposed values.
 */
namespace BctCore.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Represents a model containing information about the SMI
    /// </summary>
    public class SmiModel : ISmiModel
    {
        /// <summary>
        /// The SMI hardware recording logic layer
        /// </summary>
        private ISmiHardwareRecording smiHardwareRecording;

        /// <summary>
        /// The SMI hardware service (WBEM driver) logic layer
        /// </summary>
        private ISmiHardwareService smiHardwareService;

        /// <summary>
        /// The ACPI initialization object
        /// </summary>
        private IAcpiHwInit acpiHardwareInit;

        /// <summary>
        /// The system logger
        /// </summary>
        private ISystemLog systemLog;

        /// <summary>
        /// The list of SMI items
        /// </summary>
        private List<SmiItem> smiItems = new List<SmiItem>();

        /// <summary>
        /// Initializes a new instance of the SmiModel class.
        /// </summary>
        /// <param name="acpiHardwareInit">ACPI hardware init object</param>
        /// <param name="smiHardwareAccessDev">Smi hardware access device</param>
        /// <param name="smiHardwareService">SMI hardware service</param>
        /// <param name="smiHardwareRecording">SMI hardware recording</param>
        /// <param name="systemLog">System logger object</param>
        public SmiModel(IAcpiHwInit acpiHardwareInit, [Dependency("Smi")] IHardwareAccessDevice smiHardwareAccessDev, ISmiHardwareService smiHardwareService, ISmiHardwareRecording smiHardwareRecording, ISystemLog systemLog)
        {
            Contract.Assert(smiHardwareRecording != null, "smiHardwareRecording parameter must not be null");
            Contract.Assert(acpiHardwareInit != null, "acpiHardwareInit parameter must not be null");
            Contract.Assert(smiHardwareService != null, "smiHardwareService parameter must not be null");
            Contract.Assert(smiHardwareAccessDev != null, "smiHardwareAccessDev parameter must not be null");
            Contract.Assert(systemLog != null, "systemLog parameter must not be null");

            this.smiHardwareService = smiHardwareService;
            this.smiHardwareRecording = smiHardwareRecording;
            this.acpiHardwareInit = acpiHardwareInit;
            this.systemLog = systemLog;
        }

        /// <summary>
        /// SmiRecords stays null until Initialize runs, and each run replaces it with a new list.
        /// </summary>
        public List<SmiRecord> SmiRecords
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes callers make to the items, such as setting
        /// ProposedValue, are what WriteChanges and GetWritePreview read.
        /// </summary>
        public List<SmiItem> SmiItems
        {
            get
            {
                return this.smiItems;
            }
        }

        /// <summary>
        /// Sends one control and value straight away, behind the BIOS setting header like a batch
        /// of one. It skips the proposed/active comparison and leaves the matching item's
        /// ActiveBiosValue unchanged.
        /// </summary>
        public void WriteDirectChange(uint id, uint value)
        {
            List<SmiSettingEntry> writeBuffer = new List<SmiSettingEntry>() { new SmiSettingEntry() { ControlId = id, SettingValue = value } };
            byte[] readBuffer = SmiHardwareSerialization.ToReadValues(SmiHardwareSerialization.GetBiosSettingHeader(), writeBuffer);
            this.smiHardwareService.WriteValues(readBuffer);
        }

        public void WriteChanges()
        {
            // Nothing is sent unless some item has a changed proposal; items with a null
            // ProposedValue are never written. For example, an item with ActiveBiosValue 3 and
            // proposed HardwareValue 5 is sent as its Id with 5, while one with both at 3 is left
            // out. ActiveBiosValue is not updated here, so the same entries are sent again until
            // RefreshValues runs.
            if (this.smiItems.Count(v => v.ProposedValue != null && v.ProposedValue.HardwareValue != v.ActiveBiosValue) > 0)
            {
                IEnumerable<SmiSettingEntry> entries = this.smiItems.Where(v => v.ProposedValue != null && v.ProposedValue.HardwareValue != v.ActiveBiosValue)
                    .Select(t => new SmiSettingEntry() { ControlId = t.Id, SettingValue = t.ProposedValue.HardwareValue });

                byte[] readBuffer = SmiHardwareSerialization.ToReadValues(SmiHardwareSerialization.GetBiosSettingHeader(), entries);
                this.smiHardwareService.WriteValues(readBuffer);
            }
        }

        public byte[] GetWritePreview()
        {
            // Stays null, rather than an empty array, when no item has a changed proposal;
            // otherwise it holds the same bytes WriteChanges would send.
            byte[] readBuffer = null;

            if (this.smiItems.Count(v => v.ProposedValue != null && v.ProposedValue.HardwareValue != v.ActiveBiosValue) > 0)
            {
                IEnumerable<SmiSettingEntry> entries = this.smiItems.Where(v => v.ProposedValue != null && v.ProposedValue.HardwareValue != v.ActiveBiosValue)
                    .Select(t => new SmiSettingEntry() { ControlId = t.Id, SettingValue = t.ProposedValue.HardwareValue });

                readBuffer = SmiHardwareSerialization.ToReadValues(SmiHardwareSerialization.GetBiosSettingHeader(), entries);
            }

            return readBuffer;
        }

        public Dictionary<uint, uint> RefreshValues()
        {
            // Collects every control id and value the service reports, including ids that have no
            // SmiItem.
            Dictionary<uint, uint> refreshedData = new Dictionary<uint, uint>();

            byte[] readBuffer = this.smiHardwareService.ReadValues();
            IEnumerable<SmiSettingEntry> entries = SmiHardwareSerialization.FromReadValues(readBuffer);

            foreach (var entry in entries)
            {
                try
                {
                    // Dictionary.Add throws on a repeated control id. The catch logs it and skips
                    // the rest of that entry, so the item keeps the value from the first
                    // occurrence.
                    refreshedData.Add(entry.ControlId, entry.SettingValue);

                    SmiItem returnedItem = this.smiItems.FirstOrDefault(p => p.Id == entry.ControlId);

                    if (returnedItem != null)
                    {
                        returnedItem.ActiveBiosValue = entry.SettingValue;
                        // ProposedValue is reset to the supported setting that matches the read
                        // value, which discards any unsaved proposal; it becomes null when no
                        // supported setting matches.
                        returnedItem.ProposedValue = returnedItem.SupportedValues.FirstOrDefault(p => p.HardwareValue == entry.SettingValue);
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception refreshing BCT Values");
                }
            }

            return refreshedData;
        }

        [InjectionMethod]
        public void Initialize()
        {
            SmiMethodCallRecord initMethodRecord;

            Contract.Assert(this.smiHardwareRecording.SmiHardwareRecord != null, "SMI hardware record must not be null");
            Contract.Assert(this.acpiHardwareInit.AvailableControls != null, "ACPI hardware init controls list must not be null");

            // SmiRecords is replaced on every call, but smiItems is appended to, so a second call
            // adds each control again.
            this.SmiRecords = new List<SmiRecord>();

            foreach (SmiDriverRecord record in this.smiHardwareService.HardwareRecords)
            {
                SmiRecord newRecord = new SmiRecord
                {
                    SmiPortValue = record.SmiPortValue,
                    ControlCode = record.ControlCode,
                    ErrorCode = record.ErrorCode,
                    InputData = record.InputData,
                    OutputData = record.OutputData,
                    ReturnValue = record.ReturnValue
                };

                this.SmiRecords.Add(newRecord);
            }

            // Only the first recorded Init call is used. Without one, or when it has no data, no
            // item is added.
            initMethodRecord = this.smiHardwareRecording.SmiHardwareRecord.FirstOrDefault( v => v.MethodCall == SmiMethodCallType.Init );
            if (initMethodRecord != null && initMethodRecord.DataValue != null)
            {
                IEnumerable<SmiSettingEntry> entries = SmiHardwareSerialization.FromReadValues(initMethodRecord.DataValue);
                foreach (SmiSettingEntry entry in entries)
                {
                    // Now need to check the ACPI initialization records to find out what this control supports
                    var acpiDetail = this.acpiHardwareInit.AvailableControls.FirstOrDefault(v => v.ControlId == entry.ControlId);

                    // This gets returned for each control
                    SmiItem activeItem = new SmiItem()
                    {
                        Id = entry.ControlId,
                        ActiveBiosValue = entry.SettingValue
                    };

                    // Without a matching ACPI control the item keeps only Id and ActiveBiosValue.
                    // SupportedValues, the defaults, the display values and ProposedValue stay
                    // null, so WriteChanges never sends it.
                    if (acpiDetail != null)
                    {
                        activeItem.DefaultBiosValue = acpiDetail.DefaultBiosValue;
                        activeItem.SupportedValues = acpiDetail.SupportedValues.ToList();

                        // Display values are looked up by hardware value. For example, a default
                        // of 2 takes the DisplayValue of the supported entry whose HardwareValue
                        // is 2, and stays null if there is none.
                        var defaultACPI = acpiDetail.SupportedValues.FirstOrDefault(v => v.HardwareValue == acpiDetail.DefaultBiosValue);
                        var activeACPI = acpiDetail.SupportedValues.FirstOrDefault(v => v.HardwareValue == entry.SettingValue);

                        if (defaultACPI != null)
                        {
                            activeItem.DefaultDisplayValue = defaultACPI.DisplayValue;
                        }

                        if (activeACPI != null)
                        {
                            activeItem.ActiveDisplayValue = activeACPI.DisplayValue;
                            // ProposedValue starts as the active setting, so a fresh item counts
                            // as unchanged. When the active value matches no supported entry,
                            // ProposedValue stays null, a warning is logged, and WriteChanges
                            // skips the control until a value is proposed.
                            activeItem.ProposedValue = activeACPI;
                        }
                        else
                        {
                            // The value is shown as eight hex digits; for example, 10 appears as
                            // 0x0000000A.
                            this.systemLog.LogSystemMessage(StatusType.Warn, string.Format("Could not identify value of ACPI control {0}: no matching supported value for data of 0x{1:X8}", ControlIdHelper.ControlIdToString(entry.ControlId), entry.SettingValue));
                        }
                    }
                    else
                    {
                        this.systemLog.LogSystemMessage(
                            StatusType.Warn,
                            string.Format(
                                "Could not get ACPI control information for control {0}: this control does not appear in the ACPI initialization controls collection",
                                ControlIdHelper.ControlIdToString(entry.ControlId)));
                    }

                    // Items are added whether or not ACPI details were found, in the order of the
                    // Init data.
                    this.smiItems.Add(activeItem);
                }
            }
        }
    }
}

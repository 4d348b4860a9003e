namespace Intel.Overclocking.SDK.Profile
{
    using System;
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// How a control is shown and changed.
    /// </summary>
    public enum ControlType
    {
        Range, ReadOnly, YesNo, Checkbox, ThreeWayToggle, DiscreteRange, DiscreteMulti, DiscreteText,
        DriveRange, DriveThreeWayToggle, DriveYesNo, DriveComposite, MemoryTiming, RealTimeMemory,
        ActiveCoreTileGroup, PerCore, PerCoreSelector, Xmp, ThermalControl, DYNAMIC_ADDITIVE,
        xtcOCLockBins, xtcPlatformOcSupportedStatus, xtcMemoryMrcProfileCtrl, xtcTdpMaxProcessorBinLimitsControl,

        // The compound controls ManualTuningManager makes, under the names that
        // ControlViewModelFactory reads for their view models.
        xtcMemoryCompoundCtrl = MemoryTiming, xtcRealTimeMemoryTimingsMultipleTableCtrl = RealTimeMemory,
        xtcIOModeGridControl = DriveComposite, xtcPerCoreMaxTurboRatioLimit = PerCore,
        xtcCoreVMaxTurboRatioLimit = ActiveCoreTileGroup, xtcMemoryMrcCtrl = Xmp
    }

    /// <summary>
    /// A control's value with its text. Two values are equal when their Value is.
    /// </summary>
    public class TuningValue
    {
        public TuningValue()
        {
        }

        public TuningValue(TuningValue other)
        {
            Value = other.Value;
            Display = other.Display;
            RawValue = other.RawValue;
        }

        public decimal Value { get; set; }

        public string Display { get; set; }

        /// <summary>
        /// The value as the service holds it.
        /// </summary>
        public decimal RawValue { get; set; }

        public static bool operator ==(TuningValue x, TuningValue y)
        {
            return ReferenceEquals(x, y) || (!ReferenceEquals(x, null) && x.Equals(y));
        }

        public static bool operator !=(TuningValue x, TuningValue y)
        {
            return !(x == y);
        }

        public override bool Equals(object obj)
        {
            return obj is TuningValue other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }

    /// <summary>
    /// One control's value in a change list or a profile. Items order by control id as
    /// TuningControl orders its Id, so a sorted change list pairs up with the sorted controls.
    /// </summary>
    public struct TuningItem : IComparable<TuningItem>
    {
        public TuningItem(string controlId, TuningValue proposedValue, bool isEnabled, bool isRebootRequired = false)
        {
            ControlId = controlId;
            ProposedValue = proposedValue;
            IsEnabled = isEnabled;
            IsRebootRequired = isRebootRequired;
        }

        public string ControlId { get; set; }

        public TuningValue ProposedValue { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsRebootRequired { get; set; }

        public int CompareTo(TuningItem other)
        {
            return TuningControl.CompareIds(ControlId, other.ControlId);
        }
    }

    public class XtuTuningChangeList
    {
        public List<TuningItem> ProposedValues { get; set; } = new List<TuningItem>();

        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// A descriptive item of the system a profile was made on.
    /// </summary>
    public class SystemHardwareItem
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Category { get; set; }

        public string Id { get; set; }
    }

    /// <summary>
    /// A saved set of control values (TuningProfile) with the controls they belong to and what the
    /// system scored and reached with them.
    /// </summary>
    public class XtuTuningProfile
    {
        public string ProfileId { get; set; }

        public string ProfileName { get; set; }

        public XtuTuningChangeList TuningProfile { get; set; } = new XtuTuningChangeList();

        public List<TuningControl> Controls { get; set; } = new List<TuningControl>();

        public List<SystemHardwareItem> Hardware { get; set; } = new List<SystemHardwareItem>();

        public string BenchmarkScore { get; set; }

        public string BenchmarkVersion { get; set; }

        public string MaxPcoreFrequency { get; set; }

        public string MaxEcoreFrequency { get; set; }

        public string HighestCPUTemperature { get; set; }

        public bool IsUserVisible { get; set; }

        /// <summary>
        /// Set on a profile that is not stored and so cannot be changed: the default profile.
        /// </summary>
        public bool IsReadOnly { get; set; }

        public bool PreventExport { get; set; }

        public bool OverclockingRestricted { get; set; }

        public bool EngineeringSample { get; set; }

        public bool PowerSourceChange { get; set; }

        public bool PowerPlanChange { get; set; }

        public int DisplayOrder { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }
    }
    /// <summary>
    /// How an import of a profile file ended. The file is plain XML, so DecryptionError and
    /// InvalidStreamFormat are not reached; UnlockFailed, EistEnableFailed, TurboEnableFailed
    /// and DifferentArch are checks this library does not make.
    /// </summary>
    public enum ImportState
    {
        Imported, Canceled, DifferentArch, InvalidFileFormat, UnlockFailed, EistEnableFailed, TurboEnableFailed,
        NotSupported, DecryptionError, InvalidStreamFormat, InvalidFileType, ReservedProfileNameError, ProfileNameExists
    }

    public enum ExportState
    {
        Succeeded, ProfileNotFound, WriteFailed
    }

    /// <summary>
    /// Where a profile goes to or comes from, beyond this machine.
    /// </summary>
    public enum CommunityMode
    {
        CompareOnline, Import, Export, Upload
    }

    /// <summary>
    /// A control as an import resolution shows it: its possible values in the GUI's units
    /// (volts for controls in mV), as the values it is compared with are converted.
    /// </summary>
    public class TuningControlItem : TuningControl
    {
    }

    /// <summary>
    /// A control whose imported value was out of its range, and the value taken instead.
    /// </summary>
    public class ImportResolutionItem
    {
        public TuningControlItem Control { get; set; }

        public TuningValue ProposedValue { get; set; }
    }

    public class ImportedControlList
    {
        public List<ImportResolutionItem> ModifiedImportResolutionItems { get; } = new List<ImportResolutionItem>();
    }
}

namespace PerfTuneCommon.DataClasses
{
    using System;
    using System.Collections.Generic;
    using Intel.Overclocking.SDK.Profile;

    /// <summary>
    /// A tuning control as the GUI and profiles hold it, its values in the GUI's units. It lives
    /// here with the profile types it and XtuTuningProfile use, so that PerfTuneCommon builds on
    /// this assembly without a cycle. Controls order by numeric id, as the service lists them;
    /// ids that are not numbers come after those that are.
    /// </summary>
    public class TuningControl : IComparable<TuningControl>, PerfTuneCommon.Interfaces.ISortableItem
    {
        public TuningControl()
        {
        }

        /// <summary>
        /// A copy with the same values; the value objects and lists are shared, and handlers of
        /// OnUpdateValues are not copied.
        /// </summary>
        public TuningControl(TuningControl other)
        {
            foreach (System.Reflection.PropertyInfo property in typeof(TuningControl).GetProperties())
            {
                if (property.CanWrite)
                {
                    property.SetValue(this, property.GetValue(other));
                }
            }
        }

        /// <summary>
        /// Raised by NotifyValuesUpdated once the values have been refreshed from the service.
        /// </summary>
        public event EventHandler OnUpdateValues;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public string Units { get; set; }

        /// <summary>
        /// Comma-separated names of the values, for controls that show names.
        /// </summary>
        public string Enumeration { get; set; }

        public decimal Ratio { get; set; }

        public uint TrailLength { get; set; }

        public ControlType ControlType { get; set; }

        public int TuningOrder { get; set; }

        public TuningValue ActiveValue { get; set; }

        public TuningValue ProposedValue { get; set; }

        public TuningValue BootValue { get; set; }

        public TuningValue DefaultValue { get; set; }

        public List<TuningValue> PossibleValues { get; set; }

        public bool IsSettable { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsRebootRequired { get; set; }

        public bool IsDisplayedInDap { get; set; }

        public bool ShowDisabled { get; set; }

        public bool IsFavoredCore { get; set; }

        /// <summary>
        /// Lowering this control's voltage may be refused while under-volt protection is on.
        /// </summary>
        public bool IsUndervoltProtected { get; set; }

        private readonly string[] categoryLevels = new string[4];

        /// <summary>
        /// Where the GUI shows the control: its category and up to three levels below it. Unless
        /// set, they are the levels of Category ("Processor.Turbo.Ratios" is Processor, Turbo,
        /// Ratios), as XtuMetadata's categoryPath gives it.
        /// </summary>
        public string PrimaryCategory
        {
            get { return CategoryLevel(0); }
            set { categoryLevels[0] = value; }
        }

        public string SubCategory1
        {
            get { return CategoryLevel(1); }
            set { categoryLevels[1] = value; }
        }

        public string SubCategory2
        {
            get { return CategoryLevel(2); }
            set { categoryLevels[2] = value; }
        }

        public string SubCategory3
        {
            get { return CategoryLevel(3); }
            set { categoryLevels[3] = value; }
        }

        public int SortOrder { get; set; }

        public string FormatString { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Comma-separated ids of the controls that go with this one.
        /// </summary>
        public string RelatedControls { get; set; }

        /// <summary>
        /// Comma-separated names of the fans that go with this control.
        /// </summary>
        public string RelatedFans { get; set; }

        public bool IsLockedPart { get; set; }

        /// <summary>
        /// A control the GUI makes to show several others together; the service does not know it.
        /// </summary>
        public bool IsCompoundControl { get; set; }

        public bool Hidden { get; set; }

        public bool AllowForceReboot { get; set; }

        /// <summary>
        /// The active value when the GUI first read the control.
        /// </summary>
        public TuningValue SessionStartValue { get; set; }

        private string CategoryLevel(int level)
        {
            string[] path = (Category ?? string.Empty).Split('.');
            return categoryLevels[level] ?? (level < path.Length && path[level].Length > 0 ? path[level] : null);
        }

        /// <summary>
        /// The lowest possible value in the current culture, or empty when there is none.
        /// </summary>
        public string GetMinPossibleValue()
        {
            return PossibleValues != null && PossibleValues.Count > 0 ? PossibleValues[0].Value.ToString() : string.Empty;
        }

        public void NotifyValuesUpdated()
        {
            OnUpdateValues?.Invoke(this, EventArgs.Empty);
        }

        public int CompareTo(TuningControl other)
        {
            return other == null ? 1 : CompareIds(Id, other.Id);
        }

        internal static int CompareIds(string first, string second)
        {
            bool numeric = uint.TryParse(first, out uint id);
            bool otherNumeric = uint.TryParse(second, out uint otherId);
            if (numeric && otherNumeric)
            {
                return id.CompareTo(otherId);
            }

            return numeric != otherNumeric ? (numeric ? -1 : 1) : string.CompareOrdinal(first, second);
        }
    }
}

namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// An item the GUI lets the user order: monitors, trend lines and controls. It lives here,
    /// with TuningControl, so that TuningControl can be one.
    /// </summary>
    public interface ISortableItem
    {
        string Id { get; }

        int SortOrder { get; set; }
    }
}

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
        xtcMemoryCompoundCtrl, xtcRealTimeMemoryTimingsMultipleTableCtrl, xtcIOModeGridControl, xtcPerCoreMaxTurboRatioLimit,
        xtcCoreVMaxTurboRatioLimit, xtcMemoryMrcCtrl, xtcOCLockBins, xtcPlatformOcSupportedStatus, xtcMemoryMrcProfileCtrl,
        xtcTdpMaxProcessorBinLimitsControl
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
    /// One control's value in a change list or a profile.
    /// </summary>
    public struct TuningItem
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
}

namespace PerfTuneCommon.DataClasses
{
    using Intel.Overclocking.SDK.Profile;

    /// <summary>
    /// A tuning control as a profile holds it. It lives here with the profile types it and
    /// XtuTuningProfile use, so that PerfTuneCommon builds on this assembly without a cycle.
    /// </summary>
    public class TuningControl
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Category { get; set; }

        public string Units { get; set; }

        public uint TrailLength { get; set; }

        public TuningValue ProposedValue { get; set; }

        public bool IsSettable { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsRebootRequired { get; set; }
    }
}

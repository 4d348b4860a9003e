using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;

namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// One item of the system's description, such as the processor's brand string.
    /// </summary>
    public class ComponentInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Value { get; set; }

        public string Category { get; set; }

        public int InstanceId { get; set; }
    }

    /// <summary>
    /// A stress test the system offers; Id is what StartTest takes.
    /// </summary>
    public class StressTest
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Where the stress test stands. NotRunning is the default: a state the model does not map
    /// ends the GUI's wait for the test.
    /// </summary>
    public enum StressTestStatus
    {
        NotRunning,
        Waiting,
        Running,
        Done,
        Complete,
        Stopped,
        Error
    }

    public class StressTestProgress
    {
        public StressTestStatus Status { get; set; }

        public bool Passed { get; set; }

        public double PercentComplete { get; set; }

        public bool ThrottlingDetected { get; set; }

        public List<ThrottleEvent> ThrottleEvents { get; set; }
    }

    /// <summary>
    /// A monitor as the GUI shows it: what it measures, its last value, and the lowest, highest
    /// and average value of those it was given.
    /// </summary>
    public class BasicMonitor : PerfTuneCommon.Interfaces.ISortableItem
    {
        private decimal total;
        private int count;

        public delegate void ValueChangedHandler(string id);

        public delegate void DisplayChangedHandler(object sender, string monitorId);

        /// <summary>
        /// Raised by UpdateDisplay when how the monitor is shown has changed.
        /// </summary>
        public event DisplayChangedHandler DisplayChanged;

        public int SortOrder { get; set; }

        public bool Visible { get; set; }

        /// <summary>
        /// True once the monitor has been given a value.
        /// </summary>
        public bool MonitorIsReady { get; private set; }

        public event ValueChangedHandler OnValueUpdated;

        public event ValueChangedHandler OnMinimumRecordedValueChanged;

        public event ValueChangedHandler OnMaximumRecordedValueChanged;

        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Units { get; set; }

        public string FormatString { get; set; }

        public decimal Minimum { get; set; }

        public decimal Maximum { get; set; }

        public decimal Value { get; private set; }

        public decimal MinimumRecordedValue { get; private set; }

        public decimal MaximumRecordedValue { get; private set; }

        public decimal AverageValue
        {
            get { return count == 0 ? 0 : total / count; }
        }

        /// <summary>
        /// Takes a polled value and raises OnValueUpdated, and the recorded-value events when it
        /// is a new lowest or highest.
        /// </summary>
        /// <summary>
        /// Starts recording the lowest, highest and average value anew.
        /// </summary>
        public void Start()
        {
            Reset();
        }

        /// <summary>
        /// Forgets the recorded values; the last value stays.
        /// </summary>
        public void Reset()
        {
            total = 0;
            count = 0;
            MinimumRecordedValue = 0;
            MaximumRecordedValue = 0;
        }

        public void UpdateDisplay()
        {
            DisplayChanged?.Invoke(this, Id);
        }

        public void UpdateValue(decimal value)
        {
            MonitorIsReady = true;
            bool lowest = count == 0 || value < MinimumRecordedValue;
            bool highest = count == 0 || value > MaximumRecordedValue;
            Value = value;
            total += value;
            count++;
            if (lowest)
            {
                MinimumRecordedValue = value;
                OnMinimumRecordedValueChanged?.Invoke(Id);
            }

            if (highest)
            {
                MaximumRecordedValue = value;
                OnMaximumRecordedValueChanged?.Invoke(Id);
            }

            OnValueUpdated?.Invoke(Id);
        }
    }

    public class ProfileHelperMethods
    {
        public static ProfileHelperMethods Instance { get; } = new ProfileHelperMethods();

        /// <summary>
        /// The voltage offsets, which the service holds in mV and the GUI shows in V; the same ids
        /// as Xtu3PerfTuneModel scales.
        /// </summary>
        private static readonly uint[] VoltageOffsetControls = { 34, 79, 83, 85, 112, 10003, 32003 };

        /// <summary>
        /// A control's value as the GUI shows it. RawValue keeps the value given. With
        /// fromService a voltage offset in mV becomes volts (-50 gives -0.05, shown "-0.050 V"),
        /// the disabled marker excepted; any other value is kept. Display is the entry of the
        /// comma-separated enumeration at the value when there is one, else the value with
        /// trailLength decimals and the units. The ratio changes nothing here.
        /// </summary>
        public static TuningValue CreateTuningValue(uint id, decimal value, string units, string enumeration, decimal ratio, uint trailLength, bool fromService = false)
        {
            TuningValue result = new TuningValue { Value = value, RawValue = value };
            if (fromService && VoltageOffsetControls.Contains(id) && value < Constants.TuningControlDisabledValue)
            {
                result.Value = value / 1000;
                units = "V";
                trailLength = 3;
            }

            string[] labels = string.IsNullOrEmpty(enumeration) ? new string[0] : enumeration.Split(',');
            result.Display = result.Value >= 0 && result.Value < labels.Length
                ? labels[(int)result.Value].Trim()
                : result.Value.ToString("F" + trailLength, CultureInfo.CurrentCulture) + (string.IsNullOrEmpty(units) ? string.Empty : " " + units);
            return result;
        }
    }

    /// <summary>
    /// A category of tuning controls, as the manual view and the DAP panel group them.
    /// </summary>
    public class TuningCategory
    {
        public delegate void ReOrderHandler(object sender, EventArgs e);

        public event ReOrderHandler OnReOrder;

        public string Id { get; set; }

        public string DisplayName { get; set; }

        public int Order { get; set; }

        public List<TuningControl> Controls { get; set; } = new List<TuningControl>();
    }
}

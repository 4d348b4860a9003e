/*
 * Turns readings from a BasicMonitor into properties that a LiveCharts Gauge binds to. The
 * constructor subscribes to the monitor's value updates. Each update goes through ActiveValue,
 * which rounds the reading and rebuilds the text that FormatGaugeLabel returns as the gauge label.
 * An optional second monitor, attached with SetThrottleMonitor, switches the gauge fill between
 * the normal colour and the throttle colour, both taken from application resources. The gauge is
 * known only after the view calls UiLoaded, so a throttle reading of 1 before that leaves the
 * colour alone.
 */
using IntelOverclockingSDK.Common;
using BravaRex.Core;
using LiveCharts.Wpf;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System;
using System.Windows;
using System.Windows.Media;

namespace PerfTune.ViewModels
{
    public class GaugeMonitorViewModel : ViewModelBase<GaugeMonitorViewModel>
    {
        private Gauge _gauge;
        private BasicMonitor _monitor;
        private BasicMonitor _throttleMonitor;
        private bool _hasThrottleMonitor = false;
        private bool _isThrottled;
        private Color _gaugeColor;
        private Color _gaugeThrottleColor;
        private decimal _activeValue;

        /// <summary>
        /// The overrides replace the monitor's own Minimum and Maximum, so passing maxValueOverride
        /// 100 gives MaxValue 100 whatever monitor.Maximum is. Both colour resource keys must
        /// exist, because unboxing a missing resource to Color throws.
        /// </summary>
        public GaugeMonitorViewModel(BasicMonitor monitor, double? startValueOverride = null, double? maxValueOverride = null)
        {
            monitor.OnValueUpdated += this.OnMonitorValueUpdated;
            _monitor = monitor;
            _gaugeColor = (Color)Application.Current.Resources["lvcGaugeFill"];
            _gaugeThrottleColor = (Color)Application.Current.Resources["lvcGaugeThrottleFill"];

            MonitorVM = new BasicMonitorViewModel(monitor);
            DisplayName = monitor.DisplayName;
            StartValue = startValueOverride ?? (double)monitor.Minimum;
            MaxValue = maxValueOverride ?? (double)monitor.Maximum;
        }

        public BasicMonitorViewModel MonitorVM { get; private set; }
        public BasicMonitorViewModel ThrottleMonitorVM { get; private set; }
        public string DisplayName { get; private set; }
        public double StartValue { get; private set; }
        public double MaxValue { get; private set; }
        public string ActiveValueDisplay { get; private set; }

        /// <summary>
        /// Flag to indicate whether or not a throttle monitor is available.
        /// </summary>
        public bool HasThrottleMonitor
        {
            get => _hasThrottleMonitor;
            private set
            {
                _hasThrottleMonitor = value;
                NotifyPropertyChanged(nameof(this.HasThrottleMonitor));
            }
        }

        /// <summary>
        /// Observed value for the BasicMonitor.
        /// The display string is updated when the value is updated
        /// </summary>
        public decimal ActiveValue
        {
            get => _activeValue;
            private set
            {
                // The undefined sentinel shows the undefined display string, and bindings to
                // ActiveValue see 0 instead of the sentinel number.
                if (value == Constants.MonitorUndefinedValue)
                {
                    this._activeValue = 0;
                    this.ActiveValueDisplay = Constants.MonitorUndefinedStringValue;
                }
                else
                {
                    // Rounds to one decimal place and appends the units after a space, so a
                    // reading of 42.37 is stored as 42.4 and displayed as "42.4" followed by the
                    // units.
                    this._activeValue = Math.Round(value, 1);
                    this.ActiveValueDisplay = this._activeValue.ToString() + ' ' + _monitor.Units;
                }
                // Both properties are notified because ActiveValueDisplay is a plain auto-property
                // that raises nothing by itself.
                NotifyPropertyChanged(nameof(this.ActiveValue));
                NotifyPropertyChanged(nameof(this.ActiveValueDisplay));
            }
        }

        /// <summary>
        /// Ignores the value the gauge passes in and returns the current display text, so the label
        /// shows the rounded reading with units.
        /// </summary>
        public string FormatGaugeLabel(double val)
        {
            return this.ActiveValueDisplay;
        }

        public void UpdateMaxValue(double value)
        {
            // The MaxValue setter is a private auto-property, so the change must be announced here
            // for the gauge to rescale.
            this.MaxValue = value;
            NotifyPropertyChanged(nameof(this.MaxValue));
        }

        private void OnMonitorValueUpdated(string id)
        {
            // The id argument is not used; the value is read back from the monitor this instance
            // subscribed to.
            this.ActiveValue = _monitor.Value;
        }

        private void OnThrottleMonitorValueUpdated(string id)
        {
            // Acts only on transitions: a value of 1 while not yet throttled and with a gauge
            // attached switches to the throttle colour, and a value of 0 while throttled restores
            // the normal colour. Repeated values and any other value leave the colour unchanged.
            if (_throttleMonitor.Value.Equals(1) && !_isThrottled && _gauge != null)
            {
                _isThrottled = true;
                SetGaugeColor(this._gaugeThrottleColor);
            }
            else if (_throttleMonitor.Value.Equals(0) && _isThrottled)
            {
                _isThrottled = false;
                SetGaugeColor(this._gaugeColor);
            }
        }

        public void SetThrottleMonitor(BasicMonitor monitor)
        {
            // A null monitor is ignored, which leaves HasThrottleMonitor false and no throttle
            // handler attached.
            if (monitor != null)
            {
                this.HasThrottleMonitor = true;
                _throttleMonitor = monitor;
                ThrottleMonitorVM = new BasicMonitorViewModel(monitor);
                monitor.OnValueUpdated += this.OnThrottleMonitorValueUpdated;
            }
        }

        public void UiLoaded(Gauge gauge)
        {
            // The gauge must be stored before any throttle recolouring can happen; the fill is
            // also reset to the normal colour here.
            _gauge = gauge;
            SetGaugeColor(_gaugeColor);
        }

        private void SetGaugeColor(Color color)
        {
            try
            {
                // Runs synchronously on the UI dispatcher, so the gauge properties are set on the
                // UI thread even when the call comes from a monitor event. Any exception is logged
                // rather than passed back to the event raiser.
                Application.Current.Dispatcher.Invoke((System.Action)(() =>
                {
                    _gauge.FromColor = color;
                    _gauge.ToColor = color;
                }));
            }
            catch (Exception ex)
            {
                Logging.LogError($"Error setting monitor gauge color\n{ex}");
            }
        }

    }
}

namespace PerfTune.ViewModels
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Media;
    using IntelOverclockingSDK.Common;
    using BravaRex.Common;
    using PerfTune.Interfaces;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;
    #endregion

    /// <summary>
    /// Basic monitor view model
    /// </summary>
    public class BasicMonitorViewModel : ViewModelBase<BasicMonitorViewModel>
    {
        /// <summary>
        /// A collection of thermal throttling monitor ids
        /// </summary>
        private static List<string> THROTTLING_MONITOR_IDs = new List<string>()
        {
            ((uint)MonitorGroup.ThermalThrottling).ToString(),
            ((uint)MonitorGroup.TVAThermalThrottling).ToString(),
            ((uint)MonitorGroup.NonTVAThermalThrottling).ToString(), 
            ((uint)MonitorGroup.HWPThermal).ToString(), 
            ((uint)MonitorGroup.PECICurrentTemperature).ToString(),
            ((uint)MonitorGroup.CoreTemperature).ToString(),
            ((uint)MonitorGroup.ePcieT).ToString()};
        #region Private members

        /// <summary>
        /// Monitor data from the monitoring engine.
        /// </summary>
        private readonly BasicMonitor monitor;

        /// <summary>
        /// The value for the color of the monitor.
        /// </summary>
        private Color monitorValueColor;

        /// <summary>
        /// The value for the color of the monitor.
        /// </summary>
        private Color monitorLabelColor;

        /// <summary>
        /// The value for the font size of the monitor.
        /// </summary>
        private double valueFontSize = 0;

        /// <summary>
        /// Indicates where to display the line below the value on the monitor window
        /// It will be hidden when there is an 'n/a' value
        /// </summary>
        private bool _isLineVisible;

        /// <summary>
        /// Cached useable format string
        /// </summary>
        private string usableFormatString = string.Empty;

        /// <summary>
        /// Displays the units in Fahrenheit
        /// </summary>
        private bool useFahrenheight = false;

        /// <summary>
        ///  1 decimal place
        /// </summary>
        private NumberFormatInfo percentPrecision;

        /// <summary>
        /// Indicates whether or not the monitor has stopped working.
        /// </summary>
        private bool isMonitorStopped = false;

        /// <summary>
        /// Monitor manager
        /// </summary>
        private IMonitoringManager _monitorManager;

        /// <summary>
        /// Indicates thermal throttling monitor
        /// </summary>
        private bool _isThrottlingMonitor = false;
        #endregion Private members

        /// <summary>
        /// Initializes a new instance of the BasicMonitorViewModel class.
        /// </summary>
        /// <param name="monitor">
        /// Monitor with data to represent.
        /// </param>
        public BasicMonitorViewModel(BasicMonitor monitor)
        {
            // Order matters in this constructor: the format string default below must be in place
            // before the first FormatMonitorValue call, because that call caches the derived
            // format for the life of this object.
            this.monitor = monitor;
            this._monitorManager = IoC.Resolve<IMonitoringManager>();            
            this.DisplayName = this.monitor.DisplayName;
            this.MonitorId = this.monitor.Id;
            // The monitor is started before the handlers are attached, so any update raised during
            // Start is not seen here; the explicit updates at the end of the constructor cover the
            // initial state.
            this.monitor.Start();
            this.monitor.OnValueUpdated += new BasicMonitor.ValueChangedHandler(this.OnValueChanged);
            this.monitor.OnMinimumRecordedValueChanged += new BasicMonitor.ValueChangedHandler(this.OnMinimumRecordedValueChanged);
            this.monitor.OnMaximumRecordedValueChanged += new BasicMonitor.ValueChangedHandler(this.OnMaximumRecordedValueChanged);
            this.monitor.DisplayChanged += new BasicMonitor.DisplayChangedHandler(this.OnDisplayChanged);
            this.AutomationMonitorValueId = string.Format(CultureInfo.InvariantCulture, "MonitorValue:{0}", monitor.Id);
            this.AutomationMonitorNameId = string.Format(CultureInfo.InvariantCulture, "MonitorName:{0}", monitor.DisplayName);           
            this.MinimumValue = this.monitor.Minimum;
            this.MaximumValue = this.monitor.Maximum;          
            this.SortOrder = monitor.SortOrder;
            this.Visible = monitor.Visible;
            // Only an exact "Yes" or "No" format string marks a yes/no monitor, which then shows a
            // percentage history instead of an average value.
            this.IsYesNo = this.monitor.FormatString == "No" || this.monitor.FormatString == "Yes";
            // Membership is decided once, by string id, so only these monitor groups ever switch
            // to the warning colour.
            this._isThrottlingMonitor = THROTTLING_MONITOR_IDs.Contains(monitor.Id);
            this.percentPrecision = new NumberFormatInfo();
            // "N" formatting reads NumberDecimalDigits, so an average of 0.25 is shown as "25.0%".
            this.percentPrecision.NumberDecimalDigits = 1;

            // An empty format falls back to "{0}", which FormatMonitorValue reduces to the pattern
            // "0".
            if (string.IsNullOrEmpty(this.monitor.FormatString))
            {
                this.monitor.FormatString = "{0}";
            }

            // A monitor that is not ready starts hidden. The display and colour updates further
            // down still run, so an undefined value shows as "Unavailable".
            if (!this.monitor.MonitorIsReady)
            {
                this.Visible = false;
            }
            else
            {
                this.CurrentValue = this.monitor.Value;             
                // At this point useFahrenheight is still false; the UpdateDisplayValue call below
                // reformats with the manager's unit setting.
                this.DisplayValue = FormatMonitorValue(this.CurrentValue, true);
            }

            this._monitorManager.OnMonitorColorChanged += new Action(this.OnMonitorColorChanged);
            this._monitorManager.OnTemperatureUnitsChanged += new Action(this.OnTemperatureUnitsChanged);
            this._monitorManager.OnMonitorStop += new Action(this.OnMonitorStop);
            this._monitorManager.OnMonitorStart += new Action(this.OnMonitorStart);
            this.useFahrenheight = this._monitorManager.MonitorAsFahrenheit;
            // This resets both colours to the base colour. UpdateColor below then applies the
            // warning colour if a throttling monitor already reads above zero.
            this.OnMonitorColorChanged();
            this.IsLineVisible = true;         
            // Only the maximum carries units, so they appear once in the range text.
            this.DisplayRange = this.FormatMonitorValue(this.monitor.Minimum, false) + "-" + this.FormatMonitorValue(this.monitor.Maximum, true);
            this.UpdateDisplayValue(this.monitor.Value);
            this.UpdateColor(this.monitor.Value);
            // The id argument is ignored by these handlers; they are called here to fill the
            // recorded minimum and maximum text from the start.
            OnMinimumRecordedValueChanged("");
            OnMaximumRecordedValueChanged("");
        }

        #region view model properties

        /// <summary>
        /// Gets the automation id that represents the monitor value.
        /// </summary>
        public string AutomationMonitorValueId { get; private set; }

        /// <summary>
        /// Gets the automation id that represents the monitor name.
        /// </summary>
        public string AutomationMonitorNameId { get; private set; }

        /// <summary>
        /// Gets the minimum value of the monitor.
        /// </summary>
        public string MonitorMinimum
        {
            get
            {
                return this.FormatMonitorValue(this.monitor.Minimum, true);
            }
        }

        /// <summary>
        /// Gets the maximum value of the monitor.
        /// </summary>
        public string MonitorMaximum
        {
            get
            {
                return this.FormatMonitorValue(this.monitor.Maximum, true);
            }
        }

        /// <summary>
        /// Gets the value of the color or icon associated with
        /// the monitor value.
        /// </summary>
        public SolidColorBrush MonitorValueColor
        {
            get
            {
                // A new brush is built on each read, so bindings pick up colour changes only
                // through the property change notifications.
                return new SolidColorBrush(this.monitorValueColor);
            }
        }

        /// <summary>
        /// Gets the value of the color for the monitor label (monitor name).
        /// </summary>
        public SolidColorBrush MonitorLabelColor
        {
            get
            {
                return new SolidColorBrush(this.monitorLabelColor);
            }
        }        

        /// <summary>
        /// Gets or sets a value that determine the sort order to display this monitor.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the monitor should be
        /// visible on the display.
        /// </summary>
        public bool Visible { get; set; }        

        /// <summary>
        /// Gets or sets the font size to use for the monitor value (must be set to zero to use default size).
        /// </summary>
        public double ValueFontSize
        {
            get
            {
                return this.valueFontSize;
            }

            set
            {
                this.valueFontSize = value;
                this.NotifyPropertyChanged(p => p.ValueFontSize);
            }
        }

        /// <summary>
        ///  Gets a value indicating whether the line below the monitor value is visible
        /// </summary>
        public bool IsLineVisible 
        { 
            get
            {
                return this._isLineVisible;
            }
            
            private set 
            {
                    if (this._isLineVisible != value)
                    {
                        this._isLineVisible = value;
                        this.NotifyPropertyChanged(p => p.IsLineVisible);
                    }
            }
        }

        /// <summary>
        ///  Gets a value indicating whether this monitor displays as a yesno toggle
        /// </summary>
        public bool IsYesNo { get; set; }

        /// <summary>
        /// Gets the id of the underlying monitor represented by this model
        /// </summary>
        public string MonitorId { get; private set; }

        /// <summary>
        /// Gets the minimum value for this monitor
        /// </summary>
        public decimal MinimumValue { get; private set; }

        /// <summary>
        /// Gets the maximum value for this monitor
        /// </summary>
        public decimal MaximumValue { get; private set; }

        /// <summary>
        /// Gets the current value for this monitor
        /// </summary>
        public decimal CurrentValue { get; private set; }

        /// <summary>
        /// Gets the display range of this monitor
        /// </summary>
        public string DisplayRange { get; private set; }       

        /// <summary>
        /// Gets the minimum historical value for this monitor
        /// </summary>
        public string MinHistoricalValue { get; private set; }

        /// <summary>
        /// Gets the maximum historical value for this monitor
        /// </summary>
        public string MaxHistoricalValue { get; private set; }

        /// <summary>
        /// Gets the average historical value for this monitor
        /// </summary>
        public string AvgHistoricalValue { get; private set; }

        /// <summary>
        /// Gets the historical percentage for this monitor
        /// </summary>
        public string HistoricalPercent { get; private set; }

        /// <summary>
        /// Gets the display name of this monitor
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Gets the display value of this monitor
        /// </summary>
        public string DisplayValue { get; private set; }

        #endregion view model properties

        /// <summary>
        /// Updates the font size of a monitor
        /// </summary>
        /// <param name="fontSize">New monitor font size</param>
        public void UpdateMonitorValueFontSize(double fontSize)
        {
            this.ValueFontSize = fontSize;
            this.NotifyPropertyChanged(p => p.ValueFontSize);
        }

        #region Private view model methods
        
        /// <summary>
        /// Hnadles changes to the monitor presentation properties (order, visibility)
        /// </summary>
        /// <param name="sender">Monitor sender</param>
        /// <param name="monitorId">Monitor whos display values have changed</param>
        private void OnDisplayChanged(object sender, string monitorId)
        {
            // Both values are copied from the monitor before notifying, so bindings read the new
            // order and visibility.
            this.SortOrder = monitor.SortOrder;
            this.Visible = monitor.Visible;
            this.NotifyPropertyChanged(p => p.SortOrder);
            this.NotifyPropertyChanged(p => p.Visible);
        }

        /// <summary>
        /// Updates the colors of the font
        /// </summary>
        /// <param name="newColor">
        /// Color value for the font.
        /// </param>
        private void UpdateMonitorColor(Color newColor)
        {
            // Label and value colours are always assigned together, so comparing the label colour
            // alone is enough to skip an unchanged colour.
            if (newColor != this.monitorLabelColor)
            {
                this.monitorLabelColor = newColor;
                this.monitorValueColor = newColor;
                this.NotifyPropertyChanged(p => p.MonitorLabelColor);
                this.NotifyPropertyChanged(p => p.MonitorValueColor);
            }
        }

        /// <summary>
        /// Handles changes to monitor values
        /// </summary>
        /// <param name="id">
        /// Monitor id.
        /// </param>
        private void OnValueChanged(string id)
        {
            // While the manager reports the monitor stopped, value updates are ignored entirely,
            // including visibility and history text.
            if (!this.isMonitorStopped)
            {
                decimal newValue = this.monitor.Value;
                // Display and colour are refreshed only when the value differs from the last
                // defined value or the last reading was undefined; the average below is refreshed
                // on every update.
                if (!this.CurrentValue.Equals(newValue) || !this.IsLineVisible)
                {
                    this.UpdateDisplayValue(newValue);
                    this.UpdateColor(newValue);
                }

                this.Visible = this.monitor.Visible;

                if (this.IsYesNo)
                {
                    // The average of a yes/no monitor is treated as a fraction and scaled to a
                    // percentage.
                    this.HistoricalPercent = (this.monitor.AverageValue*100).ToString("N", percentPrecision) + "%";
                    this.NotifyPropertyChanged(p => p.HistoricalPercent);
                }
                else
                {
                    this.AvgHistoricalValue = FormatMonitorValue(this.monitor.AverageValue, true);
                    this.NotifyPropertyChanged(p => p.AvgHistoricalValue);
                }       
            }
        }

        /// <summary>
        /// Only throttling monitors change colour: a value above zero shows the warning colour and
        /// exactly zero restores the base colour. A negative value leaves the colour as it is.
        /// </summary>
        private void UpdateColor(decimal newValue)
        {
            if (_isThrottlingMonitor)
            {
                //aggregated throttling monitor
                if (newValue > decimal.Zero)
                {
                    this.UpdateMonitorColor(_monitorManager.MonitorWarningColor);
                }
                if (newValue.Equals(decimal.Zero))
                {
                    this.UpdateMonitorColor(_monitorManager.MonitorColor);
                }
            }
        }

        private void UpdateDisplayValue(decimal newValue)
        {
            // For an undefined reading CurrentValue keeps the last defined value and the underline
            // is hidden, while the text becomes "Unavailable".
            if (newValue == (decimal)Constants.MonitorUndefinedValue)
            {
                this.IsLineVisible = false;
            }
            else
            {               
                this.CurrentValue = newValue;
                this.IsLineVisible = true;               
            }
            this.DisplayValue = this.FormatMonitorValue(newValue, true);
            this.NotifyPropertyChanged(p => p.DisplayValue);
            this.NotifyPropertyChanged(p => p.CurrentValue);
        }

        /// <summary>
        /// Handles the event where the minimum value of the monitor changes
        /// </summary>
        /// <param name="id">
        /// Value to be handled.
        /// </param>
        private void OnMinimumRecordedValueChanged(string id)
        {
            this.MinHistoricalValue = this.FormatMonitorValue(this.monitor.MinimumRecordedValue, true);
            this.NotifyPropertyChanged(p => p.MinHistoricalValue);
        }

        /// <summary>
        /// Handles the event where the maximum value changed.
        /// </summary>
        /// <param name="id">
        /// Updated value.
        /// </param>
        private void OnMaximumRecordedValueChanged(string id)
        {
            this.MaxHistoricalValue = this.FormatMonitorValue(this.monitor.MaximumRecordedValue, true);
            this.NotifyPropertyChanged(p => p.MaxHistoricalValue);
        }

        /// <summary>
        /// Handles changes to the  monitor color properties
        /// </summary>
        private void OnMonitorColorChanged()
        {
            // The colours are reset before OnValueChanged so that a value change applies its
            // warning colour on top of the new base colour.
            this.monitorLabelColor = this._monitorManager.MonitorColor;
            this.monitorValueColor = this._monitorManager.MonitorColor;
            this.OnValueChanged(string.Empty);
            this.NotifyPropertyChanged(p => p.MonitorLabelColor);
            this.NotifyPropertyChanged(p => p.MonitorValueColor);
        }

        /// <summary>
        /// Formats values displayed on the monitors
        /// </summary>
        /// <param name="value">Value from the underlying monitor</param>
        /// <param name="includeUnits">Indicates whether units will be displayed with a value</param>
        /// <returns>Formatted value</returns>
        private string FormatMonitorValue(decimal value, bool includeUnits)
        {
            // Undefined readings bypass the format string and unit conversion.
            if (value == (decimal)Constants.MonitorUndefinedValue)
            {
                return "Unavailable";                
            }
            else
            {
                // The derived format is computed once and cached, so later changes to the
                // monitor's FormatString are not picked up. The braces are stripped, so "{0.0}"
                // becomes "0.0"; a format that is only braces becomes "0".
                if (this.usableFormatString == string.Empty)
                {
                    string unchanged = monitor.FormatString;
                    unchanged = unchanged.Replace("{", string.Empty);
                    unchanged = unchanged.Replace("}", string.Empty);

                    if (unchanged == string.Empty)
                    {
                        unchanged = "0";
                    }

                    usableFormatString = unchanged;
                }

                return StringHelpers.FormatMonitorValue(usableFormatString, monitor.Units, value, this.useFahrenheight);
            }
        }

        /// <summary>
        /// Handles changes to the temperature display (fahrenheit or celsius)
        /// </summary>
        private void OnTemperatureUnitsChanged()
        {
            this.useFahrenheight = this._monitorManager.MonitorAsFahrenheit;
            this.DisplayRange = this.FormatMonitorValue(this.monitor.Minimum, false) + "-" + this.FormatMonitorValue(this.monitor.Maximum, true);
            // CurrentValue is reformatted rather than re-read from the monitor, so the value shown
            // stays the same and only its units change.
            this.UpdateDisplayValue(this.CurrentValue);
            this.NotifyPropertyChanged(p => p.DisplayRange);
        }

        /// <summary>
        /// Handles events to stop the monitor
        /// </summary>
        private void OnMonitorStop()
        {
            this.isMonitorStopped = true;
        }

        /// <summary>
        /// Handles events to start the monitor
        /// </summary>
        private void OnMonitorStart()
        {
            this.isMonitorStopped = false;
        }
        #endregion Private view model methods
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PerfTune.Interfaces;
using PerfTune.Models;
using PerfTune.Models.Common;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon.DataClasses;
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;
using BravaRex.Common;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Represents an XmpControlViewModel. Each of these will correspond to a Control that is in the Control Panel
    /// </summary>
    internal class XmpControlViewModel : ManualControlViewModelBase, IButtonViewModel, INotifyPropertyChanged, IDataErrorInfo, IXmpControlInfo, IComboBoxViewModelHandler
    {
        /// <summary>
        /// The dependency property used for adding Button commands via custom attached
        /// properties
        /// </summary>
        public static readonly DependencyProperty UndoButtonHandlerProperty = DependencyProperty.RegisterAttached(
                "UndoButtonHandler",
                typeof(bool),
                typeof(XmpControlViewModel),
                new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// The dependency property used for adding ComboBoxChanged commands via custom attached properties
        /// </summary>
        public static readonly DependencyProperty ComboChangedNotifyProperty = DependencyProperty.RegisterAttached(
                "ComboChangedNotify",
                typeof(bool),
                typeof(XmpControlViewModel),
                new UIPropertyMetadata(false, ComboBoxViewModelHandler.Callback));

        /// <summary>
        /// The parameterless constructor leaves this and Control unset, so ProposedValue's setter,
        /// UpdateValues and DiscardChanges need the XmpControlInfo constructor.
        /// </summary>
        IManualTuningManager manualTuningManager;
             
        public BravaRex.Common.ControlIdHelper.XmpControls XmpControlType { get; private set; }

        /// <summary>
        /// holds the cached value of the Error property
        /// </summary>
        private String __Error;
                       
        /// <summary>
        /// Initializes a new instance of the <see cref="XmpControlViewModel"/> class.
        /// </summary>
        public XmpControlViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the XmpControlViewModel class.
        /// </summary>
        /// <param name="info">ControlInfo used to initialize XmpControlViewModel</param>
        public XmpControlViewModel(XmpControlInfo info)
        {
            // The ids are copied into a new list, so later changes to info.ControlIds are not seen
            // here.
            this.ControlIds = new List<uint>(info.ControlIds);
            this.__Name = info.Name;
            this.__BootValue = info.Value;
            this.__CurrentValue = info.Value;
            // The field is written directly: the ProposedValue setter proposes a change, and the
            // manager is not resolved until further down.
            this.__ProposedValue = ConvertValueToString(info.Value);
            this.__ReadOnly = info.ReadOnly;
            // This is -1 when no possible value equals info.Value.
            this.__CurrentIndex = info.Control.PossibleValues.FindIndex(x => x.Value == info.Value);
            this.Description = info.Description;
            this.__Group = info.Group;
            
            // Use a default minimum frequency when none is reported
            if (info.XmpControlType == ControlIdHelper.XmpControls.Frequency && info.MinValue == 0)
            {
                // Only Frequency controls reporting 0 get this floor; other types keep a 0
                // minimum.
                this.__MinValue = 4000;
            }
            else
            {
                this.__MinValue = info.MinValue;
            }

            this.__MaxValue = info.MaxValue;
            this.__Units = info.Units;
            this.__Control = info.Control;
            // The order matches Control.PossibleValues, so one index serves both lists. The
            // undefined sentinel shows as "Undefined".
            this.PossibleValues = info.Control.PossibleValues.Select(x => x.Value).Select(x => ConvertValueToString(x)).ToList();


            this.__Control.OnUpdateValues += this.OnUpdateValues;
            this.IsControlEnabled = info.Control.IsEnabled;

            this.XmpControlType = info.XmpControlType;

            // tags
            this.ComboChangedTag = new ComboBoxChangedTag() { PropertyName = "ValueChanged", ViewModel = this };
            this.UndoTag = new ButtonTag() { PropertyName = "Undo", ViewModel = this };

            // Setters that call the manager cannot run before this line, which is why the fields
            // above are written directly.
            this.manualTuningManager = IoC.Resolve<IManualTuningManager>();
            this.manualTuningManager.OnTuningStateChanged += OnTuningStateChanged;
        }

        public static bool GetUndoButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(UndoButtonHandlerProperty);
        }

        public static void SetUndoButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(UndoButtonHandlerProperty, value);
        }

        public static bool GetComboChangedNotify(DependencyObject obj)
        {
            return (bool)obj.GetValue(ComboChangedNotifyProperty);
        }

        public static void SetComboChangedNotify(DependencyObject obj, bool value)
        {
            obj.SetValue(ComboChangedNotifyProperty, value);
        }

        /// <summary>
        /// Convert a control value to a string
        /// </summary>
        /// <param name="x">Control Value</param>
        /// <returns>Converted string value</returns>
        public String ConvertValueToString(decimal x)
        {
            // This pairs with ConvertValueFromString: the sentinel maps to "Undefined" and back,
            // and any other value goes through decimal text.
            if (x.Equals((decimal)Constants.TuningControlUndefinedValue)) 
                return "Undefined";
            else 
                return x.ToString();
        }

        /// <summary>
        /// Convert the string representation of a value to decimal
        /// </summary>
        /// <param name="x">Converted string value</param>
        /// <returns>Control value</returns>
        public decimal ConvertValueFromString(String x)
        {
            // Only the exact text "Undefined" maps to the sentinel. Decimal.Parse uses the current
            // culture and throws FormatException on other non-numeric text, e.g. "3200" becomes
            // 3200.
            if (x == "Undefined") 
                return (decimal)Constants.TuningControlUndefinedValue; 
            else 
                return Decimal.Parse(x);
        }

        public IEnumerable<UInt32> ControlIds { get; private set; }

        public ComboBoxChangedTag ComboChangedTag { get; set; }

        public ButtonTag UndoTag { get; set; }

        private String __Name;
        /// <summary>
        /// Gets or sets the name of the control represented by this view model
        /// </summary>
        public String Name
        {
            get
            {
                return this.__Name;
            }

            set
            {
                this.__Name = value;
                NotifyPropertyChanged("Name");
            }
        }

        private XmpControlGroup __Group;
        /// <summary>
        /// Gets or sets the Group in which the control belongs
        /// </summary>
        public XmpControlGroup Group
        {
            get
            {
                return this.__Group;
            }

            set
            {
                this.__Group = value;
                NotifyPropertyChanged("Group");
            }
        }

        private bool __ReadOnly;
        /// <summary>
        /// Gets or sets a value indicating whether the control is write-able.
        /// </summary>        
        public bool ReadOnly
        {
            get
            {
                return this.__ReadOnly;
            }

            set
            {
                this.__ReadOnly = value;
                this.NotifyPropertyChanged("ReadOnly");
            }
        }

        private List<String> __PossibleValues;
        /// <summary>
        /// Gets or sets a list of values that the control can be set to.
        /// </summary>
        public List<String> PossibleValues
        {
            get
            {
                return this.__PossibleValues;
            }

            set
            {
                this.__PossibleValues = value;
                this.NotifyPropertyChanged("PossibleValues");
            }
        }

        private decimal __BootValue;
        /// <summary>
        /// Gets or sets the boot value of the control appropriate for XMP controls
        /// where it has also a ProposedValue, CurrentValue and BootValue field.
        /// </summary>
        public decimal BootValue
        {
            get
            {
                return this.__BootValue;
            }

            set
            {
                // IsChanged is derived from BootValue, so it is raised as well.
                this.__BootValue = value;
                this.NotifyPropertyChanged("BootValue");
                this.NotifyPropertyChanged("IsChanged");
            }
        }

        private string __ProposedValue;
        /// <summary>
        /// Gets or sets the proposed value of the control
        /// </summary>
        public string ProposedValue
        {
            get
            {
                return this.__ProposedValue;
            }

            set
            {
                // Every assignment proposes a change, even one to the same value. A string that
                // matches no possible value proposes a default TuningValue.
                this.__ProposedValue = value;
                this.NotifyPropertyChanged("ProposedValue");

                TuningValue newValue = new TuningValue();
                foreach (TuningValue v in this.Control.PossibleValues)
                {
                    if (ConvertValueFromString(value).Equals(v.Value))
                    {
                        newValue = v;
                        break;
                    }
                }

                this.manualTuningManager.ProposeChange(this.Control, newValue, TuningOperation.ChangeValue);
                // IsModified is read back from the control after proposing, so it reflects what
                // the manager accepted.
                this.IsModified = this.Control.ActiveValue.Value != this.Control.ProposedValue.Value;
                this.NotifyPropertyChanged("IsModified");
            }
        }

        private decimal __CurrentValue;
        /// <summary>
        /// Gets or sets the current value of the control appropriate for XMP controls
        /// where it has also a ProposedValue, CurrentValue and BootValue field.
        /// </summary>
        public decimal CurrentValue
        {
            get
            {
                return this.__CurrentValue;
            }

            set
            {
                // No notification is raised here; IsChanged listeners hear only through the
                // BootValue and CurrentIndex setters.
                this.__CurrentValue = value;
            }
        }

        private int __CurrentIndex;
        /// <summary>
        /// Gets or sets the index of the current value in <see cref="PossibleValues"/>.
        /// </summary>
        public int CurrentIndex
        {
            get
            {
                return this.__CurrentIndex;
            }

            set
            {
                this.__CurrentIndex = value;
                this.NotifyPropertyChanged("CurrentIndex");
                this.NotifyPropertyChanged("IsChanged");
            }
        }

        private TuningControl __Control;
        /// <summary>
        /// Gets or sets the control that this view model represents.
        /// </summary>
        public TuningControl Control
        {
            get
            {
                return this.__Control;
            }

            set
            {
                this.__Control = value;
                this.NotifyPropertyChanged("Control");
            }
        }

        private decimal __MinValue;
        /// <summary>
        /// Gets or sets the minimum value allowed for this control
        /// </summary>
        public decimal MinValue
        {
            get
            {
                return this.__MinValue;
            }

            set
            {
                this.__MinValue = value;
                this.NotifyPropertyChanged("MinValue");
            }
        }

        private decimal __MaxValue;
        /// <summary>
        /// Gets or sets the maximum value allowed for this control
        /// </summary>
        public decimal MaxValue
        {
            get
            {
                return this.__MaxValue;
            }

            set
            {
                this.__MaxValue = value;
                this.NotifyPropertyChanged("MaxValue");
            }
        }

        private string __Units;
        /// <summary>
        /// Gets or sets the Unit display for Units for this control
        /// </summary>
        public string Units
        {
            get
            {
                return this.__Units;
            }

            set
            {
                // Notification happens only on a real change.
                if (this.__Units != value)
                {
                    this.__Units = value;
                    this.NotifyPropertyChanged("Units");
                }
            }
        }

        private void OnUpdateValues(object sender, EventArgs e)
        {
            this.UpdateValues();
        }

        private void OnTuningStateChanged(object sender, EventArgs e)
        {
            this.UpdateValues();
        }

        public void UpdateValues()
        {           
            // CurrentValue is set first because IsModified below compares against it.
            this.CurrentValue = this.Control.ActiveValue.Value;
            // Assigning ProposedValue goes through its setter, which proposes the control's own
            // proposed value to the manager again.
            this.ProposedValue = this.ConvertValueToString(this.Control.ProposedValue.Value);
            this.IsModified = this.Control.ProposedValue.Value != this.CurrentValue;
            this.IsControlEnabled = this.Control.IsEnabled;
            // This is -1 when the proposed value is not among the possible values.
            this.CurrentIndex = this.Control.PossibleValues.FindIndex(x => x.Value == this.Control.ProposedValue.Value);
            NotifyPropertyChanged("IsModified");
            NotifyPropertyChanged("IsControlEnabled");
        }

        /// <summary>
        /// Configures validation according to IDataErrorInfo and ManualControlViewModelBase ViewModels
        /// </summary>
        /// <param name="columnName">Value to be validated</param>
        /// <returns>Empty string if not outside settings, else mouseover message of why it's outside</returns>
        public string this[string columnName]
        {
            get
            {
                // Only "ProposedValue" is validated. Error mirrors the most recent query, so
                // asking for any other column clears it.
                string result = String.Empty;
                switch (columnName)
                {
                    case "ProposedValue":
                        result = Validate(ConvertValueFromString(ProposedValue));
                        break;
                }

                Error = result;
                return result;
            }
        }

        /// <summary>
        /// Indicates whether a combobox selection is valid and updates ProposedValue accordingly
        /// </summary>
        /// <param name="propertyName">Control that is being updated</param>
        /// <param name="selectedValue">Actual Value</param>
        /// <param name="selectedTag">Underlying Tag of Value</param>
        /// <param name="selectedIndex">Control Index</param>
        public void UpdateValue(string propertyName, String selectedValue, object selectedTag, int selectedIndex)
        {
            // An index of -1 means the combo box has no selection, and it is ignored.
            if (selectedIndex == -1) return;
            this.CurrentIndex = selectedIndex;

            // This relies on PossibleValues strings and Control.PossibleValues sharing the same
            // order.
            decimal value = this.Control.PossibleValues[CurrentIndex].Value;
            // The comparison is with the pending proposal, so picking the active value again
            // replaces an earlier proposal.
            if (value != this.Value)
            {
                this.ProposedValue = this.ConvertValueToString(value);
            }
        }

        public string Validate(decimal value)
        {
            // Both bounds are inclusive. For example, with MinValue 4000, 3600 fails and 4000
            // passes.
            if (value < this.MinValue)
            {
                return string.Format("Value is less than minumum value {0}", this.MinValue);
            }
            else if (value > this.MaxValue)
            {
                return string.Format("Value is greater than maximum value {0}", this.MaxValue);
            } else return string.Empty;

        }

        /// <summary>
        /// ProposedValue is parsed on every read, so "Undefined" yields the sentinel.
        /// </summary>
        public decimal Value
        {
            get
            {
                return this.ConvertValueFromString(
                       this.ProposedValue);
            }
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "Undo":
                    this.DiscardChanges();
                    break;
            }
        }

        /// <summary>
        /// IsChanged compares the boot value with the active value and ignores any pending
        /// proposal.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return this.BootValue != this.CurrentValue;
            }
        }

        protected override void DiscardChanges()
        {
            // This is the default when no possible value equals CurrentValue.
            TuningValue currentTuningValue = this.Control.PossibleValues.FirstOrDefault(x => x.Value == this.CurrentValue);
            this.manualTuningManager.ProposeChange(this.Control, currentTuningValue, TuningOperation.MarkItemForDiscard);
            // The view model is refreshed from the control after discarding so the combo box and
            // flags follow.
            this.UpdateValues();
        }

        public string Error
        {
            get { return __Error; }
            set
            {
                __Error = value;
                NotifyPropertyChanged("Error");
            }
        }

    }
}

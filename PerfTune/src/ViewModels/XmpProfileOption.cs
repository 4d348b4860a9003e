namespace PerfTune.ViewModels
{
    using BravaRex.Common;
    using Intel.Overclocking.SDK.Profile;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml;
    using System.Xml.Linq;
    using BravaRex.Common;
    using Intel.Overclocking.SDK.Profile;
    using PerfTune.Interfaces;
    using PerfTune.ViewModelHelpers;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// This view model handles a single instance of an XMP option for display
    /// in CurrentProfileUserControl.
    /// </summary>
    public class XmpProfileOption : ViewModelBase<XmpProfileOption>, IRadioButtonViewModelHandler
    {
        /// <summary>
        /// Is profile currently selected
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// Do knob values differ from the motherboard's toolchain profile?
        /// </summary>
        private bool isModified;

        /// <summary>
        /// This event is raised when option is clicked
        /// </summary>
        public event Func<decimal, bool> OnClick;

        /// <summary>
        /// This property is used as attached property for our Xaml resource to hook up this view models click event
        /// </summary>
        public static readonly DependencyProperty RadioButtonHandlerProperty = DependencyProperty.RegisterAttached("RadioButtonHandler", typeof(bool), typeof(XmpProfileOption), new UIPropertyMetadata(false, RadioButtonViewModelHandler.Callback));

        /// <summary>
        /// Gets the attached property for our xaml resource to read the attached property value
        /// </summary>
        /// <param name="obj">Type for resource</param>
        /// <returns>Boolean value</returns>
        public static bool GetRadioButtonHandler(DependencyObject obj)
        {
            // XAML finds the attached property through Get/Set methods named after
            // "RadioButtonHandler", so these names must match the registration.
            return (bool)obj.GetValue(RadioButtonHandlerProperty);
        }

        /// <summary>
        /// Sets the attached property for our xaml resource to flag our viewmodel handler as wanting to use radio button handling
        /// </summary>
        /// <param name="obj">Resource</param>
        /// <param name="value">Should radio button handling be hooked up</param>
        public static void SetRadioButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(RadioButtonHandlerProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the XmpProfileOption class.
        /// </summary>
        /// <param name="profile">Xml of the profile being viewed</param>
        /// <param name="platform">Xml of the platform value</param>
        /// <param name="isSupported">Is this XMP profile currently supported</param>
        /// <param name="val">Details for radio button</param>
        public XmpProfileOption(string profile, string platform, bool isSupported, TuningValue val)
        {
            // RawValue 0 marks the disabled option. Any nonzero value, negative included, makes
            // IsValidProfile true.
            this.RawValue = val.RawValue;
            if (this.RawValue != 0)
            {
                this.IsValidProfile = true;
            }

            // A null or empty profile or platform XML gives an empty comparison list, not an
            // error.
            this.ComparisonItems = CreateComparisonItems(profile, platform);
            this.IsNotSupported = !isSupported;
            this.Label = val.Display;
            // The tag links the radio button back to this view model, so the attached-property
            // callback can route checks to UpdateRadioChecked.
            this.RadioTag = new RadioButtonTag()
            {
                PropertyName = "Radio",
                ViewModel = this
            };
        }

        /// <summary>
        /// Gets a list of knob values parsed from profileXml and boardXml
        /// </summary>
        public List<XmpComparisonItem> ComparisonItems { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether changes have been made to the selected XMP profile.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return this.isModified;
            }

            set
            {
                this.isModified = value;
                this.NotifyPropertyChanged(p => p.IsModified);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is the default option of disabled.
        /// </summary>
        public bool IsValidProfile { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this profile is actually supported
        /// by processor/platform.
        /// </summary>
        public bool IsNotSupported { get; private set; }

        /// <summary>
        /// Gets content for the radio button
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Gets this options tag (for our attached property)
        /// </summary>
        public RadioButtonTag RadioTag { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this profile is currently showing.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                this.isSelected = value;
                this.NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets value of string/decimal 
        /// </summary>
        public decimal RawValue { get; private set; }

        /// <summary>
        /// Handles click event for dot
        /// </summary>
        /// <param name="propertyname">Event name</param>
        public void Click(string propertyname)
        {
            if (this.OnClick != null)
            {
                // The handler's bool result is ignored.
                this.OnClick(this.RawValue);
            }
        }

        /// <summary>
        /// Generates a list of control values in profileXml and boardXml.
        /// We'll use this list to quickly see which controls are different between
        /// XMP profiles and motherboard default tuning.
        /// </summary>
        /// <param name="profileXml">Xml containing the profile's knob values</param>
        /// <param name="boardXml">Xml containing the board's knob values</param>
        /// <returns>List of comparison items for known controls, ordered by tuning order</returns>
        private static List<XmpComparisonItem> CreateComparisonItems(string profileXml, string boardXml)
        {
            List<XmpComparisonItem> retVal = new List<XmpComparisonItem>();
            // Both documents are needed for a comparison, so if either is missing, nothing is
            // listed.
            if (string.IsNullOrEmpty(profileXml) || string.IsNullOrEmpty(boardXml))
            {
                return retVal;
            }

            try
            {
                XDocument profileDoc = null;
                XDocument boardDoc = null;
                // DTDs are prohibited and no resolver is set, so the input cannot pull in external
                // entities. Whitespace-only text nodes are dropped.
                XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };

                using (StringReader profileReader = new StringReader(profileXml))
                {
                    // Malformed XML makes Load throw, which the catch below handles by returning
                    // an empty list.
                    profileDoc = XDocument.Load(XmlReader.Create(profileReader, settings));
                }

                using (StringReader boardReader = new StringReader(boardXml))
                {
                    boardDoc = XDocument.Load(XmlReader.Create(boardReader, settings));
                }

                if (profileDoc == null || boardDoc == null)
                {
                    Logging.LogError("Input xml was invalid");
                    return retVal;
                }

                XElement xmpRoot = profileDoc.Root;
                XElement boardRoot = boardDoc.Root;

                IManualTuningManager manual = IoC.Resolve<IManualTuningManager>();
                var controls = manual.GetControls();
                // Only knobs present in the profile are listed; knobs found only on the board are
                // never shown. A value element without KnobID throws and ends the loop.
                foreach (var newElement in xmpRoot.Descendants("value"))
                {
                    XmpComparisonItem newItem = new XmpComparisonItem();
                    newItem.Id = newElement.Attribute("KnobID").Value;
                    newItem.ProfileValue = newElement.Value;
                    // SingleOrDefault throws if two controls share an id, and the catch then
                    // returns the items gathered so far.
                    var control = (from p in controls
                                   where p.Id == newItem.Id
                                   select p).SingleOrDefault();
                    
                    // Profile knobs unknown to manual tuning are dropped.
                    if (control != null)
                    {
                        newItem.DisplayName = control.Name;
                        newItem.Order = control.TuningOrder;
                        newItem.ActiveValue = control.ActiveValue.Display;
                        newItem.DefaultValue = control.DefaultValue.Display;
                        // If the board has no value for this knob, BoardValue stays null.
                        var element = (from p in boardRoot.Descendants("value") where p.Attribute("KnobID").Value == newItem.Id select p).SingleOrDefault();
                        if (element != null)
                        {
                            newItem.BoardValue = element.Value;
                        }

                        retVal.Add(newItem);
                    }
                }

                // OrderBy is stable, so items with equal TuningOrder keep their XML order.
                retVal = retVal.OrderBy(p => p.Order).ToList();
            }
            catch (Exception exp)
            {
                // After an exception the list holds whatever was added before it, in XML order and
                // unsorted.
                Logging.LogException(exp, "error parsing XMP metadata");
            }

            return retVal;
        }

        /// <summary>
        /// Handles radio button events
        /// </summary>
        /// <param name="propertyName">Name of the radio property that was changed</param>
        /// <param name="isChecked">Is it now checked?</param>
        public void UpdateRadioChecked(string propertyName, bool isChecked)
        {
            // Only checking fires OnClick; the option being unchecked when a sibling is picked
            // raises nothing.
            if (isChecked && this.OnClick != null)
            {
                this.OnClick(this.RawValue);
            }
        }

        /// <summary>
        /// Callback to call when a control being bound has loaded
        /// </summary>
        /// <param name="propertyName">Name of the property being loaded</param>
        /// <param name="ctrl">Radio button being loaded</param>
        public void RadioButtonLoaded(string propertyName, RadioButton ctrl)
        {
        }
    }
}

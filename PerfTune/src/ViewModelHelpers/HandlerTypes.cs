/*
 * Connects WPF control events to view-model interfaces without code-behind, and defines an
 * observable voltage and frequency point. Each static handler class exposes a
 * PropertyChangedCallback. When a bool dependency property turns true, the callback subscribes
 * static listeners to a control event; when it turns false, it unsubscribes them. A listener reads
 * the control's Tag and casts it to the matching tag class; a Tag of any other type is ignored.
 * The tag then forwards the event, with its PropertyName, to its ViewModel, so one view model can
 * serve many controls and tell them apart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using StandardTheme;

namespace PerfTune.ViewModelHelpers
{
    /// <summary>
    /// Data point whose X and Y properties alias FrequencyMultiplier and Voltage by sharing their
    /// backing fields, so either pair can be bound.
    /// </summary>
    class ObservableVFPoint : System.ComponentModel.INotifyPropertyChanged
    {
        public ObservableVFPoint()
        {
        }
        /// <summary>
        /// isScanPoint defaults to true. Each assignment goes through a property setter and raises
        /// a notification, though nothing can be subscribed yet on a new object.
        /// </summary>
        public ObservableVFPoint(double fm, double v, double vo, double cvo, string type, bool isScanPoint = true)
        {
            FrequencyMultiplier = fm;
            Voltage = v;
            VoltageOffset = vo;
            CoreVoltageOffset = cvo;
            Type = type;
            IsScanPoint = isScanPoint;
        }
        /// <summary>
        /// Type is a plain auto-property and raises no change notification.
        /// </summary>
        public string Type { get; set; }
        private double _frequencyMultiplier;
        public double FrequencyMultiplier
        {
            get { return _frequencyMultiplier; }
            set { _frequencyMultiplier = value; OnPropertyChanged( "FrequencyMultiplier" ); }
        }
        /// <summary>
        /// Setting X updates the value read by FrequencyMultiplier but notifies only for X.
        /// FrequencyMultiplier's setter likewise notifies only for its own name.
        /// </summary>
        public double X
        {
            get { return _frequencyMultiplier; }
            set { _frequencyMultiplier = value; OnPropertyChanged( "X" ); }
        }

        private double _voltage;
        public double Voltage
        {
            get { return _voltage; }
            set { _voltage = value; OnPropertyChanged( "Voltage" ); }
        }
        /// <summary>
        /// Same aliasing for Voltage: a change through either name notifies only that name.
        /// </summary>
        public double Y
        {
            get { return _voltage; }
            set { _voltage = value; OnPropertyChanged( "Y" ); }
        }

        private double _voltageOffset;
        public double VoltageOffset
        {
            get { return _voltageOffset; }
            set { _voltageOffset = value; OnPropertyChanged( "VoltageOffset" ); }
        }

        private double _coreVoltageOffset;
        public double CoreVoltageOffset
        {
            get { return _coreVoltageOffset; }
            set { _coreVoltageOffset = value; OnPropertyChanged( "CoreVoltageOffset" ); }
        }

        private bool _isScanPoint;
        public bool IsScanPoint
        {
            get { return _isScanPoint; }
            set { _isScanPoint = value; OnPropertyChanged( "IsScanPoint" ); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A null name, the default, tells WPF that all properties changed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (PropertyChanged != null)
                PropertyChanged( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
        }
    }



    /// <summary>
    /// Forwards a RadioButton's Loaded, Checked and Unchecked events to its RadioButtonTag.
    /// </summary>
    public static class RadioButtonViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        /// <summary>
        /// If d is not a RadioButton the change is ignored, but e.NewValue must still be a bool or
        /// the cast throws. Removal uses new delegate instances, which still match because
        /// delegates to the same static method compare equal.
        /// </summary>
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadioButton rb = d as RadioButton;

            if (rb != null)
            {
                // The listeners keep no per-control state. Everything they need is read from Tag
                // when the event fires, so Tag can be set or replaced after attaching.
                if ((bool)e.NewValue)
                {
                    rb.Loaded += new RoutedEventHandler( OnLoaded );
                    rb.Unchecked += new RoutedEventHandler( Unchecked );
                    rb.Checked += new RoutedEventHandler( Checked );
                }
                else
                {
                    rb.Loaded -= new RoutedEventHandler( OnLoaded );
                    rb.Unchecked -= new RoutedEventHandler( Unchecked );
                    rb.Checked -= new RoutedEventHandler( Checked );
                }
            }
        }
        /// <summary>
        /// Passes the control itself to the view model, unlike the other listeners, which pass only
        /// values. Loaded can fire again when the button re-enters the visual tree, so this call
        /// may repeat for one control.
        /// </summary>
        static void OnLoaded(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null)
            {
                var handler = rb.Tag as RadioButtonTag;
                if (handler != null)
                {
                    handler.Loaded( rb );
                }
            }
        }
        /// <summary>
        /// Checked and Unchecked each report the new state as a bool, so the view model sees both
        /// directions of a change.
        /// </summary>
        static void Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null)
            {
                var handler = rb.Tag as RadioButtonTag;
                if (handler != null)
                {
                    handler.UpdateRadioChecked( true );
                }
            }
        }
        static void Unchecked(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null)
            {
                var handler = rb.Tag as RadioButtonTag;
                if (handler != null)
                {
                    handler.UpdateRadioChecked( false );
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Sends every Click of a ToggleButton to a RadioButtonTag as a checked update of true,
    /// whatever the button's resulting IsChecked. RadioButton derives from ToggleButton, so it can
    /// also be attached here.
    /// </summary>
    public static class ToggleControlViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        /// <summary>
        /// Only Click is watched, so IsChecked changes made by binding or code are not reported.
        /// </summary>
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ToggleButton rb = d as ToggleButton;

            if (rb != null)
            {
                if ((bool)e.NewValue)
                {
                    rb.Click += new RoutedEventHandler( OnClick );
                }
                else
                {
                    rb.Click -= new RoutedEventHandler( OnClick );
                }
            }
        }
        static void OnClick(object sender, RoutedEventArgs e)
        {
            ToggleButton rb = sender as ToggleButton;
            if (rb != null)
            {
                var handler = rb.Tag as RadioButtonTag;
                if (handler != null)
                {
                    handler.UpdateRadioChecked( true );
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Shared by the RadioButton and ToggleButton handlers. With no ViewModel set, its calls do
    /// nothing.
    /// </summary>
    public class RadioButtonTag
    {
        public IRadioButtonViewModelHandler ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void Loaded(RadioButton ctrl)
        {
            if (ViewModel != null)
            {
                ViewModel.RadioButtonLoaded( PropertyName, ctrl );
            }
        }
        public void UpdateRadioChecked(bool isChecked)
        {
            if (ViewModel != null)
            {
                ViewModel.UpdateRadioChecked( PropertyName, isChecked );
            }
        }
    }

    /// <summary>
    /// Works like ToggleControlViewModelHandler but forwards to a ToggleButtonTag's Click, with no
    /// checked state.
    /// </summary>
    public static class ToggleButtonViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        /// <summary>
        /// Attaches to any ToggleButton, including CheckBox and RadioButton, since they derive from
        /// it.
        /// </summary>
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton rb = d as System.Windows.Controls.Primitives.ToggleButton;

            if (rb != null)
            {
                if ((bool)e.NewValue)
                {
                    rb.Click += new RoutedEventHandler( OnClick );
                }
                else
                {
                    rb.Click -= new RoutedEventHandler( OnClick );
                }
            }
        }
        /// <summary>
        /// Only the PropertyName is sent, not IsChecked.
        /// </summary>
        static void OnClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton rb = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (rb != null)
            {
                var handler = rb.Tag as ToggleButtonTag;
                if (handler != null)
                {
                    handler.Click();
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// A RepeatButton raises Click repeatedly while it is held, so the view model receives one
    /// RepeatButtonClick per repeat.
    /// </summary>
    public static class RepeatButtonViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.Primitives.RepeatButton rb = d as System.Windows.Controls.Primitives.RepeatButton;

            if (rb != null)
            {
                if ((bool)e.NewValue)
                {
                    rb.Click += new RoutedEventHandler( OnClick );
                }
                else
                {
                    rb.Click -= new RoutedEventHandler( OnClick );
                }
            }
        }
        static void OnClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.RepeatButton rb = sender as System.Windows.Controls.Primitives.RepeatButton;
            if (rb != null)
            {
                var handler = rb.Tag as RepeatButtonTag;
                if (handler != null)
                {
                    handler.Click();
                }
            }
        }
        #endregion
    }

    public class RepeatButtonTag
    {
        public IRepeatButtonViewModel ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void Click()
        {
            if (ViewModel != null)
            {
                ViewModel.RepeatButtonClick( PropertyName );
            }
        }
    }

    public class ToggleButtonTag
    {
        public IToggleButtonViewModel ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void Click()
        {
            if (ViewModel != null)
            {
                ViewModel.Click( PropertyName );
            }
        }
    }

    /// <summary>
    /// Forwards any FrameworkElement's SizeChanged with both the previous and the new size.
    /// </summary>
    public static class SizeChangedHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement fe = d as FrameworkElement;

            if (fe != null)
            {
                if ((bool)e.NewValue)
                {
                    fe.SizeChanged += new SizeChangedEventHandler( SizeChanged );
                }
                else
                {
                    fe.SizeChanged -= new SizeChangedEventHandler( SizeChanged );
                }
            }
        }

        /// <summary>
        /// The sender is the element whose Tag holds the SizeChangedTag. Sizes are in the
        /// device-independent units WPF reports.
        /// </summary>
        static void SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null)
            {
                var handler = fe.Tag as SizeChangedTag;
                if (handler != null)
                {
                    handler.SizeChanged( e.PreviousSize, e.NewSize );
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Passes PropertyName last, unlike the other tags.
    /// </summary>
    public class SizeChangedTag
    {
        public ISizeChangedViewModel ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void SizeChanged(Size previousSize, Size newSize)
        {
            if (ViewModel != null)
            {
                ViewModel.SizeChanged( previousSize, newSize, PropertyName );
            }
        }
    }

    /// <summary>
    /// Forwards the full current text on every change, including each keystroke and text set by a
    /// binding, rather than only a committed value.
    /// </summary>
    public static class TextBoxViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox text = d as TextBox;

            if (text != null)
            {
                if ((bool)e.NewValue)
                {
                    text.TextChanged += new TextChangedEventHandler( OnTextChanged );
                }
                else
                {
                    text.TextChanged -= new TextChangedEventHandler( OnTextChanged );
                }
            }
        }


        static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox text = sender as TextBox;
            if (text != null && text.Tag != null)
            {
                var tag = text.Tag as TextBoxTag;
                if (tag != null)
                {
                    tag.TextChanged( text.Text );
                }
            }
        }
        #endregion
    }

    public class TextBoxTag
    {
        public ITextBoxViewModel ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void TextChanged(string newText)
        {
            if (ViewModel != null)
            {
                ViewModel.TextChanged( PropertyName, newText );
            }
        }
    }

    /// <summary>
    /// ViewModel must be set before the box changes state, since UpdateCheck calls it directly. Its
    /// key is named Property, not PropertyName.
    /// </summary>
    public class CheckBoxTag
    {
        public ICheckBoxViewModel ViewModel { get; set; }
        public string Property { get; set; }

        public void UpdateCheck(bool isChecked)
        {
            ViewModel.UpdateCheck( Property, isChecked );
        }
    }

    /// <summary>
    /// Checked and Unchecked both go to one listener, which reads IsChecked instead of relying on
    /// which event fired.
    /// </summary>
    public static class CheckBoxViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( CheckboxHandler );
        public static void CheckboxHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.CheckBox rb = d as System.Windows.Controls.CheckBox;

            if (rb != null)
            {
                if ((bool)e.NewValue)
                {
                    rb.Checked += new RoutedEventHandler( ControlChecked );
                    rb.Unchecked += new RoutedEventHandler( ControlChecked );
                }
                else
                {
                    rb.Checked -= new RoutedEventHandler( ControlChecked );
                    rb.Unchecked -= new RoutedEventHandler( ControlChecked );
                }
            }
        }
        static void ControlChecked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox rb = sender as System.Windows.Controls.CheckBox;
            if (rb != null)
            {
                CheckBoxTag handler = rb.Tag as CheckBoxTag;
                if (handler != null)
                {
                    // A null IsChecked maps to false. Moving to the indeterminate state raises
                    // Indeterminate, which is not subscribed, so no update is sent then.
                    handler.UpdateCheck( rb.IsChecked.GetValueOrDefault( false ) );
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Reports a selection three ways: SelectedValue as a string, the SelectedItem object and its
    /// index.
    /// </summary>
    public static class ComboBoxViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.ComboBox cb = d as System.Windows.Controls.ComboBox;

            if (cb != null)
            {
                if ((bool)e.NewValue)
                {
                    cb.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler( SelectionChanged );
                }
                else
                {
                    cb.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler( SelectionChanged );
                }
            }
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, but sender is always this ComboBox because
        /// the listener is attached to it.
        /// </summary>
        static void SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ComboBox cb = sender as System.Windows.Controls.ComboBox;
            if (cb != null)
            {
                var handler = cb.Tag as ComboBoxChangedTag;
                if (handler != null)
                {
                    // A SelectedValue that is not a string arrives as null, and a cleared
                    // selection gives index -1.
                    handler.UpdateValue( cb.SelectedValue as string, cb.SelectedItem, cb.SelectedIndex );
                    // Marking the event handled stops it bubbling to ancestors. This happens only
                    // when a tag took it; boxes without a tag let it continue.
                    e.Handled = true;
                }
            }
        }
        #endregion
    }

    public class ComboBoxChangedTag
    {
        public IComboBoxViewModelHandler ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void UpdateValue(string selectedValue, object selectedTag, int selectedIndex)
        {
            if (ViewModel != null)
            {
                ViewModel.UpdateValue( PropertyName, selectedValue, selectedTag, selectedIndex );
            }
        }
    }

    /// <summary>
    /// Forwards MouseUp from any FrameworkElement, for any mouse button, without its arguments.
    /// </summary>
    public static class MouseUpViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement fe = d as FrameworkElement;

            if (fe != null)
            {
                if ((bool)e.NewValue)
                {
                    fe.MouseUp += new System.Windows.Input.MouseButtonEventHandler( MouseUp );
                }
                else
                {
                    fe.MouseUp -= new System.Windows.Input.MouseButtonEventHandler( MouseUp );
                }
            }
        }

        /// <summary>
        /// MouseUp bubbles, so a release over a child element also reaches this listener on the
        /// tagged ancestor.
        /// </summary>
        static void MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null)
            {
                var handler = fe.Tag as MouseUpTag;
                if (handler != null)
                {
                    handler.MouseUp();
                }
            }
        }
        #endregion
    }

    public class MouseUpTag
    {
        public IMouseUpViewModelHandler ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void MouseUp()
        {
            if (ViewModel != null)
            {
                ViewModel.MouseUp( PropertyName );
            }
        }
    }


    /// <summary>
    /// Forwards slider value changes and, for TuningSlider only, the start and end of a thumb drag.
    /// </summary>
    public static class SliderViewModelHandler
    {
        #region Handler
        public static PropertyChangedCallback Callback => new PropertyChangedCallback( Handler );
        /// <summary>
        /// ValueChanged and MouseEnter are attached and detached together. The thumb drag listeners
        /// added later are not part of this pair.
        /// </summary>
        public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.Slider s = d as System.Windows.Controls.Slider;

            if (s != null)
            {
                if ((bool)e.NewValue)
                {
                    s.ValueChanged += new RoutedPropertyChangedEventHandler<double>( ValueChanged );
                    s.MouseEnter += new System.Windows.Input.MouseEventHandler( OnMouseEnter );
                }
                else
                {
                    s.ValueChanged -= new RoutedPropertyChangedEventHandler<double>( ValueChanged );
                    s.MouseEnter -= new System.Windows.Input.MouseEventHandler( OnMouseEnter );
                }
            }
        }

        /// <summary>
        /// Drag listeners are added lazily, on a mouse entry, when the template's thumb can be
        /// looked up. A plain Slider is skipped because ThumbEventsRegistered exists only on
        /// TuningSlider.
        /// </summary>
        static void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TuningSlider slider = sender as TuningSlider;
            if (slider == null)
                return;

            // The flag makes the hookup happen once per slider, so each drag raises one start and
            // one end. If the template names no Thumb PART_Thumb, the flag stays clear and later
            // entries try again.
            if( !slider.ThumbEventsRegistered ) {
                ControlTemplate template = slider.Template;

                if (slider.Template != null) {
                    Thumb thumb = slider.Template.FindName( "PART_Thumb", slider ) as Thumb;
                    if (thumb != null)
                    {
                        slider.ThumbEventsRegistered = true;

                        thumb.DragStarted += new DragStartedEventHandler( OnDragStarted );
                        thumb.DragCompleted += new DragCompletedEventHandler( OnDragCompleted );
                    }
                }
            }
        }

        /// <summary>
        /// The thumb's TemplatedParent is the slider whose template created it, which leads back to
        /// the SliderTag. A drag start reports capture as true.
        /// </summary>
        static void OnDragStarted(object sender, DragStartedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null && fe.TemplatedParent != null)
            {
                System.Windows.Controls.Slider sldr = fe.TemplatedParent as System.Windows.Controls.Slider;
                if (sldr != null)
                {
                    SliderTag handler = sldr.Tag as SliderTag;
                    if (handler != null)
                    {
                        handler.MouseCaptureChanged( true );
                    }
                }
            }
        }
        /// <summary>
        /// Reports capture as false. A cancelled drag also ends here.
        /// </summary>
        static void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null && fe.TemplatedParent != null)
            {
                System.Windows.Controls.Slider sldr = fe.TemplatedParent as System.Windows.Controls.Slider;
                if (sldr != null)
                {
                    SliderTag handler = sldr.Tag as SliderTag;
                    if (handler != null)
                    {
                        handler.MouseCaptureChanged( false );
                    }
                }
            }
        }

        /// <summary>
        /// A TuningSlider is a Slider, so either cast gives the same reference. Only the new value
        /// is sent.
        /// </summary>
        static void ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            System.Windows.Controls.Slider sldr = sender as TuningSlider;
            if (sldr == null)
                sldr = sender as System.Windows.Controls.Slider;
            if (sldr != null)
            {
                SliderTag handler = sldr.Tag as SliderTag;
                if (handler != null)
                {
                    // ValueChanged also fires for changes made by code or bindings, so a view
                    // model that sets the slider's value receives it back here.
                    handler.UpdateValue( e.NewValue );
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// MouseCaptureChanged here reflects thumb drags only, as reported by the slider handler.
    /// </summary>
    public class SliderTag
    {
        public ISliderViewModel ViewModel { get; set; }

        public string PropertyName { get; set; }

        public void UpdateValue(double newValue)
        {
            if (ViewModel != null)
            {
                ViewModel.UpdateValue( PropertyName, newValue );

            }
        }
        /// <summary>
        /// Unlike UpdateValue, this calls ViewModel directly, so ViewModel must be set before a
        /// drag starts.
        /// </summary>
        public void MouseCaptureChanged(bool isCaptured)
        {
            ViewModel.MouseCaptureChanged( PropertyName, isCaptured );
        }
    }



}

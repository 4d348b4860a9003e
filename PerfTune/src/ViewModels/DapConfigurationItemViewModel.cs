/*
 * Backs one row of the Dap configuration list, built from a TuningControl. The shown name is the
 * override name from control settings when that is non-empty, and otherwise the control's Name.
 * The row also holds a displayed flag, an order value and automation ids derived from the control
 * id. Three attached properties hook view elements to shared handlers that call UpdateCheck,
 * ButtonClick and the mouse methods here. The Up and Down buttons raise OnMove with the control id
 * and -1 or +1. Display writes the displayed state to the row, the control and the Dap settings,
 * then tells the control its values changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon;
using BravaRex.Common;

namespace PerfTune.ViewModels
{
    public class DapConfigurationItemViewModel : ViewModelBase<DapConfigurationItemViewModel>, ICheckBoxViewModel, IButtonViewModel, IMouseMoveViewModelHandler
    {
        /// <summary>
        /// Receives the control id and the step: -1 moves up, +1 moves down.
        /// </summary>
        public delegate void MoveHandler(string id, int direction);

        /// <summary>
        /// These strings serve both as the ButtonTag property names and as the cases in
        /// ButtonClick, so the two must stay equal.
        /// </summary>
        private const string UpCommand = "Up";
        private const string DownCommand = "Down";

        private TuningControl tuningControl;
        private IControlSettings controlSettings;

        /// <summary>
        /// Resolves IControlSettings from the container; the other constructor takes the settings
        /// directly.
        /// </summary>
        public DapConfigurationItemViewModel(TuningControl ctrl) : this(ctrl, IoC.Resolve<IControlSettings>())
        {
        }

        public DapConfigurationItemViewModel(TuningControl ctrl, IControlSettings settings)
        {
            controlSettings = settings;

            MouseTag = new MouseMoveTag { PropertyName = "Mouse", ViewModel = this };
            UpTag = new ButtonTag { PropertyName = UpCommand, ViewModel = this };
            DownTag = new ButtonTag { PropertyName = DownCommand, ViewModel = this };

            tuningControl = ctrl;

            // GetState may return null; in that case, or when the override name is empty, the
            // control's Name is used.
            var state = controlSettings.GetState(ctrl.Id);
            if (state != null && !string.IsNullOrEmpty(state.OverrideDapName))
            {
                DisplayName = state.OverrideDapName;
            }
            else
            {
                DisplayName = ctrl.Name;
            }
            // Copied once here; later changes reach the row only through Display.
            IsDisplayed = ctrl.IsDisplayedInDap;


            DisplayedTag = new CheckBoxTag { Property = "Displayed", ViewModel = this };

            // Starts at the control's SortOrder; the category view model overwrites it after a
            // reorder.
            DapOrder = ctrl.SortOrder;
            Id = ctrl.Id;

            // Formatted with neutral culture, so control id "42" gives "DapConfig:42".
            DapConfigAutomationId = StringHelpers.FormatNeutral("DapConfig:{0}", ctrl.Id);
            DapNameAutomationId = StringHelpers.FormatNeutral("DapName:{0}", ctrl.Id);
            DapUpAutomationId = StringHelpers.FormatNeutral("DapUp:{0}", ctrl.Id);
            DapDownAutomationId = StringHelpers.FormatNeutral("DapDown:{0}", ctrl.Id);
        }

        bool isSelected = false;
        bool isMouseOver = false;

        public bool IsMouseOver
        {
            get
            {
                return isMouseOver;
            }
            set
            {
                isMouseOver = value;
                NotifyPropertyChanged(p => p.IsMouseOver);
            }
        }

        public bool IsSelected
        {
            get
            {
                return false;
            }
            set
            {
                isSelected = value;
                NotifyPropertyChanged(p => p.IsSelected);
            }
        }

        public MouseMoveTag MouseTag { get; private set; }

        public ButtonTag UpTag { get; private set; }

        public ButtonTag DownTag { get; private set; }

        public CheckBoxTag DisplayedTag { get; private set; }

        /// <summary>
        /// DapOrder, IsDisplayed and DisplayName are plain auto-properties that raise no change
        /// notification by themselves.
        /// </summary>
        public int DapOrder { get; set; }

        public bool IsDisplayed { get; set; }

        public string DisplayName { get; set; }

        public string Id { get; private set; }

        public string DapConfigAutomationId { get; private set; }

        public string DapNameAutomationId { get; private set; }

        public string DapUpAutomationId { get; private set; }

        public string DapDownAutomationId { get; private set; }

        /// <summary>
        /// Each attached property is a bool defaulting to false whose change callback is the
        /// matching shared handler.
        /// </summary>
        public static readonly DependencyProperty MouseMoveHandlerProperty =
            DependencyProperty.RegisterAttached("MouseMoveHandler", typeof(bool), typeof(DapConfigurationItemViewModel),
            new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));

        public static bool GetMouseMoveHandler(DependencyObject obj) { return (bool)obj.GetValue(MouseMoveHandlerProperty); }
        public static void SetMouseMoveHandler(DependencyObject obj, bool value) { obj.SetValue(MouseMoveHandlerProperty, value); }

        public static readonly DependencyProperty DisplayHandlerProperty =
            DependencyProperty.RegisterAttached("DisplayHandler", typeof(bool), typeof(DapConfigurationItemViewModel),
            new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));

        public static bool GetDisplayHandler(DependencyObject obj) { return (bool)obj.GetValue(DisplayHandlerProperty); }
        public static void SetDisplayHandler(DependencyObject obj, bool value) { obj.SetValue(DisplayHandlerProperty, value); }

        public static readonly DependencyProperty ButtonHandlerProperty =
            DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(DapConfigurationItemViewModel),
            new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        public static bool GetButtonHandler(DependencyObject obj) { return (bool)obj.GetValue(ButtonHandlerProperty); }
        public static void SetButtonHandler(DependencyObject obj, bool value) { obj.SetValue(ButtonHandlerProperty, value); }

        /// <summary>
        /// Updates the row, the control object and the Dap settings service in that order, then
        /// raises the control's update notification.
        /// </summary>
        public void Display(bool display)
        {
            IsDisplayed = display;
            // Raised by name because the IsDisplayed auto-property does not notify on its own.
            NotifyPropertyChanged("IsDisplayed");

            tuningControl.IsDisplayedInDap = display;
            IDapSettings dapSettings = IoC.Resolve<IDapSettings>();
            dapSettings.UpdateVisibility(tuningControl.Id, display);
            // Subscribers to the control's update event, such as the category view model, can then
            // recompute their select-all state.
            tuningControl.NotifyValuesUpdated();
        }

        /// <summary>
        /// Shows the wait cursor while Display updates the control and the Dap settings.
        /// </summary>
        public void UpdateCheck(string propertyName, bool isChecked)
        {
            CursorManager.StartWaitCursor();
            Display(isChecked);
            CursorManager.StopWaitCursor();
        }

        /// <summary>
        /// Any name other than "Up" or "Down" moves nothing but still sets IsSelected.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case UpCommand:
                    Move(-1);
                    break;
                case DownCommand:
                    Move(1);
                    break;
            }

            IsSelected = true;
        }

        public event MoveHandler OnMove;

        private void Move(int direction)
        {
            // With no subscriber the move request is dropped.
            if (OnMove != null)
            {
                OnMove(tuningControl.Id, direction);
            }
        }

        /// <summary>
        /// Hover state for the view; the property name passed in is not used.
        /// </summary>
        public void MouseEnter(string propertyName)
        {
            IsMouseOver = true;
        }

        public void MouseLeave(string propertyName)
        {
            IsMouseOver = false;
        }

        public void MouseMove(string propertyName, object sender, MouseEventArgs e)
        {
            //Not currently used
        }
    }
}

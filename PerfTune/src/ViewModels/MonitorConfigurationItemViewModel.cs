/*
 * One row in the monitor configuration list, mirroring a BasicMonitor's name, visibility, order
 * and limits. Four attached properties route mouse, button and checkbox events from the view into
 * UpdateCheck, ButtonClick, MouseUp and the mouse enter and leave handlers. Visibility, order and
 * selection changes go to an IMonitoringManager resolved on each call. The monitor's
 * DisplayChanged event copies SortOrder and visibility back into the row.
 */
namespace PerfTune.ViewModels
{
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;
    using Managers;
    using PerfTune.Interfaces;
    using BravaRex.Common;
    using PerfTune.ViewModelHelpers;
    using System.Windows;
    using System.Windows.Input;

    public class MonitorConfigurationItemViewModel : ViewModelBase<MonitorConfigurationItemViewModel>, ICheckBoxViewModel, IButtonViewModel, IMouseUpViewModelHandler, IMouseMoveViewModelHandler
    {
        /// <summary>
        /// The four attached properties are registered in the static constructor rather than
        /// inline.
        /// </summary>
        public static readonly DependencyProperty MouseUpHandlerProperty;

        public static readonly DependencyProperty ButtonHandlerProperty;

        public static readonly DependencyProperty CheckboxHandlerProperty;

        public static readonly DependencyProperty MouseMoveHandlerProperty;

        /// <summary>
        /// These names are used both as button tag names and as switch cases in ButtonClick, so
        /// they must stay in sync.
        /// </summary>
        const string UpCommand = "Up";
        const string DownCommand = "Down";

        private BasicMonitor monitor;
        private bool isSelected = false;
        private bool isVisible = false;
        private bool isMouseOver = false;

        private IMonitorSettings monitorSettings;

        /// <summary>
        /// Each registration pairs an attached bool property, default false, with the helper
        /// callback that forwards that kind of event to this view model.
        /// </summary>
        static MonitorConfigurationItemViewModel()
        {
            MouseMoveHandlerProperty =
                DependencyProperty.RegisterAttached(
                "MouseMoveHandler",
                typeof(bool),
                typeof(MonitorConfigurationItemViewModel),
                new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));

            MouseUpHandlerProperty =
                DependencyProperty.RegisterAttached(
                "MouseUpHandler",
                typeof(bool),
                typeof(MonitorConfigurationItemViewModel),
                new UIPropertyMetadata(false, MouseUpViewModelHandler.Callback));

            ButtonHandlerProperty =
                DependencyProperty.RegisterAttached(
                "ButtonHandler",
                typeof(bool),
                typeof(MonitorConfigurationItemViewModel),
                new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

            CheckboxHandlerProperty =
                DependencyProperty.RegisterAttached(
                "CheckboxHandler",
                typeof(bool),
                typeof(MonitorConfigurationItemViewModel),
                new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));
        }

        public MonitorConfigurationItemViewModel(BasicMonitor monitor)
        {
            Id = monitor.Id;
            this.monitor = monitor;

            DisplayName = monitor.DisplayName;
            IsVisible = monitor.Visible;
            // Subscribing keeps the row in step with later monitor changes; the monitor holds a
            // reference to this view model through the handler.
            this.monitor.DisplayChanged += DisplayChanged;

            // Automation identifiers embed the monitor id; an id of 7 gives MonitorConfig:7,
            // MonitorName:7, MonitorUp:7 and MonitorDown:7.
            MonitorAutomationId = StringHelpers.FormatNeutral("MonitorConfig:{0}", monitor.Id);
            MonitorNameAutomationId = StringHelpers.FormatNeutral("MonitorName:{0}", monitor.Id);
            MonitorUpAutomationId = StringHelpers.FormatNeutral("MonitorUp:{0}", monitor.Id);
            MonitorDownAutomationId = StringHelpers.FormatNeutral("MonitorDown:{0}", monitor.Id);

            CheckedTag = new CheckBoxTag { Property = "CHECKED", ViewModel = this };
            MouseUpTag = new MouseUpTag { PropertyName = "ItemClicked", ViewModel = this };
            MouseTag = new MouseMoveTag { PropertyName = "Mouse", ViewModel = this };
            UpTag = new ButtonTag { PropertyName = UpCommand, ViewModel = this };
            DownTag = new ButtonTag { PropertyName = DownCommand, ViewModel = this };

            SortOrder = monitor.SortOrder;
            MonitorMaximum = monitor.Maximum;
            MonitorMinimum = monitor.Minimum;
            monitorSettings = IoC.Resolve<IMonitorSettings>();
            Contract.Assert(monitorSettings != null, "monitorSettings must not be null");
        }

        public bool IsMouseOver
        {
            get
            {
                return isMouseOver;
            }
            set
            {
                // Notifies on every set, even when the value is unchanged.
                isMouseOver = value;
                NotifyPropertyChanged("IsMouseOver");
            }
        }

        public decimal MonitorMinimum { get; set; }
        public decimal MonitorMaximum { get; set; }
        public int SortOrder { get; private set; }
        public string Id { get; set; }

        public CheckBoxTag CheckedTag { get; set; }
        public MouseMoveTag MouseTag { get; set; }
        public ButtonTag UpTag { get; set; }
        public ButtonTag DownTag { get; set; }

        public string DisplayName { get; set; }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                isVisible = value;
                NotifyPropertyChanged(p => p.IsVisible);
            }
        }

        public MouseUpTag MouseUpTag { get; set; }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public string MonitorAutomationId { get; private set; }

        public string MonitorNameAutomationId { get; private set; }

        public string MonitorUpAutomationId { get; private set; }

        public string MonitorDownAutomationId { get; private set; }

        public static bool GetMouseMoveHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseMoveHandlerProperty);
        }
        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseMoveHandlerProperty, value);
        }

        public static bool GetMouseUpHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseUpHandlerProperty);
        }
        public static void SetMouseUpHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseUpHandlerProperty, value);
        }

        public static bool GetCheckboxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(CheckboxHandlerProperty);
        }
        public static void SetCheckboxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(CheckboxHandlerProperty, value);
        }

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }
        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Wraps the update in the wait cursor. It acts only when the checkbox differs from the
        /// monitor's visibility, so a repeated click with the same state does nothing.
        /// </summary>
        public void UpdateCheck(string propertyName, bool isChecked)
        {
            CursorManager.StartWaitCursor();

            if (isChecked != monitor.Visible)
            {
                // update our monitor manager and the state manager
                IMonitoringManager monitoringManager = IoC.Resolve<IMonitoringManager>();
                // The monitor is updated before the manager is told, so UpdateMonitorVisibility
                // sees the new value.
                monitor.Visible = isChecked;
                monitoringManager.UpdateMonitorVisibility(this, monitor.Id);
                SelectItem(true);
            }

            CursorManager.StopWaitCursor();
        }

        public void SelectItem(bool selected)
        {
            // Only a mismatch is tested, so passing false for a selected row still asks the
            // manager to select it. IsSelected itself is not changed here.
            if (IsSelected != selected)
            {
                IMonitoringManager monitoringManager = IoC.Resolve<IMonitoringManager>();
                monitoringManager.SelectConfigurationItem(monitor.Id);
            }
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                // Up asks the manager to move the monitor by -1 and Down by +1; any other name
                // skips the move.
                case UpCommand:
                    {
                        Move(-1);
                        break;
                    }
                case DownCommand:
                    {
                        Move(1);
                        break;
                    }
            }

            // The row is selected after any button press, moved or not.
            SelectItem(true);
        }

        /// <summary>
        /// A mouse release anywhere on the row selects it.
        /// </summary>
        public void MouseUp(string propertyName)
        {
            // clicked
            SelectItem(true);
        }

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

        }

        /// <summary>
        /// The manager is given only the monitor id and the direction.
        /// </summary>
        void Move(int direction)
        {
            IMonitoringManager monitoringManager = IoC.Resolve<IMonitoringManager>();
            monitoringManager.MoveMonitor(monitor.Id, direction);
        }

        /// <summary>
        /// The monitorId argument is not checked; the row always reads its own monitor.
        /// </summary>
        void DisplayChanged(object sender, string monitorId)
        {
            // SortOrder has a private auto-setter that raises nothing, so it is announced
            // explicitly below; IsVisible's setter notifies by itself.
            SortOrder = monitor.SortOrder;
            IsVisible = monitor.Visible;
            NotifyPropertyChanged("MonitorVisible");
            NotifyPropertyChanged(nameof(SortOrder));
        }
    }
}

/*
 * Presents one stress test as a selectable row with a day, hour and minute duration picker. The
 * constructor copies the test's fields, builds automation ids and the option lists, and subscribes
 * to the stress-test manager so selection stays in step with the manager's SelectedTestIds.
 * Selection goes out through SelectTest to the manager and comes back through
 * OnSelectedTestChanged, with the isUpdating flag suppressing the echo. Duration is held in
 * seconds in TestDuration and recomputed when a combo box reports a change, after which
 * OnTestDurationChanged fires.
 */
using IntelOverclockingSDK;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PerfTune.ViewModels
{
	public class StressTestItemViewModel : ViewModelBase<StressTestItemViewModel>, IRadioButtonViewModel, IRadioButtonViewModelHandler, IComboBoxViewModelHandler
	{
        /// <summary>
        /// Raised after UpdateValue recomputes TestDuration; it carries no arguments, so listeners
        /// read TestDuration themselves.
        /// </summary>
        public event Action OnTestDurationChanged;

        /// <summary>
        /// True only while OnSelectedTestChanged is refreshing state; UpdateRadioChecked ignores
        /// calls in that window so a refresh from the manager is not sent back to it as a new
        /// selection.
        /// </summary>
        private bool isUpdating = false;

        private bool isEnabled = false;

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                isEnabled = value;
                NotifyPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Registers the three attached boolean properties, each routing changes to the matching
        /// helper's Callback. The static fields below are assigned only here, so they are set
        /// before any Get or Set accessor can run.
        /// </summary>
        static StressTestItemViewModel()
        {
            ComboBoxHandlerProperty = DependencyProperty.RegisterAttached("ComboBoxHandler",
                typeof(bool), typeof(StressTestItemViewModel), new UIPropertyMetadata(false, ComboBoxViewModelHandler.Callback));

            TextBoxHandlerProperty = DependencyProperty.RegisterAttached("TextBoxHandler",
                typeof(bool), typeof(StressTestItemViewModel), new UIPropertyMetadata(false, TextBoxViewModelHandler.Callback));

            RadioButtonHandlerProperty = DependencyProperty.RegisterAttached("RadioButtonHandler",
                typeof(bool), typeof(StressTestItemViewModel), new UIPropertyMetadata(false, RadioButtonViewModelHandler.Callback));
        }

        public StressTestItemViewModel(StressTest test)
        {
            stressTest = test;
            // A null or empty name falls back to the id, and whichever value is chosen also
            // becomes the radio-button tag's property name.
            if (string.IsNullOrEmpty(test.Name))
            {
                Name = test.Id;
            }
            else
            {
                Name = test.Name;
            }

            Description = test.Description;
            Id = test.Id;
            IsCheckedTag = new RadioButtonTag() { PropertyName = Name, ViewModel = this };

            IStressTestManager manager = IoC.Resolve<IStressTestManager>();

            // The subscription ties this row to the manager's selection changes; the check below
            // covers a test that was already selected before this row was built.
            manager.OnSelectedTestChanged += OnSelectedTestChanged;

            if (manager.SelectedTestIds.Contains(this.Id))
            {
                this.TestSelected = true;
                this.IsEnabled = true;
            }

            this.DurationDaysAutomationId = "StressTestDuration:Days:" + test.Id;
            this.DurationHoursAutomationId = "StressTestDuration:Hours:" + test.Id;
            this.DurationMinutesAutomationId = "StressTestDuration:Minutes:" + test.Id;
            this.DurationAutomationId = "StressTestDuration:TestDuration:" + test.Id;
            this.CheckboxAutomationId = "StressTestSelected:" + test.Id;
            this.HelpAutomationId = "StressTestInfoButton:" + test.Id;
            DaysTag = new ComboBoxChangedTag() { PropertyName = "Days", ViewModel = this };
            MinutesTag = new ComboBoxChangedTag() { PropertyName = "Minutes", ViewModel = this };
            HoursTag = new ComboBoxChangedTag() { PropertyName = "Hours", ViewModel = this };
            // Labels run from 0 to 30 days, 0 to 59 minutes and 0 to 23 hours, using the singular
            // unit only for 1, so each list position equals its numeric value.
            PossibleDays = new List<string>();
            for (int i = 0; i < 31; i++)
            {
                if (i == 1)
                {
                    PossibleDays.Add(i + " Day");
                }
                else
                {
                    PossibleDays.Add(i + " Days");
                }
            }
            PossibleMinutes = new List<string>();
            for (int i = 0; i < 60; i++)
            {
                if (i == 1)
                {
                    PossibleMinutes.Add(i + " Minute");
                }
                else
                {
                    PossibleMinutes.Add(i + " Minutes");
                }
            }
            PossibleHours = new List<string>();
            for (int i = 0; i < 24; i++)
            {
                if (i == 1)
                {
                    PossibleHours.Add(i + " Hour");
                }
                else
                {
                    PossibleHours.Add(i + " Hours");
                }
            }
            // Default duration is five minutes: day 0 and hour 0 with minute 5 gives TimeSpan(0,
            // 5, 0), so TestDuration starts at 300 seconds.
            CurrentMinute = 5;
            TestDuration =(int)(new TimeSpan(this.CurrentDay*24 + this.CurrentHour , this.CurrentMinute, 0).TotalSeconds);
        }

        public int CurrentMinute { get;  set;}

        public int CurrentHour { get;  set;}

        public int CurrentDay { get;  set;}

		public ComboBoxChangedTag DaysTag { get; set; }

        public ComboBoxChangedTag HoursTag { get; set; }

        public ComboBoxChangedTag MinutesTag { get; set; }

        public List<string> PossibleHours { get; set; }

        public List<string> PossibleMinutes { get; set; }

        public List<string> PossibleDays { get; private set; }

        public string DurationDaysAutomationId { get; private set; }

        public string DurationHoursAutomationId { get; private set; }

        public string DurationMinutesAutomationId { get; private set; }

        public string DurationAutomationId { get; private set; }

        public string CheckboxAutomationId { get; private set; }

        public string HelpAutomationId { get; private set; }

        private StressTest stressTest;

        /// <summary>
        /// Total duration in seconds, derived from CurrentDay, CurrentHour and CurrentMinute rather
        /// than stored independently.
        /// </summary>
        public int TestDuration { get; set; }

        /// <summary>
        /// Leaves every member at its default and skips the manager subscription and option lists
        /// built by the public constructor.
        /// </summary>
        private StressTestItemViewModel() { }

        public RadioButtonTag IsCheckedTag { get; set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Id { get; private set; }

        public bool TestSelected { get;  set; }

        public static bool GetComboBoxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ComboBoxHandlerProperty);
        }

        public static void SetComboBoxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ComboBoxHandlerProperty, value);
        }

        public static readonly DependencyProperty ComboBoxHandlerProperty;

        public static bool GetRadioButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(RadioButtonHandlerProperty);
        }

        public static void SetRadioButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(RadioButtonHandlerProperty, value);
        }

        public static readonly DependencyProperty RadioButtonHandlerProperty;

        public static bool GetTextBoxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(TextBoxHandlerProperty);
        }

        public static void SetTextBoxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(TextBoxHandlerProperty, value);
        }

        public static readonly DependencyProperty TextBoxHandlerProperty;

        /// <summary>
        /// Forwards the choice to the manager by id; TestSelected and IsEnabled here change only
        /// when the manager's change event reaches OnSelectedTestChanged.
        /// </summary>
        public void SelectTest(bool selected)
        {
            IStressTestManager manager = IoC.Resolve<IStressTestManager>();
            manager.SelectTest(this.Id, selected);
        }

        public void RadioButtonLoaded(string propertyName, RadioButton ctrl)
        {
            
        }

        public void UpdateRadioChecked(string propertyName, bool isChecked)
        {
            if (!isUpdating)
            {
                this.SelectTest(isChecked);
            }
        }

        /// <summary>
        /// The arguments are not read; the duration is rebuilt from the current day, hour and
        /// minute properties. Days are folded into hours because this TimeSpan constructor takes
        /// hours, minutes and seconds: day 1, hour 2, minute 30 gives 26 hours, 30 minutes and
        /// 95400 seconds.
        /// </summary>
        public void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex)
        {
            int totalHours = (this.CurrentDay * 24) + this.CurrentHour;
            TestDuration = (int)(new TimeSpan(totalHours, CurrentMinute , 0).TotalSeconds);

            this.OnTestDurationChanged?.Invoke();
        }

        /// <summary>
        /// Re-reads membership in SelectedTestIds instead of comparing testId, so every row
        /// refreshes on any selection change. IsEnabled notifies through its own setter, while
        /// TestSelected needs the explicit notification below.
        /// </summary>
        private void OnSelectedTestChanged(object sender, string testId)
        {
            this.isUpdating = true;

            IStressTestManager manager = IoC.Resolve<IStressTestManager>();
            this.TestSelected = manager.SelectedTestIds.Contains(this.Id);
            IsEnabled = TestSelected;
            this.NotifyPropertyChanged(nameof(TestSelected));

            this.isUpdating = false;
        }
    }
}

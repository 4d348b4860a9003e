/*
 * Represents one navigation entry that tracks whether its target view is the one currently shown
 * and whether the current navigation mode allows it. The constructor subscribes OnViewChanged to
 * the primary display view model resolved from IoC, so Active follows each view change.
 * UpdateEnabled turns IsEnabled on only for modes in the list given at construction. ButtonClick
 * navigates only while enabled, and Navigate asks the primary display to change to DisplayView
 * while a wait cursor is shown. IsEnabled, IsBeta and Active raise PropertyChanged for bindings.
 */
namespace PerfTune.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using Interfaces;
    using BravaRex.Common;
    using PerfTuneCommon;
    using PerfTune.ViewModelHelpers;


    /// <summary>
    /// A navigation entry that switches the primary display view.
    /// </summary>
    public class NavigationItemViewModel : INotifyPropertyChanged, IButtonViewModel
    {
        #region Events

        /// <summary>
        /// Provides the proper implementation of the <see cref="INotifyPropertyChanged"/> 
        /// interface.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Resolved from IoC on every access rather than cached, so the constructor's subscription
        /// and Navigate each use whatever instance the container returns at that moment.
        /// </summary>
        public static IPrimaryDisplayViewModel PrimaryDisplayViewModel
        {
            get { return IoC.Resolve<IPrimaryDisplayViewModel>(); }
        }

        /// <summary>
        /// Built from the constructor's list, so duplicate modes collapse. Membership alone decides
        /// IsEnabled in UpdateEnabled.
        /// </summary>
        private HashSet<NavigationMode> validNavigationModes;         

        private bool isEnabled = false;
        public bool IsEnabled 
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                NotifyPropertyChanged("IsEnabled");
            }        
        }

        private bool isBeta = false;
        public bool IsBeta
        {
            get { return isBeta; }
            set
            {
                isBeta = value;
                NotifyPropertyChanged("IsBeta");
            }
        }
        /// <summary>
        /// A plain auto-property, so setting it directly raises nothing. Bindings learn of changes
        /// only through OnViewChanged, which raises "Active" after updating it.
        /// </summary>
        public bool Active { get; set; }
        public string DisplayName { get; set; }
        public string AutomationId { get; set; }
        public CurrentView DisplayView { get; private set; }
        public string SubNavigationId { get; set; }
        public ButtonTag ButtonTag { get; set; }

        /// <summary>
        /// Registered as an attached bool defaulting to false. Each change of its value is passed
        /// to ButtonViewModelHandler.Callback.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
                DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(NavigationItemViewModel),
                                                    new UIPropertyMetadata(false, ViewModelHelpers.ButtonViewModelHandler.Callback));                                

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        #region Initialization 
        /// <summary>
        /// validModes must not be null, because the HashSet constructor throws
        /// ArgumentNullException on null.
        /// </summary>
        public NavigationItemViewModel(CurrentView view, string subNavigationId, List<NavigationMode> validModes)
        {
            this.validNavigationModes = new HashSet<NavigationMode>(validModes);
            this.SubNavigationId = subNavigationId;
            this.DisplayView = view;
            
            // The item starts inactive and changes only when the primary display raises
            // OnViewChanged.
            Active = false;

            PrimaryDisplayViewModel.OnViewChanged += OnViewChanged; 

            // For a view named Home, the id is "Navigation:Home". With sub id Cpu it becomes
            // "Navigation:Home:Cpu". A null or empty sub id keeps the short form.
            this.AutomationId = "Navigation:" + view.ToString();
            if (!string.IsNullOrEmpty(this.SubNavigationId))
            {
                this.AutomationId = StringHelpers.FormatUI("Navigation:{0}:{1}", view.ToString(), this.SubNavigationId);
            }

            this.ButtonTag = new ButtonTag()
            {
                PropertyName = "Click",
                ViewModel    = this
            };
        }

        /// <summary>
        /// Assigns IsEnabled on every call, so PropertyChanged fires even when the value is
        /// unchanged.
        /// </summary>
        public void UpdateEnabled(NavigationMode mode)
        {
            if (this.validNavigationModes.Contains(mode))
            {
                this.IsEnabled = true;
            }
            else
            {
                this.IsEnabled = false;
            }                
        }

        /// <summary>
        /// propertyName is not used. A click on a disabled item does nothing.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            if (IsEnabled)
            {
                Navigate();
            }
        }

        /// <summary>
        /// Does not check IsEnabled itself, so direct callers bypass the mode filter.
        /// </summary>
        public void Navigate()
        {
            Managers.CursorManager.StartWaitCursor();           
            PrimaryDisplayViewModel.ChangeView(DisplayView);
            Managers.CursorManager.StopWaitCursor();
        } 

        private static Interfaces.IManualViewController GetManualViewController()
        {
            return IoC.Resolve<Interfaces.IManualViewController>();
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));            
        }

        /// <summary>
        /// Raises "Active" on every view change, even when the value stays the same.
        /// </summary>
        private void OnViewChanged(CurrentView view)
        {
            if (view == this.DisplayView)
            {
                Active = true;
            }
            else
            {
                Active = false;
            }

            NotifyPropertyChanged("Active");

        }
        #endregion 
    }
}

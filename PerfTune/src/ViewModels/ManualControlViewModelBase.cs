/*
 * Base for view models that present one tuning control in manual tuning. The wrapped TuningControl
 * supplies SortOrder, TuningOrder and Id. Derived classes fill the display and state properties
 * through their protected setters. A context menu reaches the view model through the
 * MenuItemHandler attached property: the "Discard" tag built in the constructor comes back to
 * MenuClick, which calls the overridable DiscardChanges.
 */
namespace PerfTune.ViewModels
{
    using Intel.Overclocking.SDK.Profile;
    using BravaRex.Common;
    using PerfTuneCommon.DataClasses;
    using PerfTuneCommon.Interfaces;
    using Managers;
    using PerfTune.ViewModelHelpers;
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.Windows;

    /// <summary>
    /// A base ManualControlViewModel stub.
    /// </summary>
    public abstract class ManualControlViewModelBase : ViewModelBase<ManualControlViewModelBase>, IMenuItemViewModel, IDisposable
    {
        /// <summary>
        /// Attached bool property, default false, whose change callback is
        /// MenuItemViewModelHandler.Handler; the static Get/Set pair below is the accessor pair WPF
        /// needs to set it from XAML.
        /// </summary>
        public static readonly DependencyProperty MenuItemHandlerProperty =
           DependencyProperty.RegisterAttached(
           "MenuItemHandler",
           typeof(bool),
           typeof(ManualControlViewModelBase),
           new UIPropertyMetadata(false, MenuItemViewModelHandler.Handler));

        /// <summary>
        /// Shared with derived classes and read by SortOrder, TuningOrder and Id; it stays null
        /// when the parameterless constructor is used or null is passed.
        /// </summary>
        protected TuningControl tuningControl;

        public int ColumnPadding { get; set; } = 15;

        public int MaxControlWidth { get; set; } = 525;

        public ManualControlViewModelBase()
        {
            // The "Discard" name must match the case in MenuClick, or the menu item does nothing.
            DiscardMenuTag = new MenuItemTag { PropertyName = "Discard", ViewModel = this };
        }

        public ManualControlViewModelBase(TuningControl tuningControl)
            : this()
        {
            // A null control leaves the field unset, so SortOrder, TuningOrder and Id need a
            // control before they are read.
            if (tuningControl == null)
            {
                return;
            }

            this.tuningControl = tuningControl;
        }

        public MenuItemTag DiscardMenuTag { get; set; }
        public int CurrentValue { get; set; }
        public int SortOrder => tuningControl.SortOrder;
        public int TuningOrder => tuningControl.TuningOrder;

        public string Id
        {
            get { return tuningControl.Id; }
        }

        private bool hidden;

        public bool Hidden
        {
            get
            {
                return hidden;
            }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (hidden != value)
                {
                    hidden = value;
                    NotifyPropertyChanged(x => x.Hidden);
                }
            }
        }

        public string Description { get; protected set; }
        public string DisplayActiveValue { get; protected set; }
        public string DisplayDefaultValue { get; protected set; }
        public string DisplayProposedValue { get; protected set; }

        public bool IsLockedPart { get; protected set; }

        public bool IsControlEnabled { get; set; }

        public bool ContainsAutomaticMode { get; protected set; }

        public bool CustomTimingsVisible { get; protected set; }

        public ControlType ControlType { get; protected set; }

        public bool RebootRequired { get; protected set; }

        public bool IsModified { get; protected set; }

        public List<string> PossibleValues { get; protected set; }

        public bool IsFavoredCore { get; protected set; }

        public bool IsUndervoltProtected { get; protected set; }

        public string DisplayName { get; protected set; }

        public static bool GetMenuItemHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MenuItemHandlerProperty);
        }
        public static void SetMenuItemHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MenuItemHandlerProperty, value);
        }

        public void MenuClick(string propertyName)
        {
            // Only "Discard" has an action; any other name is ignored.
            switch (propertyName)
            {
                case "Discard":
                    DiscardChanges();
                    break;
            }
        }

        /// <summary>
        /// Does nothing by default; derived classes override it to drop their pending changes.
        /// </summary>
        protected virtual void DiscardChanges()
        {

        }

        public virtual void Dispose()
        {
        }
    }
}

using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using PerfTune.Interfaces;


using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// View model for one tuning control of one core. Setting Value proposes the change to the
    /// manual tuning manager. The control's OnUpdateValues event refreshes every field from the
    /// control.
    /// </summary>
    public class CoreControlViewModel : ICoreControlViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        #region Commands
        /// <summary>
        /// The command to increment the value of the control
        /// </summary>
        public ICommand IncrementValue
        { get; private set; }

        /// <summary>
        /// Checks to make sure the increment can be done
        /// </summary>
        /// <returns></returns>
        private bool CanIncrementValue()
        {
            // Always true, so the button never disables. The bounds are checked in
            // ExecuteIncrementValue.
            return true;
        }

        /// <summary>
        /// Invokes the increment on the control
        /// </summary>
        private void ExecuteIncrementValue()
        {
            // Steps to the next entry of PossibleValues. Nothing happens when Value is the last
            // entry or is not in the list (IndexOf gives -1).
            int i = PossibleValues.IndexOf(Value);

            if (i > -1 && i < PossibleValues.Count - 1)
            {
                TuningValue v = PossibleValues[i + 1];

                Value = v;
            }
        }

        /// <summary>
        /// The command to decrement the value of the control
        /// </summary>
        public ICommand DecrementValue
        { get; private set; }

        /// <summary>
        /// Checks to make sure the decrement can be executed
        /// </summary>
        /// <returns></returns>
        private bool CanDecrementValue()
        {
            return true;
        }
        /// <summary>
        /// Invokes the decrement on the control
        /// </summary>
        private void ExecuteDecrementValue()
        {
            int i = PossibleValues.IndexOf(Value);

            // This also covers -1, when Value is not in the list.
            if (i > 0)
            {
                TuningValue v = PossibleValues[i - 1];

                Value = v;
            }
        }

        /// <summary>
        /// Backing member for the DiscardProposal Command
        /// </summary>
        private ParameterlessCommand __DiscardProposal = null;

        /// <summary>
        /// Discards proposed changes, going back the the current tuned value
        /// </summary>
        public ICommand DiscardProposal
        {
            get
            {
                return __DiscardProposal;
            }
        }

        /// <summary>
        /// Only allows DiscardProposal to occur if the IsModified flag is set
        /// </summary>
        /// <returns></returns>
        private bool CanDiscardProposal()
        {
            return IsModified;
        }

        /// <summary>
        /// Actually removes the IsModified flag of the control. The control no longer has 
        /// any modifications vs current tuned value.
        /// </summary>
        private void ExecuteDiscardProposal()
        {
            // Proposes the active value back as a removal of the modification. IsModified is not
            // changed here; it is recomputed when the control raises OnUpdateValues.
            _mtm.ProposeChange(_control, _control.ActiveValue, TuningOperation.RemoveModification);
        }

        private TuningControl _control;
        private IManualTuningManager _mtm;

        #endregion
        #region Properties
        bool __GlobalEnable = true;

        /// <summary>
        /// Globally enables or disables the control
        /// </summary>
        public bool GlobalEnable
        {
            get
            {
                return __GlobalEnable;
            }
            set
            {
                if (__GlobalEnable != value)
                {
                    __GlobalEnable = value;

                    // IsEnabled depends on this flag, so its change is raised too.
                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("IsEnabled"));

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("GlobalEnable"));
                }
            }
        }

        /// <summary>
        /// The currently proposed value of the control
        /// Can be set by the application to force a state
        /// </summary>
        public TuningValue Value
        {
            get
            {
                return __Value;
            }

            set
            {
                if (__Value != value)
                {
                    TuningValue tempValue = __Value;
                    __Value = value;

                    // Updates that come from the control itself run inside the block and are not
                    // proposed back.
                    if (!ProposalBlocker.IsBlocking)
                    {
                        // A rejected change restores the old value. PropertyChanged is still
                        // raised so bindings show it again.
                        if (!_mtm.ProposeChange(_control, value))
                            __Value = tempValue;
                    }

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("Value"));
                }
            }
        }

        /// <summary>
        /// The list of legal values of the control
        /// </summary>
        public List<TuningValue>
            PossibleValues
        {
            get
            {
                return __PossibleValues;
            }
            set
            {
                if (__PossibleValues != value)
                {
                    __PossibleValues = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("PossibleValues"));
                }
            }
        }

        /// <summary>
        /// Indicates if there are  pending propossals, or if the current proposed value
        /// matches the current active value.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return __IsModified;
            }

            set
            {
                if (__IsModified != value)
                {
                    __IsModified = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("IsModified"));

                    // Re-evaluates CanDiscardProposal, so __DiscardProposal must exist before
                    // IsModified is first set.
                    __DiscardProposal.InvokeCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The name of the control
        /// </summary>
        public string Name
        {
            get
            {
                return __Name;
            }
            set
            {
                if (__Name != value)
                {
                    __Name = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("Name"));
                }
            }
        }

        /// <summary>
        /// Description of the control
        /// </summary>
        public string Description
        {
            get
            {
                return __Description;
            }
            set
            {
                if (__Description != value)
                {
                    __Description = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("Description"));
                }
            }
        }

        bool __IsModified = false;

        string __Name = "";

        string __Description = "";

        bool __IsEnabled;

        /// <summary>
        /// Indicates if the control is enabled or disabled
        /// If disabled the active value will be applied whenever the value(s) are applied
        /// Otherwise, the value will not be modified
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // The setter stores only the per-control flag. GlobalEnable set to false disables
                // the control regardless.
                return __IsEnabled && __GlobalEnable;
            }
            set
            {
                if (__IsEnabled != value)
                {
                    __IsEnabled = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("IsEnabled"));

                }
            }
        }

        public bool IsUndervoltProtected
        {
            get
            {
                return __IsUndervoltProtected;
            }
            set
            {
                if (__IsUndervoltProtected != value)
                {
                    __IsUndervoltProtected = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("IsUndervoltProtected"));

                }
            }
        }

        bool __IsUndervoltProtected = true;

        /// <summary>
        /// This is what the value is by default, as defined by the manufacturer
        /// </summary>
        public TuningValue DefaultValue
        {
            get
            {
                return __DefaultValue;
            }
            set
            {
                if (__DefaultValue != value)
                {
                    __DefaultValue = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("DefaultValue"));

                }
            }
        }

        /// <summary>
        /// What the control's value is in the tuned state
        /// </summary>
        public TuningValue ActiveValue
        {
            get
            {
                return __ActiveValue;
            }
            set
            {
                if (__ActiveValue != value)
                {
                    __ActiveValue = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("ActiveValue"));
                }
            }
        }

        /// <summary>
        /// What the control's value would be set to after applying
        /// Can be set before or after applying
        /// </summary>
        public TuningValue ProposedValue
        {
            get
            {
                return __ProposedValue;
            }
            set
            {
                if (__ProposedValue != value)
                {
                    __ProposedValue = value;

                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("ProposedValue"));
                }
            }
        }

        TuningValue __Value;

        List<TuningValue> __PossibleValues;

        TuningValue __DefaultValue;

        TuningValue __ActiveValue;

        TuningValue __ProposedValue;

        int __CoreIndex;

        /// <summary>
        /// The index of the core that this control applies to
        /// </summary>
        public int CoreIndex
        {
            get
            {
                return __CoreIndex;
            }
            set
            {
                if (__CoreIndex != value)
                {
                    __CoreIndex = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this,
                            new System.ComponentModel.PropertyChangedEventArgs("CoreIndex"));
                }
            }
        }

        /// <summary>
        /// True if changes in the value should propose a change, false otherwise
        /// </summary>
        public bool ChangesCauseProposals { get; set; }

        /// <summary>
        /// The identifier for this control
        /// </summary>
        public string ControlId { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public CoreControlViewModel(TuningControl control,
            int index,
            IManualTuningManager mtm)
        {
            ProposalBlocker = new BravaRex.Common.BlockingSection();

            // Blocked for the whole constructor, so copying the control's proposed value into
            // Value does not propose it back.
            using (ProposalBlocker.Block()) //due to control being the source of truth for itself
            {
                control.OnUpdateValues += _control_OnUpdateValues;
                _control = control;
                _mtm = mtm;

                IncrementValue =
                  new ParameterlessCommand(
                    new Action(ExecuteIncrementValue),
                    new Func<bool>(CanIncrementValue));

                DecrementValue =
                    new ParameterlessCommand(
                      new Action(ExecuteDecrementValue),
                      new Func<bool>(CanDecrementValue));

                __DiscardProposal =
                    new ParameterlessCommand(
                      new Action(ExecuteDiscardProposal),
                      new Func<bool>(CanDiscardProposal));

                Value = control.ProposedValue;
                // Relies on the commands created above, since the IsModified setter notifies
                // __DiscardProposal.
                IsModified = (control.ProposedValue != control.ActiveValue);
                ChangesCauseProposals = true;

                PossibleValues = control.PossibleValues;
                Name = control.Name;
                Description = control.Description;
                IsEnabled = control.IsEnabled;
                IsUndervoltProtected = control.IsUndervoltProtected;
                DefaultValue = control.DefaultValue;
                ActiveValue = control.ActiveValue;
                ProposedValue = control.ProposedValue;

                ControlId = control.Id;

                CoreIndex = index;
            }
        }

        /// <summary>
        /// Runs the refresh on the UI thread through the dispatcher. Invoke is synchronous, so the
        /// raising thread waits until the fields are updated.
        /// </summary>
        private void _control_OnUpdateValues(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                  using (ProposalBlocker.Block()) //due to control being the source of truth for itself
                  {
                    TuningControl c = (TuningControl)sender;
                    PossibleValues = c.PossibleValues;
                    Name = c.Name;
                    Description = c.Description;
                    IsEnabled = c.IsEnabled;
                    IsUndervoltProtected = c.IsUndervoltProtected;
                    DefaultValue = c.DefaultValue;
                    ActiveValue = c.ActiveValue;
                    ProposedValue = c.ProposedValue;
                    // Value mirrors the control's proposed value, and the block keeps it from
                    // being proposed again.
                    Value = c.ProposedValue;

                    // Recomputed from the control, which is how a discarded proposal clears
                    // IsModified.
                    IsModified = (c.ProposedValue != c.ActiveValue);
                  }
            }
            );
        }
        #endregion

        #region INotifyPropertyChanged implementation

        public event System.ComponentModel.PropertyChangedEventHandler
          PropertyChanged;

        #endregion

        /// <summary>
        /// While blocking, setting Value stores it without calling ProposeChange.
        /// </summary>
        public BlockingSection ProposalBlocker { get; private set; }
    }
}

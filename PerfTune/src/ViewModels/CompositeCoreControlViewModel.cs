/*
 * Presents a group of per-core tuning controls as one control. Each aggregate property is
 * recomputed from the child controls: when every child agrees, the shared value passes through,
 * and when they differ, a single shared "multiple values" entry is used instead. The constructor
 * subscribes to each child's PropertyChanged and routes each named change to its matching Derive
 * method, so the composite follows its children. Setting Value while ProposalBlocker is not
 * blocking sends one change list covering every child to the manual tuning manager, and restores
 * the old value if the manager refuses. Name and Description come from the lowest-index child's
 * text, with its core number replaced by "Cores".
 */
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;
using PerfTune.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace PerfTune.ViewModels
{
    public class CompositeCoreControlViewModel : ICoreControlViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds a deferred LINQ query, not a list, so every Count, First, Select or Any re-runs
        /// the null filter over the source sequence passed to the constructor.
        /// </summary>
        private IEnumerable<ICoreControlViewModel> _controls;
        private IManualTuningManager _mtm;

        /// <summary>
        /// One shared entry used wherever children disagree. It is appended to PossibleValues so a
        /// picker can display it, and it is checked with != before proposing, incrementing or
        /// decrementing.
        /// </summary>
        private static TuningValue MULTIPLE_VALUES = new TuningValue() { Display = Constants.TuningControlUndefinedDisplayValue, Value = Constants.TuningControlUndefinedValue };

        /// <summary>
        /// Constructor
        /// </summary>
        public CompositeCoreControlViewModel(IEnumerable<ICoreControlViewModel> controls, IManualTuningManager mtm)
        {
            _mtm = mtm;
            // Null children are dropped here, so they are skipped by every later query.
            _controls = controls.Where(x => x != null);
            ProposalBlocker = new BlockingSection();
            __IncrementValue = new ParameterlessCommand(ExecuteIncrementValue, CanIncrementValue);
            __DecrementValue = new ParameterlessCommand(ExecuteDecrementValue, CanDecrementValue);
            __DiscardProposal = new ParameterlessCommand(ExecuteDiscardProposal, CanDiscardProposal);
            // The Derive methods call First and Min, which need at least one element, so they run
            // only when a child exists. With no children, no handlers are attached and every
            // property keeps its default.
            if (_controls.Count() > 0)
            {
                // Handlers are attached before the first derivation, so later child changes keep
                // the composite in step.
                foreach (var c in _controls) c.PropertyChanged += Control_PropertyChanged;
                // DeriveValue runs inside the blocker, so this initial assignment sends no
                // proposal to the tuning manager.
                DeriveValue();
                DerivePossibleValues();
                DeriveIsModified();
                DeriveIsEnabled();
                DeriveDefaultValue();
                DeriveActiveValue();
                DeriveProposedValue();
                DeriveNameAndDescription();
                // Computed once here. Control_PropertyChanged has no case for this property, so
                // later child changes do not update it.
                IsUndervoltProtected = _controls.Any(x => x.IsUndervoltProtected);
            }
        }

        private void DeriveNameAndDescription()
        {
            var coreViewModelsSortedByIndex = _controls.OrderBy(sc => sc.CoreIndex).ToList();

            // Subtracting each item's position from its core index gives one repeated difference
            // only for a gapless run. For indices 2,3,4 the differences are 2,2,2, which is
            // contiguous. For 0,1,3 they are 0,0,1, which is not. For duplicate indices 1,1 they
            // are 1,0, which is also not contiguous.
            bool haveContigiousCoreViewModels = !coreViewModelsSortedByIndex
                                                .Select((sc, j) => sc.CoreIndex - j)
                                                .Distinct().Skip(1).Any();


            // For indices 2,3,4 this gives "Cores 2-4". For a set with gaps it gives just "Cores".
            string trimmedNaming = haveContigiousCoreViewModels
                ? String.Format("Cores {0}-{1}", coreViewModelsSortedByIndex.First().CoreIndex, coreViewModelsSortedByIndex[coreViewModelsSortedByIndex.Count - 1].CoreIndex)
                : ("Cores");

            // Every "Core <digits>" match in the lowest-index child's text is replaced. For
            // example, "Core 2 Ratio" becomes "Cores 2-4 Ratio". Text without a match is copied
            // unchanged.
            Name = coreNameRegex.Replace(coreViewModelsSortedByIndex[0].Name, trimmedNaming);
            Description = coreNameRegex.Replace(coreViewModelsSortedByIndex[0].Description, trimmedNaming);

        }

        #region INotifyPropertyChanged Interface
        public event PropertyChangedEventHandler PropertyChanged;

        private void Control_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these property names trigger a recomputation. Name, Description, CoreIndex and
            // IsUndervoltProtected changes on children are ignored.
            switch (e.PropertyName)
            {
                case "Value":
                    DeriveValue();
                    break;
                case "PossibleValues":
                    DerivePossibleValues();
                    break;
                case "IsModified":
                    DeriveIsModified();
                    break;
                case "IsEnabled":
                    DeriveIsEnabled();
                    break;
                case "DefaultValue":
                    DeriveDefaultValue();
                    break;
                case "ProposedValue":
                    DeriveProposedValue();
                    break;
                case "ActiveValue":
                    DeriveActiveValue();
                    break;
            }
        }
        #endregion

        private void DeriveDefaultValue()
        {
            // Distinct uses TuningValue's default equality. More than one distinct value gives the
            // shared entry; otherwise the first child's value stands for all of them.
            var values = _controls.Select(x => x.DefaultValue).Distinct();
            if (values.Count() > 1)
                DefaultValue = MULTIPLE_VALUES;
            else
                DefaultValue = _controls.First().DefaultValue;
        }

        private void DeriveProposedValue()
        {
            var values = _controls.Select(x => x.ProposedValue).Distinct();
            if (values.Count() > 1)
                ProposedValue = MULTIPLE_VALUES;
            else
                ProposedValue = _controls.First().ProposedValue;
        }

        private void DeriveActiveValue()
        {
            var values = _controls.Select(x => x.ActiveValue).Distinct();
            if (values.Count() > 1)
                ActiveValue = MULTIPLE_VALUES;
            else
                ActiveValue = _controls.First().ActiveValue;
        }

        private void DeriveIsEnabled()
        {
            // The composite is enabled only if every child is enabled.
            IsEnabled = _controls.All(x => x.IsEnabled);
        }

        private void DerivePossibleValues()
        {
            // Uses the first child with the shortest list, then appends the shared entry. For
            // children with 10 and 8 entries, the result has 9 entries. A new list is built on
            // each call, so the setter always sees a different reference and raises
            // PropertyChanged.
            PossibleValues = _controls.ToList().First(x => x.PossibleValues.Count == _controls.Min(y => y.PossibleValues.Count)).PossibleValues.Concat(new List<TuningValue> { MULTIPLE_VALUES }).ToList();
        }

        private void DeriveValue()
        {
            // Blocking here keeps a value read from the children from being proposed back to all
            // of them.
            using (ProposalBlocker.Block())
            {
                var values = _controls.Select(x => x.Value).Distinct();
                if (values.Count() > 1)
                    Value = MULTIPLE_VALUES;
                else
                    Value = values.First();
            }
        }

        private void DeriveIsModified()
        {
            // The composite counts as modified if any single child is.
            IsModified = _controls.Any(x => x.IsModified);
        }

        #region ICoreControlViewModel Interface

        public string ControlId { get; set; }

        public int CoreIndex { get; set; }

        private TuningValue __Value;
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
                    // Kept so the field can be restored if the manager rejects the proposal.
                    var revert = __Value;
                    __Value = value;
                    // The shared entry is stored and announced but never proposed to the children.
                    if (value != MULTIPLE_VALUES)
                    {
                        if (!ProposalBlocker.IsBlocking)
                        {
                            // One change list carries the same value for every child's ControlId,
                            // so all cores are changed together in a single request.
                            var proposal = new XtuTuningChangeList();
                            foreach (var c in _controls)
                            {
                                proposal.ProposedValues.Add( new TuningItem(c.ControlId, value, true, false));
                            }
                            if (!_mtm.ProposeChanges(proposal, TuningOperation.IncrementRevert))
                            {
                                // On rejection the old value is restored. PropertyChanged is still
                                // raised below, so bindings read back the restored value.
                                __Value = revert;
                            }
                        }
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
                    // Both commands' CanExecute results depend on Value, so they are re-queried
                    // after every change.
                    __IncrementValue?.InvokeCanExecuteChanged();
                    __DecrementValue?.InvokeCanExecuteChanged();
                }
            }
        }

        private List<TuningValue> __PossibleValues;
        public List<TuningValue> PossibleValues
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PossibleValues"));
                }
            }
        }

        private bool __IsModified;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsModified"));
                    // CanDiscardProposal reads IsModified, so the discard command is re-queried
                    // here.
                    __DiscardProposal.InvokeCanExecuteChanged();
                }
            }
        }

        private string __Name;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }

        private string __Description;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Description"));
                }
            }
        }

        private bool __IsEnabled;
        public bool IsEnabled
        {
            get
            {
                return __IsEnabled;
            }
            set
            {
                if (__IsEnabled != value)
                {
                    __IsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnabled"));
                }
            }
        }

        private bool __GlobalEnable;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("GlobalEnable"));
                }
            }
        }

        private bool __IsUndervoltProtected;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsUndervoltProtected"));
                }
            }
        }

        private TuningValue __DefaultValue;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DefaultValue"));
                }
            }
        }

        private TuningValue __ActiveValue;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveValue"));
                }
            }
        }

        private TuningValue __ProposedValue;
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProposedValue"));
                }
            }
        }

        /// <summary>
        /// DeriveValue uses this to suppress proposals while Value is set from the children.
        /// </summary>
        public BlockingSection ProposalBlocker { get; private set; }

        public bool ChangesCauseProposals { get; set; }

        private ParameterlessCommand __IncrementValue;
        public ICommand IncrementValue
        {
            get
            {
                return __IncrementValue;
            }
        }

        private bool CanIncrementValue()
        {
            // Stepping is disabled while the children disagree, because the shared entry has no
            // neighbours to step to.
            return Value != MULTIPLE_VALUES;
        }

        private void ExecuteIncrementValue()
        {
            // IndexOf returns -1 when Value is not in the list, and the method then does nothing.
            // With the list [a, b, c, shared], Value b steps to c. Value c would step to the
            // shared entry, which is skipped.
            var valueIndex = PossibleValues.IndexOf(Value);
            if (valueIndex > -1 && valueIndex < PossibleValues.Count - 1)
            {
                var newValue = PossibleValues[valueIndex + 1];
                if (newValue != MULTIPLE_VALUES) Value = newValue;
            }
        }

        private ParameterlessCommand __DecrementValue;
        public ICommand DecrementValue
        {
            get
            {
                return __DecrementValue;
            }
        }

        private bool CanDecrementValue()
        {
            return Value != MULTIPLE_VALUES;
        }

        private void ExecuteDecrementValue()
        {
            var valueIndex = PossibleValues.IndexOf(Value);
            // Index 0 has no lower neighbour, and -1 means Value is absent, so both cases leave
            // Value unchanged.
            if (valueIndex > 0)
            {
                var newValue = PossibleValues[valueIndex - 1];
                if (newValue != MULTIPLE_VALUES) Value = newValue;
            }
        }

        private ParameterlessCommand __DiscardProposal;
        public ICommand DiscardProposal
        {
            get
            {
                return __DiscardProposal;
            }
        }

        private bool CanDiscardProposal()
        {
            return IsModified;
        }

        private void ExecuteDiscardProposal()
        {
            // Proposes each child's own ActiveValue back under TuningOperation.Cancel. The
            // manager's result is ignored, and the composite only updates through the children's
            // change events.
            var proposal = new XtuTuningChangeList();
            foreach (var c in _controls)
            {
                proposal.ProposedValues.Add(new TuningItem(c.ControlId, c.ActiveValue, true, false));
            }
            _mtm.ProposeChanges(proposal, TuningOperation.Cancel);
        }

        #endregion

        /// <summary>
        /// Matches "Core", then whitespace, then digits, such as "Core 12". Used by
        /// DeriveNameAndDescription.
        /// </summary>
        private static Regex coreNameRegex = new Regex(@"Core\s+[0-9]+");
    }
}

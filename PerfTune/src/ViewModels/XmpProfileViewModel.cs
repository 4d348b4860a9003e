/*
 * Presents one XMP memory profile for editing. The constructor asks the IXmpModel for the
 * profile's controls, wraps each one in an XmpControlViewModel, and sorts them into four column
 * collections while also keeping a flat list of all of them. Changes to a control's IsProposed or
 * Error state update the apply command's enabled state and its tooltip. Applying sends every
 * modified control's proposed value to the model, then either commits the values or rolls the
 * proposals back. Copy and Paste move the whole profile through the clipboard as a serialized
 * string, and Paste checks DRAM type, control count, control identity and value bounds before
 * proposing anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using BravaRex.Common;
using static BravaRex.Common.ControlIdHelper;
using PerfTune.Models;
using PerfTune.Models.Common;
using PerfTune.Managers;

namespace PerfTune.ViewModels
{
    internal class XmpProfileViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// _allControls holds every control regardless of group, and every command and check works
        /// from it. The four observable collections are only for display.
        /// </summary>
        private readonly IXmpModel _xmpModel;
        private readonly IMessageBox _messageBox;
        private readonly List<XmpControlViewModel> _allControls;
        private readonly DRAMType _dramType;

        public XmpProfileViewModel(XmpProfileKey key, IXmpModel xmpModel, string description, IMessageBox messageBox)
        {
            __Number = key.Number;
            __Name = key.Name;
            _dramType = key.DRAMType;
            _xmpModel = xmpModel;
            _messageBox = messageBox;
            Description = description;

            FrequencyVoltageControls = new System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel>();
            PrimaryTimingControls    = new System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel>();
            SecondaryTimingControls  = new System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel>();
            TertiaryTimingControls   = new System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel>();
            _allControls = new List<XmpControlViewModel>();

            // Each control goes into exactly one column collection and into _allControls, and
            // Frequency and Voltage share a column. An unrecognized group throws, so the view
            // model is never built with a control that has no column.
            foreach (var controlInfo in xmpModel.GetControlsForProfile(key.Id))
            {
                var viewModel = new XmpControlViewModel(controlInfo);
                viewModel.PropertyChanged += XmpControlViewModel_PropertyChanged;
                _allControls.Add(viewModel);

                switch (controlInfo.Group)
                {
                    case XmpControlGroup.Frequency:
                    case XmpControlGroup.Voltage:
                        FrequencyVoltageControls.Add(viewModel);
                        break;
                    case XmpControlGroup.PrimaryTiming:
                        PrimaryTimingControls.Add(viewModel);
                        break;
                    case XmpControlGroup.SecondaryTiming:
                        SecondaryTimingControls.Add(viewModel);
                        break;
                    case XmpControlGroup.TertiaryTiming:
                        TertiaryTimingControls.Add(viewModel);
                        break;
                    default:
                        throw new ArgumentException(@"Unknown XmpControlGroup");
                }
            }

            // Initialize command bindings
            ApplyProposalCommand = new ParameterlessCommand(ApplyProposal, CanApplyProposal);
            // Copy, Import and Export share CanAlwaysExecute and are never disabled. Paste is
            // enabled only when some control is editable.
            CopyCommand          = new ParameterlessCommand(Copy,          CanAlwaysExecute);
            PasteCommand         = new ParameterlessCommand(Paste,         CanPaste);
            ImportCommand        = new ParameterlessCommand(Import,        CanAlwaysExecute);
            ExportCommand        = new ParameterlessCommand(Export,        CanAlwaysExecute);
        }

        #region Event Handling

        /// <summary>
        /// Only IsProposed and Error affect whether an apply is possible, so only those re-query
        /// the apply command and re-raise the tooltip. The tooltip has no backing field and is
        /// recomputed on each read.
        /// </summary>
        private void XmpControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Check whether the user has made the control proposable.  
            if (e.PropertyName == @"IsProposed" || e.PropertyName == nameof(XmpControlViewModel.Error))
            {
                // Need to update the ability to execute the apply command.
                ApplyProposalCommand.InvokeCanExecuteChanged();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplyProposalTooltip)));
            }
        }

        #endregion

        /// <summary>
        /// Fixed at true; nothing in this class changes it.
        /// </summary>
        public bool IsReadOnly => true;

        public string Name
        {
            get
            {
                return __Name;
            }

            set
            {
                __Name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(@"Name"));
            }
        }

        public int Number
        {
            get
            {
                return __Number;
            }

            set
            {
                __Number = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(@"Number"));
            }
        }

        /// <summary>
        /// Unlike Name and Number, this raises PropertyChanged only when the value actually
        /// changes.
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
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
                }
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel> FrequencyVoltageControls
        {
            get; private set;
        }

        public System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel> PrimaryTimingControls
        {
            get; private set;
        }

        public System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel> SecondaryTimingControls
        {
            get; private set;
        }

        public System.Collections.ObjectModel.ObservableCollection<XmpControlViewModel> TertiaryTimingControls
        {
            get; private set;
        }

        /// <summary>
        /// The group collections are filled only in the constructor, so these flags keep their
        /// value for the life of the object.
        /// </summary>
        public bool IsFrequencyVoltageColumnVisible => (FrequencyVoltageControls.Count > 0);

        public bool IsPrimaryTimingColumnVisible => (PrimaryTimingControls.Count > 0);

        public bool IsSecondaryTimingColumnVisible => (SecondaryTimingControls.Count > 0);

        public bool IsTertiaryTimingColumnVisible => (TertiaryTimingControls.Count > 0);

        public ParameterlessCommand ApplyProposalCommand
        {
            get; private set;
        }
        /// <summary>
        /// The checks run in order and the first one that matches wins: no editable control, then
        /// no modified control, then any control with a non-empty Error. Null means none of them
        /// applied. For example, if every control is read-only, the first message is returned even
        /// when a control is modified. The error check looks at every control, not only the
        /// modified ones.
        /// </summary>
        public string ApplyProposalTooltip
        {
            get
            {
                if (!_allControls.Any(x => !x.ReadOnly))
                    return "None of the sections of this profile can be edited.";
                else if (!_allControls.Any(x => x.IsModified))
                    return "Cannot apply. No new values have been proposed.";
                else if (_allControls.Any(x => x.Error != string.Empty))
                    return "Cannot apply. One or more proposed values are in error.";
                else
                    return null;
            }
        }

        public ParameterlessCommand CopyCommand
        {
            get; private set;
        }

        public ParameterlessCommand PasteCommand
        {
            get; private set;
        }

        public ParameterlessCommand ExportCommand
        {
            get; private set;
        }

        public ParameterlessCommand ImportCommand
        {
            get; private set;
        }

        #region Command Implementations

        private void ApplyProposal()
        {
            // One control can map to several control IDs, and each ID gets its own proposal with
            // the same converted value. For example, a control with two IDs and a proposed value
            // of 1.35 adds two pairs. appliedProposals keeps one entry per control so the outcome
            // can be written back afterwards.
            var proposals = new List<KeyValuePair<uint, decimal>>();
            var appliedProposals = new List<KeyValuePair<XmpControlViewModel, decimal>>();

            // Collect the view models that have proposed values
            foreach (var xmpControlViewModel in _allControls)
            {
                if (xmpControlViewModel.IsModified)
                {
                    foreach (var controlId in xmpControlViewModel.ControlIds)
                    {
                        proposals.Add(new KeyValuePair<uint, decimal>(controlId, xmpControlViewModel.ConvertValueFromString(xmpControlViewModel.ProposedValue)));
                    }
                    appliedProposals.Add(new KeyValuePair<XmpControlViewModel, decimal>(xmpControlViewModel, xmpControlViewModel.ConvertValueFromString(xmpControlViewModel.ProposedValue)));
                }
            }

            // Call into the model to set the proposed values for the profile
            XmpTuningRequestResult result = _xmpModel.ApplyProfile(proposals);

            // The user chose not to restart: the values stay proposed and shown, as the manual
            // tuning page leaves them.
            if (result == null)
            {
                return;
            }

            // If there were no errors, commit the proposed values
            if (result.Succeeded)
            {
                // On success each proposal becomes the control's current value, using the decimal
                // that was converted before the call.
                foreach (var kvp in appliedProposals)
                {
                    kvp.Key.CurrentValue = kvp.Value;
                }
            }
            // Otherwise we have some kind of error
            else
            {
                // Reset the proposed values to the current values.
                foreach (var controlViewModel in appliedProposals.Select(x => x.Key))
                {
                    // On failure each control that was sent has its proposal overwritten with the
                    // string form of its unchanged current value, which discards the edits before
                    // the error is shown.
                    controlViewModel.ProposedValue = controlViewModel.ConvertValueToString(controlViewModel.CurrentValue);
                }

                _messageBox.PromptOk(@"Error", @"Failed to apply changes", @"OK");
            }

            // Signal that no further changes can be applied.
            ApplyProposalCommand.InvokeCanExecuteChanged();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplyProposalTooltip)));
        }

        /// <summary>
        /// Needs one control that is both modified and free of error. An error on an unmodified
        /// control does not disable the command, and an empty list gives false.
        /// </summary>
        private bool CanApplyProposal()
        {
            // There must be at least one modified control that is not in error
            return _allControls.Any(x => x.IsModified && x.Error == string.Empty);
        }

        private void Copy()
        {
            try
            {
                // Writes the name, DRAM type and every control to the clipboard in the
                // UnicodeString format that Paste reads. Any exception, including one from the
                // clipboard, is shown in a message box with its message text instead of being
                // thrown.
                var serializedString = XmpSerializer.Serialize(Name, _dramType, _allControls);
                System.Windows.Clipboard.SetData(@"UnicodeString", serializedString);
            }
            catch (Exception e)
            {
                _messageBox.PromptOk(@"Error", $@"Failed to copy profile: {e.Message}", @"OK");
            }
        }

        private void Paste()
        {
            var clipboardData = System.Windows.Clipboard.GetData(@"UnicodeString");
            if (clipboardData == null)
                _messageBox.PromptOk(@"Error", @"Failed to paste profile, Windows clipboard was empty.", @"OK");
            else
            {
                SerializableXmpProfile deserializedProfile;
                try
                {
                    // The cast is inside the try, so clipboard data that is not a string gets the
                    // same invalid-profile message as a failed or null deserialization.
                    string data = (string)clipboardData;
                    deserializedProfile = XmpSerializer.Deserialize(data);
                }
                catch
                {
                    deserializedProfile = null;
                }

                if (deserializedProfile == null)
                    _messageBox.PromptOk(@"Error", @"Failed to paste profile, Windows clipboard did not contain valid profile information.", @"OK");
                else
                    AttemptToApplyDeserializedProfile(deserializedProfile);
            }
        }

        private bool CanPaste()
        {
            // True when at least one control is editable, so a profile with no controls cannot
            // paste.
            return _allControls.Where(x => !x.ReadOnly).Any();
        }

        /// <summary>
        /// Validates the whole profile before changing anything, so a rejected paste leaves every
        /// control as it was. Each check stops at its first failure with its own message. The DRAM
        /// type must match, the control counts must be equal, and each imported control must match
        /// exactly one local control by XmpControlType, with a value inside MinValue..MaxValue,
        /// bounds included.
        /// </summary>
        private void AttemptToApplyDeserializedProfile(SerializableXmpProfile profile)
        {
            if (profile.DRAMType != _dramType)
            {
                _messageBox.PromptOk(@"Error", $@"Failed to apply {Enum.GetName(typeof(DRAMType), profile.DRAMType)} profile to {Enum.GetName(typeof(DRAMType), _dramType)} DIMMs", @"OK");
                return;
            }

            // Checks for matching control counts
            if (profile.Controls.Count() != _allControls.Count())
            {
                _messageBox.PromptOk(@"Error", @"Failed to apply profile. The number of controls is incorrect.", @"OK");
                return;
            }

            // All checks for matching value bounds
            foreach (var importedControl in profile.Controls)
            {
                var match = _allControls.Where(x => x.XmpControlType == importedControl.XmpControlType);

                // Zero matches and more than one match are both reported as unrecognized controls.
                if (match.Count() == 1)
                {
                    var matchedControl = match.First();

                    if (importedControl.Value > matchedControl.MaxValue || importedControl.Value < matchedControl.MinValue)
                    {
                        _messageBox.PromptOk(@"Error", $"Failed to apply profile. Value [{importedControl.Value}] of [{Enum.GetName(typeof(XmpControls), importedControl.XmpControlType)}] was out of bounds.", @"OK");
                        return;
                    }
                }
                else
                {
                    _messageBox.PromptOk(@"Error", @"Failed to apply profile to this DIMM. It contains unrecognized controls.", @"OK");
                    return;
                }
            }

            // We've done all our checks for this profile and it is compatible!
            // Now let's actually apply this to our controls
            foreach (var importedControl in profile.Controls)
            {
                // First cannot fail here, because the loop above confirmed one match for each
                // imported control. Only ProposedValue is set, and nothing reaches the model until
                // ApplyProposal runs.
                var controlMatch = _allControls.Where(x => x.XmpControlType == importedControl.XmpControlType).First();

                controlMatch.ProposedValue = controlMatch.ConvertValueToString(importedControl.Value);
            }
        }

        private void Import()
        {
        }

        private void Export()
        {
        }

        private bool CanAlwaysExecute()
        {
            return true;
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The constructor writes __Name and __Number directly, so no PropertyChanged fires for
        /// them during construction.
        /// </summary>
        private string __Name;
        private int __Number;
        private string __Description;
    }
}

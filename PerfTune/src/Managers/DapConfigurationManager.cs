/*
 * Keeps the user's choice of which value columns appear in the DAP panel, persists each choice as
 * a True or False string in the state store, and hides columns when the panel is too narrow. Each
 * column has a persisted enabled flag and a visible flag that UpdateSizeAvailable recomputes from
 * the width. The public getters report a column only when both flags hold, while the Raw getters
 * expose the stored choice alone. The constructor restores the enabled flags and the two
 * comparison columns, falling back to defaults. GetSortedItems builds a category's control list,
 * taking sort order from DAP settings or else control settings; remaining controls are placed
 * after the highest known order and saved.
 */
namespace PerfTune.Managers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using PerfTune.Interfaces;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;

    public class DapConfigurationManager : IDapConfigurationManager, INotifyPropertyChanged
    {
        public event CategoryOrderChangedHandler OnCategoryOrderChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Comparison column changes are reported through this event rather than PropertyChanged;
        /// OnCategoryOrderChanged is raised only by ReOrderCategory.
        /// </summary>
        public event Action OnDapComparisonColumnsChanged;

        /// <summary>
        /// State store keys. Values are written as True or False and read back by GetKeyValue.
        /// </summary>
        private const string BootEnabledKey = "DapConfigurationBootEnabled";
        private const string DefaultEnabledKey = "DapConfigurationDefaultEnabled";
        private const string ActiveEnabledKey = "DapConfigurationActiveEnabled";
        private const string DeltaEnabledKey = "DapConfigurationDeltaEnabled";
        private const string ProposedEnabledKey = "DapConfigurationProposedEnabled";

        /// <summary>
        /// These keys hold DapColumn names such as Active. The constructor reads the same strings
        /// as literals.
        /// </summary>
        private const string ComparisonColumn1Key = "DapComparisonColumnLeft";
        private const string ComparisonColumn2Key = "DapComparisonColumnRight";

        private IDapSettings dapSettings = new DapSettingsManager();
        private int visibleDapColumns = 0;

        #region Member variables
        /// <summary>
        /// Persisted user choices, restored in the constructor by ReadStoredConfiguration or
        /// ReadDefaults.
        /// </summary>
        private bool bootEnabled = false;
        private bool defaultEnabled = false;
        private bool activeEnabled = false;
        private bool deltaEnabled = false;
        private bool proposedEnabled = false;

        /// <summary>
        /// Layout-only flags. UpdateSizeAvailable resets them to true and then clears some; they
        /// are never persisted.
        /// </summary>
        private bool deltaVisible = true;
        private bool bootVisible = true;
        private bool defaultVisible = true;
        private bool activeVisible = true;
        private bool proposedVisible = true;

        /// <summary>
        /// These values remain when the state store holds no recognised column name.
        /// </summary>
        private DapColumn dapCompareColumn1 = DapColumn.Active;
        private DapColumn dapCompareColumn2 = DapColumn.Proposed;
        #endregion

        #region Properties
        /// <summary>
        /// Ids excluded from every list that GetSortedItems builds.
        /// </summary>
        public List<string> IgnoreControlIds { get; }

        /// <summary>
        /// Stored choice, regardless of whether the width currently hides the column.
        /// </summary>
        public bool RawIsBootEnabled => bootEnabled;
        public bool RawIsDefaultEnabled => defaultEnabled;
        public bool RawIsActiveEnabled => activeEnabled;
        public bool RawIsProposedEnabled => proposedEnabled;
        public bool RawIsDeltaEnabled => deltaEnabled;

        public bool BootEnabled
        {
            // True only when the column is chosen and not hidden by width. The setter writes only
            // the chosen flag, so reading back can return false right after setting true.
            get => bootEnabled && bootVisible;
            set
            {
                bootEnabled = value;
                // Persists immediately, even when the value is unchanged, and always raises
                // PropertyChanged.
                UpdateState(BootEnabledKey, value);
                NotifyPropertyChanged(nameof(BootEnabled));
            }
        }

        public bool DefaultEnabled
        {
            get => defaultEnabled && defaultVisible;
            set
            {
                defaultEnabled = value;
                UpdateState(DefaultEnabledKey, value);
                NotifyPropertyChanged(nameof(DefaultEnabled));
            }
        }

        public bool ActiveEnabled
        {
            get => activeEnabled && activeVisible;
            set
            {
                activeEnabled = value;
                UpdateState(ActiveEnabledKey, value);
                NotifyPropertyChanged(nameof(ActiveEnabled));
            }
        }

        public bool ProposedEnabled
        {
            get => proposedEnabled && proposedVisible;
            set
            {
                proposedEnabled = value;
                UpdateState(ProposedEnabledKey, value);
                NotifyPropertyChanged(nameof(ProposedEnabled));
            }
        }

        public bool DeltaEnabled
        {
            get => deltaEnabled && deltaVisible;
            set
            {
                deltaEnabled = value;
                UpdateState(DeltaEnabledKey, value);
                NotifyPropertyChanged(nameof(DeltaEnabled));
            }
        }

        public DapColumn DapCompareColumn1
        {
            get => dapCompareColumn1;
            set
            {
                dapCompareColumn1 = value;
                IStateManager stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
                // Stored as the enum name, for example Proposed, which AttemptSetColumnKey parses
                // back on the next start.
                stateManager.UpdateState(ComparisonColumn1Key, value.ToString());
                OnDapComparisonColumnsChanged?.Invoke();
            }
        }

        public DapColumn DapCompareColumn2
        {
            get => dapCompareColumn2;
            set
            {
                dapCompareColumn2 = value;
                IStateManager stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
                stateManager.UpdateState(ComparisonColumn2Key, value.ToString());
                OnDapComparisonColumnsChanged?.Invoke();
            }
        }

        #endregion

        #region Interface methods
        public DapConfigurationManager()
        {
            IgnoreControlIds = new List<string>
            {
                "3489660934",
                "3489660933",
                "PCoreActiveTuning",
                "ECoreActiveTuning",
                "PCorePerCoreTuning",
                "ECorePerCoreTuning"
            };

            IStateManager sm = BravaRex.Common.IoC.Resolve<IStateManager>();
            // Get the settings stored in the DB, or assign the default values
            if (!ReadStoredConfiguration())
            {
                // Reached only if reading threw, for example on a stored value that is not True or
                // False. ReadDefaults goes through the public setters, so it rewrites all five
                // keys and raises PropertyChanged for each.
                ReadDefaults();
            }

            string lvalue = sm.GetState("DapComparisonColumnLeft");
            string rvalue = sm.GetState("DapComparisonColumnRight");

            // Any name other than Default, Active, Boot or Proposed, including a missing value,
            // leaves the field as it was, normally Active on the left and Proposed on the right.
            AttemptSetColumnKey(lvalue, ref dapCompareColumn1);
            AttemptSetColumnKey(rvalue, ref dapCompareColumn2);
        }

        public void RevertToDefaults()
        {
            // The enabled flags are persisted and notified through the setters. The comparison
            // columns are reset in memory only, without persisting them or raising
            // OnDapComparisonColumnsChanged.
            ReadDefaults();

        }

        public void UpdateSizeAvailable(double newSize)
        {
            // Size of the DAP grows on 80px after the initial 280 width
            // Calculate max available columns
            int maxAvailableColumns = (int)((newSize - 280) / 80);
            // The extra one counts the first column, which fits in the 280 base width. Example:
            // 500 gives (500-280)/80 = 2.75, truncated to 2, plus 1 = 3 columns. The cast
            // truncates toward zero, so 250 also gives 1 and only 200 or less gives 0 or fewer.
            maxAvailableColumns += 1;
            // Capped at the five columns that exist.
            if (maxAvailableColumns > 5)
            {
                maxAvailableColumns = 5;
            }

            visibleDapColumns = maxAvailableColumns;
            Logging.LogInfo("Slots Available: " + maxAvailableColumns.ToString(CultureInfo.InvariantCulture));
            Logging.LogInfo("Visible Slots: " + GetVisibleSlots().ToString(CultureInfo.InvariantCulture));

            // Determine whether we need to hide or remove a column
            int enabledSlots = GetNumEnabledSlots();
            // Negative when more columns are enabled than fit. Example: 3 available and 4 enabled
            // gives -1, so one column is hidden.
            int correctSlotNum = (maxAvailableColumns - enabledSlots);
            Logging.LogInfo("Adjust slots by: " + correctSlotNum.ToString(CultureInfo.InvariantCulture));

            // Restore all hidden slots when waterfalling
            bootVisible = true;
            activeVisible = true;
            defaultVisible = true;
            proposedVisible = true;
            deltaVisible = true;

            if (correctSlotNum < 0)
            {
                // Each call hides one more enabled column. Calls beyond the number enabled change
                // nothing, which covers very small widths where the available count is zero or
                // negative.
                for (int i = 0; i < Math.Abs(correctSlotNum); i++)
                {
                    Logging.LogInfo("Hiding slot");
                    HideNextSlot();
                }
            }

            Logging.LogInfo("New Visible Slots: " + GetVisibleSlots().ToString(CultureInfo.InvariantCulture));
            // The side panel's rows show the active and proposed columns that fit.
            NotifyPropertyChanged(nameof(ActiveEnabled));
            NotifyPropertyChanged(nameof(ProposedEnabled));
        }

        public List<TuningControl> GetSortedItems(string primaryCategoryId)
        {
            // Each category has a list of visible controls and invisible controls
            IManualTuningManager manualTuning = BravaRex.Common.IoC.Resolve<IManualTuningManager>();
            // The query is deferred: GetControls and the filters run when the loop below
            // enumerates it, inside the try.
            IEnumerable<TuningControl> theControls = from p in manualTuning.GetControls()
                                                     where p.PrimaryCategory == primaryCategoryId
                                                     where p.Id != null && !IgnoreControlIds.Contains(p.Id)
                                                     select p;

            List<TuningControl> sortedList = new List<TuningControl>();
            IDapSettings settings = BravaRex.Common.IoC.Resolve<IDapSettings>();

            List<TuningControl> unstoredControls = new List<TuningControl>();
            try
            {
                IControlSettings controlSettings = BravaRex.Common.IoC.Resolve<IControlSettings>();

                foreach (var item in theControls)
                {
                    // Saved DAP state wins: its visibility and sort order overwrite the control's
                    // own values.
                    DapState controlState = settings.GetState(item.Id);
                    if (controlState == null)
                    {
                        ControlState tControlState = controlSettings.GetState(item.Id);
                        // New DAP control. Check if there is an equiv MTP setting to pull sort orders from
                        if (tControlState != null)
                        {
                            // Takes the sort order from the control settings but keeps the
                            // control's own IsDisplayedInDap, then saves both so the next call
                            // takes the stored-state branch.
                            item.SortOrder = tControlState.SortOrder;
                            sortedList.Add(item);

                            settings.UpdateState(new DapState
                            {
                                Id = item.Id,
                                SortOrder = item.SortOrder,
                                Visible = item.IsDisplayedInDap
                            });
                        }
                        else
                        {
                            // Numbered and saved after the loop, once the highest known sort order
                            // is known.
                            unstoredControls.Add(item);
                        }
                    }
                    else
                    {
                        item.IsDisplayedInDap = controlState.Visible;
                        item.SortOrder = controlState.SortOrder;
                        sortedList.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Controls handled so far are kept, and any already
                // queued are still numbered and saved below.
                Logging.LogException(ex);
            }

            var maxSortOrder = 0;
            if (sortedList.Count > 0)
            {
                // Example: stored orders 3 and 7 give 7, so two new controls receive 8 and 9. With
                // nothing stored, numbering starts at 1.
                maxSortOrder = sortedList.Max(p => p.SortOrder);
            }

            // Persist any settings that we didn't have
            foreach (var item in unstoredControls)
            {
                item.SortOrder = ++maxSortOrder;
                sortedList.Add(item);

                settings.UpdateState(new DapState
                {
                    Id = item.Id,
                    SortOrder = item.SortOrder,
                    Visible = item.IsDisplayedInDap
                });
            }

            // The list keeps enumeration order; only the SortOrder values are set, not the
            // positions.
            return sortedList;
        }

        /// <summary>
        /// Helper function that returns the recommended app size given the current state
        /// </summary>
        public double GetRecommendedSize()
        {
            double size = 270; // The base width for a profile name and close button
            // Counts chosen columns, not width-visible ones, at 70 each. Example: boot and
            // proposed enabled give 270 + 140 = 410.
            size += GetNumEnabledSlots() * 70;

            return size;
        }


        public void ReOrderCategory(string categoryId)
        {
            // Only raises the event with the category id; handlers do any reordering.
            OnCategoryOrderChanged?.Invoke(this, categoryId);
        }

        #endregion

        #region Private interface helpers
        /// <summary>
        /// Update the specified key of the state table
        /// </summary>
        private static void UpdateState(string keyName, bool value)
        {
            IStateManager stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
            // Invariant conversion writes True or False, the form that GetKeyValue parses back.
            stateManager.UpdateState(keyName, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Helper function that sets the output parameter to the matching DapColumn type
        /// and returns true if the string column name key is a valid DapColumn type,
        /// otherwise leaves the output parameter unchanged and returns false.
        /// </summary>
        /// <param name="column">The string representation of a Dap column type</param>
        /// <param name="useColumn">The Dap column type if the string is a string rep.</param>
        /// <returns>true if the string column name key is valid, false otherwise.</returns>
        private static bool AttemptSetColumnKey(string column, ref DapColumn useColumn)
        {
            // A null string matches no case and falls to default, so a missing stored value is
            // ignored.
            switch (column)
            {
                case "Default":
                    useColumn = DapColumn.Default;
                    break;
                case "Active":
                    useColumn = DapColumn.Active;
                    break;
                case "Boot":
                    useColumn = DapColumn.Boot;
                    break;
                case "Proposed":
                    useColumn = DapColumn.Proposed;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Retrieves the value of the specified bool type
        /// </summary>
        /// <returns>The bool value, null if nonexistent</returns>
        private static bool? GetKeyValue(string keyName)
        {
            IStateManager stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
            string stringValue = stateManager.GetState(keyName);

            // Empty or missing keys yield null so callers can apply their own defaults. Any value
            // other than True or False (case-insensitive) throws FormatException to the caller.
            if (!string.IsNullOrEmpty(stringValue))
            {
                return Convert.ToBoolean(stringValue, CultureInfo.InvariantCulture);
            }

            return null;
        }

        /// <summary>
        /// Counts chosen columns regardless of width. Used both for the slot arithmetic and for the
        /// recommended size.
        /// </summary>
        private int GetNumEnabledSlots()
        {
            int numEnabled = 0;
            if (bootEnabled) { numEnabled++; }
            if (activeEnabled) { numEnabled++; }
            if (defaultEnabled) { numEnabled++; }
            if (proposedEnabled) { numEnabled++; }
            if (deltaEnabled) { numEnabled++; }

            return numEnabled;
        }

        private int GetVisibleSlots()
        {
            int numEnabled = 0;
            if (bootVisible) { numEnabled++; }
            if (activeVisible) { numEnabled++; }
            if (defaultVisible) { numEnabled++; }
            if (proposedVisible) { numEnabled++; }
            if (deltaVisible) { numEnabled++; }

            return numEnabled;
        }

        private void HideNextSlot()
        {
            // Hides the first column that is enabled and still visible, in the order boot, active,
            // delta, default, proposed, so proposed is the last to disappear. With none left it
            // does nothing.
            if (bootEnabled && bootVisible)
            {
                bootVisible = false;
            }
            else if (activeEnabled && activeVisible)
            {
                activeVisible = false;
            }
            else if (deltaEnabled && deltaVisible)
            {
                deltaVisible = false;
            }
            else if (defaultEnabled && defaultVisible)
            {
                defaultVisible = false;
            }
            else if (proposedEnabled && proposedVisible)
            {
                proposedVisible = false;
            }
        }

        private void ShowNextSlot()
        {
            // Reverse of HideNextSlot's order: proposed is shown again first and boot last.
            if (!proposedVisible)
            {
                Logging.LogInfo("Show proposed slot");
                proposedVisible = true;
            }
            else if (!defaultVisible)
            {
                Logging.LogInfo("Show default slot");
                defaultVisible = true;
            }
            else if (!deltaVisible)
            {
                Logging.LogInfo("Show delta slot");
                deltaVisible = true;
            }
            else if (!activeVisible)
            {
                Logging.LogInfo("Show active slot");
                activeVisible = true;
            }
            else if (!bootVisible)
            {
                Logging.LogInfo("Show boot slot");
                bootVisible = true;
            }
        }

        private bool ReadStoredConfiguration()
        {
            try
            {
                defaultEnabled = GetKeyValue(DefaultEnabledKey) ?? false;
                // When a key is missing, boot and proposed default to true and the other three to
                // false, matching ReadDefaults.
                bootEnabled = GetKeyValue(BootEnabledKey) ?? true;
                deltaEnabled = GetKeyValue(DeltaEnabledKey) ?? false;
                proposedEnabled = GetKeyValue(ProposedEnabledKey) ?? true;
                activeEnabled = GetKeyValue(ActiveEnabledKey) ?? false;

                // Returns true even if some keys were absent; only an exception, such as an
                // unparsable value, returns false. Fields assigned before the failure are then
                // overwritten by ReadDefaults.
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogError("Exception in ReadStoredConfiguration : " + ex.ToString());
            }

            return false;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ReadDefaults()
        {
            BootEnabled = true; // Boot
            DefaultEnabled = false; // Default
            ActiveEnabled = false; // Active
            ProposedEnabled = true; // Proposed
            DeltaEnabled = false; // Delta
            // Set on the fields directly, so no comparison column event is raised and nothing is
            // written to the state store.
            dapCompareColumn1 = DapColumn.Active;
            dapCompareColumn2 = DapColumn.Proposed;
        }
        #endregion
    }
}

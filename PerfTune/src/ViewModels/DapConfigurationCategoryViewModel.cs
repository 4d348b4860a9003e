/*
 * Builds the rows of one tuning category for the Dap configuration list and keeps them in step
 * with their controls. The constructor walks the category's controls in SortOrder. It skips some
 * ids and the ids the manager lists to ignore, and wraps each non-compound control in a
 * DapConfigurationItemViewModel. A row's move request comes back through OnMove, which reorders
 * the category's controls and asks the manager to reorder. Rows are re-sorted only when the
 * manager's OnCategoryOrderChanged names this category. AllSelected is a tri-state summary of how
 * many rows are displayed, and the select-all checkbox pushes one value to every row.
 */
using System;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using PerfTune.Utilities;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using PerfTuneCommon;
using BravaRex.Common;

namespace PerfTune.ViewModels
{
    public class DapConfigurationCategoryViewModel : ViewModelBase<DapConfigurationCategoryViewModel>, ICheckBoxViewModel
    {
        /// <summary>
        /// The source category: OnMove reorders its Controls and OnCategoryOrderChanged reads their
        /// new SortOrder values back into the rows.
        /// </summary>
        private TuningCategory tuningCategory;

        public DapConfigurationCategoryViewModel(TuningCategory category)
        {
            BravaRex.Common.Contract.Assert(category != null, "category must not be null");

            var model = BravaRex.Common.IoC.Resolve<IDapConfigurationManager>();

            tuningCategory = category;
            DisplayName = category.DisplayName;
            Items = new SortableObservableCollection<DapConfigurationItemViewModel>();

            // OrderBy is stable, so controls with equal SortOrder keep their order from the
            // category.
            var controls = category.Controls.OrderBy(p => p.SortOrder);
            foreach (var curControl in controls)
            {
                // Ids are compared as strings, so each helper value is matched through its
                // ToString form.
                if (ControlIdHelper.CacheVFPointVoltageOffset.Contains(x => x.ToString() == curControl.Id)) continue; // Hide isVoltageSettable from DAP menu
                if (ControlIdHelper.CoreVFPointRatio.Contains(x => x.ToString() == curControl.Id)) continue; // Hide core VFPoint Ratio settable from DAP menu
                if (curControl.Id == "XMP") continue;
                if (model.IgnoreControlIds.Contains(curControl.Id)) continue;
                // Compound controls never get a row here, and so are never counted by
                // UpdateAllSelected.
                if (!curControl.IsCompoundControl)
                {
                    var item = new DapConfigurationItemViewModel(curControl);
                    Items.Add(item);
                    item.OnMove += OnMove;
                    // Whenever this control raises OnUpdateValues, AllSelected is recomputed from
                    // the displayed flags of all rows.
                    curControl.OnUpdateValues += ControlOnUpdateValues;
                }
            }

            model.OnCategoryOrderChanged += OnCategoryOrderChanged;

            // Sets the starting tri-state, for example 3 rows with 2 displayed gives null.
            UpdateAllSelected();

            // The tag pairs the name "SelectAll" with this view model; UpdateCheck ignores the
            // name.
            SelectAllTag = new CheckBoxTag { Property = "SelectAll", ViewModel = this };
        }

        public static readonly DependencyProperty CheckboxHandlerProperty =
            DependencyProperty.RegisterAttached("CheckboxHandler", typeof(bool), typeof(DapConfigurationCategoryViewModel),
            new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));

        public static bool GetCheckboxHandler(DependencyObject obj) { return (bool)obj.GetValue(CheckboxHandlerProperty); }
        public static void SetCheckboxHandler(DependencyObject obj, bool value) { obj.SetValue(CheckboxHandlerProperty, value); }


        /// <summary>
        /// Applies the select-all value to every row through Display, which also stores each
        /// control's visibility.
        /// </summary>
        public void UpdateCheck(string propertyName, bool isChecked)
        {
            Items.ForEach(p => p.Display(isChecked));
        }

        public CheckBoxTag SelectAllTag { get; private set; }

        /// <summary>
        /// True when every row is displayed, false when none is, null when only some are.
        /// </summary>
        private bool? allSelected = false;

        public bool? AllSelected
        {
            get
            {
                return allSelected;
            }
            set
            {
                allSelected = value;
                NotifyPropertyChanged((p) => p.AllSelected);
            }
        }
        public string DisplayName { get; set; }

        public SortableObservableCollection<DapConfigurationItemViewModel> Items { get; set; }


        /// <summary>
        /// Rebuilds the rows from the manager's sorted items for this category rather than from
        /// tuningCategory.Controls.
        /// </summary>
        public void RevertToDefaults()
        {
            Contract.Assert(Items != null, "Items must not be null");

            var model = BravaRex.Common.IoC.Resolve<IDapConfigurationManager>();
            Contract.Assert(model != null, "manager must not be null");

            // Only the controls that already have a row come back, so a revert does not bring back
            // rows that the constructor never listed.
            var listedIds = Items.Select(p => p.Id).ToList();
            // For example, with rows A and C and the manager returning A, B and C, only A and C
            // come back, ordered by SortOrder.
            var items = model.GetSortedItems(tuningCategory.Id).Where(p => listedIds.Contains(p.Id)).OrderBy(p => p.SortOrder);

            Items.Clear();
            foreach (var item in items)
            {
                var newItem = new DapConfigurationItemViewModel(item);
                Items.Add(newItem);
                // The rebuilt rows are wired to OnMove only; the controls' OnUpdateValues
                // subscriptions were made in the constructor.
                newItem.OnMove += OnMove;
            }
        }

        private void UpdateAllSelected()
        {
            var countSelected = 0;
            foreach (var item in Items)
            {
                if (item.IsDisplayed) countSelected++;
            }

            // The zero check comes first, so an empty Items gives false rather than true.
            if (countSelected == 0)
            {
                UpdateAllSelected(false);
            }
            else if (countSelected == Items.Count)
            {
                UpdateAllSelected(true);
            }
            else
            {
                UpdateAllSelected(null);
            }
        }

        private void ControlOnUpdateValues(object sender, EventArgs e)
        {
            UpdateAllSelected();
        }

        /// <summary>
        /// Sets the backing field and raises the change itself, the same as the public setter does.
        /// </summary>
        private void UpdateAllSelected(bool? value)
        {
            allSelected = value;
            NotifyPropertyChanged(p => p.AllSelected);
        }

        private void OnCategoryOrderChanged(object sender, string categoryId)
        {
            Contract.Assert(!string.IsNullOrEmpty(categoryId), "categoryId must not be null or empty");
            Contract.Assert(tuningCategory != null, "tuningCategory must not be null");
            Contract.Assert(Items != null, "Items must not be null");
            // The manager event is shared by all categories, so other category ids are ignored.
            if (tuningCategory.Id == categoryId)
            {
                foreach (var curControl in tuningCategory.Controls)
                {
                    // Controls without a row are skipped; each matched row takes the control's new
                    // SortOrder as its DapOrder.
                    var vm = Items.FirstOrDefault(p => p.Id == curControl.Id);
                    if (vm != null)
                    {
                        vm.DapOrder = curControl.SortOrder;
                    }
                }

                Items.Sort(p => p.DapOrder);
            }
        }

        /// <summary>
        /// Direction is -1 for up and +1 for down, as sent by the row's buttons.
        /// </summary>
        private void OnMove(string id, int direction)
        {
            Contract.Assert(tuningCategory != null, "tuningCategory must not be null");
            // The move is applied to the category's controls as ISortableItem, not to Items, so
            // the rows change order only when OnCategoryOrderChanged re-sorts them.
            var itemsToMove = tuningCategory.Controls.Select(p => (ISortableItem)p).ToList();
            SortManager.Move(itemsToMove, id, direction);

            var model = BravaRex.Common.IoC.Resolve<IDapConfigurationManager>();
            Contract.Assert(model != null, "model must not be null");
            model.ReOrderCategory(tuningCategory.Id);
        }

    }
}

/*
 * Builds two sets of category view models for Dap display. Initialize takes the Dap categories
 * from the category model and drops certain controls by id or by category. In categories whose id
 * contains "XMP" it sets each control's displayed state from IsSettable, then wraps each category
 * with its kept controls. NoviceInitialize walks the raw categories and keeps only a fixed set of
 * control ids from the Dap configuration manager's sorted items. Both methods catch any exception,
 * log it, and leave whatever was added before the failure. The width properties only store values
 * and raise change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PerfTune.ViewModels;
using System.Linq;
using Xtu3ServiceLayer;
using System.ServiceProcess;

namespace PerfTune.ViewModels
{
    public class DapItemListViewModel : ViewModelBase<DapItemListViewModel>
    {
        // Public 
        public int DefaultWidth { get { return defaultWidth; } set { defaultWidth = value; NotifyPropertyChanged(p => p.DefaultWidth); } }
        /// <summary>
        /// Each width setter stores the value and raises the change even when the value is
        /// unchanged.
        /// </summary>
        public int ActiveWidth { get { return activeWidth; } set { activeWidth = value; NotifyPropertyChanged(p => p.ActiveWidth); } }
        public int ProposedWidth { get { return proposedWidth; } set { proposedWidth = value; NotifyPropertyChanged(p => p.ProposedWidth); } }
        public int DeltaWidth { get { return deltaWidth; } set { deltaWidth = value; NotifyPropertyChanged(p => p.DeltaWidth); } }
        public int BootWidth { get { return bootWidth; } set { bootWidth = value; NotifyPropertyChanged(p => p.BootWidth); } }

        /// <summary>
        /// ControlList and NoviceControlList are created empty by the initialize methods and not
        /// filled by them.
        /// </summary>
        public List<DapCategoryViewModel> Categories { get; set; }
        public List<DapControlViewModel> ControlList { get; set; }
        public List<NoviceDapCategoryViewModel> NoviceCategories { get; set; }
        public List<DapControlViewModel> NoviceControlList { get; set; }

        // Private
        private int defaultWidth = 0;
        private int proposedWidth = 0;
        private int activeWidth = 0;
        private int bootWidth = 0;
        private int deltaWidth = 0;

        public DapItemListViewModel() { }

        public void Initialize()
        {
            BravaRex.Common.IoC.Resolve<PerfTune.Interfaces.IManualTuningManager>().OnTuningStateChanged += OnTuningStateChanged;

            // Each call replaces the lists, so entries from an earlier call are dropped.
            ControlList = new List<DapControlViewModel>();
            Categories = new List<DapCategoryViewModel>();
            try
            {
                PerfTune.Interfaces.ICategoryModel model = BravaRex.Common.IoC.Resolve<PerfTune.Interfaces.ICategoryModel>();

                var categoryList = model.GetDapCategories();
                foreach (var curCat in categoryList)
                {
                    List<PerfTuneCommon.DataClasses.TuningControl> newCtrlList = new List<PerfTuneCommon.DataClasses.TuningControl>();
                    foreach (var curControl in curCat.Controls)
                    {
                        // The ids are compared as the decimal strings of the unsigned constants.
                        // Any control whose Category is "VFPointVoltageOffset.Ratio" is also
                        // skipped, and a null Category throws into the catch below.
                        if (curControl.Id == 3489660933u.ToString() ||
                            curControl.Id == 3489660934u.ToString() ||
                            curControl.Category.Equals("VFPointVoltageOffset.Ratio"))
                            continue;

                        // For controls in XMP, initialize displayed state to "IsSettable"
                        if (curCat.Id.Contains("XMP"))
                        {
                            if (curControl.IsSettable)
                            {
                                curControl.IsDisplayedInDap = true;
                            }
                            else
                            {
                                curControl.IsDisplayedInDap = false;
                            }
                        }

                        newCtrlList.Add(curControl);
                    }

                    // A category whose controls were all filtered out is still added, with an
                    // empty list.
                    Categories.Add(new DapCategoryViewModel(curCat, newCtrlList));
                }
            }
            catch (Exception e)
            {
                // Categories added before the exception stay in Categories.
                PerfTuneCommon.Logging.LogError("Exception in DapListViewModel Initialize: " + e.ToString());
            }
        }

        public void NoviceInitialize()
        {
            NoviceControlList = new List<DapControlViewModel>();
            NoviceCategories = new List<NoviceDapCategoryViewModel>();
            try
            {
                PerfTune.Managers.IDapConfigurationManager dapConfigurationManager = BravaRex.Common.IoC.Resolve<PerfTune.Managers.IDapConfigurationManager>();
                PerfTune.Interfaces.ICategoryModel model = BravaRex.Common.IoC.Resolve<PerfTune.Interfaces.ICategoryModel>();
                List<PerfTuneCommon.DataClasses.TuningCategory> categoryList = model.GetRawCategories(false);

                foreach (var curCategory in categoryList)
                {
                    // Controls come from the manager's sorted items, so the kept ones follow its
                    // order.
                    var itemList = dapConfigurationManager.GetSortedItems(curCategory.Id);
                    var controlList = new List<PerfTuneCommon.DataClasses.TuningControl>();

                    foreach (var curControl in itemList)
                    {
                        // Only the listed ids are kept, one of them being the string form of the
                        // helper's RingRatioLimit.
                        if (curControl.Id == 1u.ToString() ||
                            curControl.Id == 32005u.ToString() ||
                            curControl.Id == 3489660933u.ToString() ||
                            curControl.Id == 3489660934u.ToString() ||
                            curControl.Id == BravaRex.Common.ControlIdHelper.RingRatioLimit.ToString())
                        {
                            controlList.Add(curControl);
                        }
                    }

                    // Categories with no matching control still get an entry with an empty list.
                    NoviceCategories.Add(new NoviceDapCategoryViewModel(curCategory, controlList));
                }
            }
            catch (Exception e)
            {
                // As in Initialize, categories added before the failure are kept.
                PerfTuneCommon.Logging.LogError("Exception in DapListViewModel NoviceInitialize: " + e.ToString());
            }
        }

        private void OnTuningStateChanged(object sender, EventArgs e)
        {
            //Currently not used
        }
    }
}

/*
 * Builds the tuning categories shown by the UI in three forms: raw, filtered through the XML
 * include and exclude lists, and for DAP with XMP controls split per slot and profile. Each public
 * method takes the distinct PrimaryCategory values from the current control list, builds one
 * TuningCategory per value, and sorts the result by Order. Names and order come from the display
 * info parsed once in the constructor; an id without an entry gets its own id as name and order
 * 100. The filter flag either applies the Processor and Memory trimming or drops compound
 * sub-controls, never both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using XtuCoreClient;

namespace PerfTune.Models
{
    public class CategoryModel : ICategoryModel
    {
        /// <summary>
        /// Supplies the ProcessorFamily passed to FilterTurboControls; resolved from the IoC
        /// container when the model is constructed.
        /// </summary>
        public UiPlatformDetect UIPlatformDetect = null;

        /// <summary>
        /// Every lookup is a FirstOrDefault by CategoryId, so an id repeated in the XML resolves to
        /// its first entry.
        /// </summary>
        private List<CategoryDisplayInfo> displayInfo;
        public CategoryModel()
        {
            UIPlatformDetect = IoC.Resolve<UiPlatformDetect>();

            CategoryDisplayParser parser = new CategoryDisplayParser();
            displayInfo = parser.Parse();
        }

        /// <summary>
        /// Category ids come from IPerfTuneModel's control list, but each category's controls are
        /// fetched again from IManualTuningManager in GetRawCategory, so an id with no manual
        /// controls yields an empty category.
        /// </summary>
        public List<TuningCategory> GetRawCategories(bool filter)
        {
            IPerfTuneModel model = IoC.Resolve<IPerfTuneModel>();


            List<TuningControl> controls = model.GetAllControls();
            List<string> controlCategories = controls.Select(p => p.PrimaryCategory).Distinct().ToList();

            List<TuningCategory> rawCategories = new List<TuningCategory>();

            foreach (var cat in controlCategories)
            {
                rawCategories.Add(GetRawCategory(cat, filter));
            }


            // OrderBy is stable, so categories with equal Order, such as several unlisted ones at
            // 100, keep the order in which their ids first appeared.
            rawCategories = rawCategories.OrderBy(p => p.Order).ToList();

            return rawCategories;

        }

        /// <summary>
        /// Unlike the other builders, this changes the shared TuningControl objects:
        /// GetDapControlCategory rewrites SubCategory2 on XMP controls and the loop below clears
        /// IsDisplayedInDap.
        /// </summary>
        public List<TuningCategory> GetDapCategories()
        {
            IPerfTuneModel model = IoC.Resolve<IPerfTuneModel>();

            List<TuningControl> controls = model.GetAllControls();
            List<string> controlCategories = controls.Select(p => GetDapControlCategory(p)).Distinct().ToList();

            // Derived control ids are compared in string form because TuningControl.Id is a
            // string.
            List<string> derivedControls = ControlIdHelper.DerivedControls.Select(dc => dc.ToString()).ToList();

            // We only want to display categories with settable controls. Otherwise DAP will filter out and not be able to display read-only controls.
            // We still need to get the read-only categories in order to populate the profiles. So we'll set these to not display.
            foreach (var control in controls)
            {
                // Controls already hidden are never set back to visible here; this loop only
                // clears the flag.
                if (!control.IsSettable && !derivedControls.Contains(control.Id))
                    control.IsDisplayedInDap = false;
            }

            List<TuningCategory> rawCategories = new List<TuningCategory>();

            foreach (var cat in controlCategories)
            {
                rawCategories.Add(GetDapCategory(cat, controls));
            }

            // GetDapCategory returns null for a null category id, and those entries are removed
            // before sorting.
            rawCategories = rawCategories.Where(p=>p != null).OrderBy(p => p.Order).ToList();

            return rawCategories;

        }

        /// <summary>
        /// Returns the DAP grouping key. An XMP control with a numeric Id gets a key per slot and
        /// profile, e.g. slot 1 with zero-based profile 0 gives SubCategory2 "Slot 1 Profile 1" and
        /// key "XMP Slot 1 Profile 1"; other controls, and XMP ones with non-numeric ids, keep
        /// their PrimaryCategory.
        /// </summary>
        private string GetDapControlCategory(TuningControl tc)
        {
            string category = tc.PrimaryCategory;
            if (tc.PrimaryCategory == "XMP")
            {

                uint profileCtlId;
                if (uint.TryParse(tc.Id, out profileCtlId))
                {
                    // Profiles are shown one-based; checked makes a profile of uint.MaxValue throw
                    // OverflowException instead of wrapping to 0.
                    var actualProfile = checked(ControlIdHelper.GetProfileFromXmpControlId(profileCtlId) + 1u);
                    tc.SubCategory2 = string.Format("Slot {0} Profile {1}", ControlIdHelper.GetSlotFromXmpControlId(profileCtlId), actualProfile.ToString());
                    category += " " + tc.SubCategory2;
                }
               
            }

            return category;
        }

        /// <summary>
        /// Takes both the ids and the controls from IManualTuningManager, and lets the XML include
        /// and exclude lists move controls between categories in GetFilteredCategory.
        /// </summary>
        public List<TuningCategory> GetFilteredCategories(bool filter)
        {
            IManualTuningManager manual = IoC.Resolve<IManualTuningManager>();

            List<TuningControl> controls = manual.GetControls();
            List<string> controlCategories = controls.Select(p => p.PrimaryCategory).Distinct().ToList();

            List<TuningCategory> rawCategories = new List<TuningCategory>();

            controlCategories.ForEach(p =>rawCategories.Add(GetFilteredCategory(p, filter) ));


            rawCategories = rawCategories.OrderBy(p => p.Order).ToList();

            return rawCategories;
        }


        /// <summary>
        /// Returns controls minus the Processor Turbo or CoreParking controls whose SubCategory2 is
        /// outside the listed set, and minus ProcessorECoreParking ones. For example a Turbo
        /// control with SubCategory2 Ratios is kept, a Turbo control with an unlisted subcategory
        /// is removed, and controls of other categories pass through. The result is a lazy Except,
        /// which also drops duplicate entries by TuningControl equality.
        /// </summary>
        private IEnumerable<TuningControl> FilterTurboControls(List<TuningControl> controls, ProcessorFamily processorFamily)
        {
            var turboControls =
                controls.Where(p => p.PrimaryCategory == "Processor")
                    .Where(p => (p.SubCategory1 == "Turbo" || p.SubCategory1 == "CoreParking"))
                    .Where(
                        p =>
                            !(p.SubCategory2 != "Ratios" 
                            && p.SubCategory2 != "RatioLimit" 
                            && p.SubCategory2 != "VoltageOverride"
                            && p.SubCategory2 != "VoltageOffset"
                            && p.SubCategory2 != "VoltageMode"
                            && p.SubCategory2 != "EfficientCoreVoltageOverride"
                            && p.SubCategory2 != "EfficientCoreVoltageOffset"
                            && p.SubCategory2 != "EfficientCoreVoltageMode"
                            && p.SubCategory2 != "TVBRatioOffset"
                            && p.SubCategory2 != "TVBTemperature"
                            && p.SubCategory2 != "TVBRatioOffset2"
                            && p.SubCategory2 != "TVBTemperature2"
                            && p.SubCategory2 != "ProcessorCoreTVBRatioOffset"
                            && p.SubCategory2 != "ProcessorCoreTVBTemperature"
                            && p.SubCategory2 != "ProcessorCoreTVBRatioOffset2"
                            && p.SubCategory2 != "ProcessorCoreTVBTemperature2"
                            && p.SubCategory2 != "ProcessorECoreTVBRatioOffset"
                            && p.SubCategory2 != "ProcessorECoreTVBTemperature"
                            && p.SubCategory2 != "ProcessorECoreTVBRatioOffset2"
                            && p.SubCategory2 != "ProcessorECoreTVBTemperature2"
                            && p.SubCategory2 != "EfficientCoreRatios"
                            && p.SubCategory2 != "EfficientCoreRatioLimit"
                            && p.SubCategory2 != "ProcessorCoreParking")
                            || p.SubCategory2 == "ProcessorECoreParking").ToList();

            var noTurboControls = controls.Except(turboControls);
            return noTurboControls;
        }
        /// <summary>
        /// Removes Memory controls whose SubCategory1 is Timings; Except also collapses duplicate
        /// controls.
        /// </summary>
        private static List<TuningControl> FilterMemoryTimingControls(List<TuningControl> controls)
        {
            var noMemoryControls =
                controls.Where(p => p.PrimaryCategory == "Memory")
                    .Where(p => p.SubCategory1 == "Timings");
            return controls.Except(noMemoryControls).ToList();
        }

        /// <summary>
        /// Works like the Memory filter, but for Timings controls in the RealTimeMemory category.
        /// </summary>
        private static List<TuningControl> FilterRealTimeMemoryTimingControls(List<TuningControl> controls)
        {
            var noRealTimeMemoryControls =
                controls.Where(p => p.PrimaryCategory == "RealTimeMemory")
                    .Where(p => p.SubCategory1 == "Timings");
            return controls.Except(noRealTimeMemoryControls).ToList();
        }

        /// <summary>
        /// Builds one category from every IManualTuningManager control with this PrimaryCategory.
        /// With filter set, only Processor, Memory and RealTimeMemory are trimmed and compound
        /// controls stay; without it, compound controls are removed from every category.
        /// </summary>
        private TuningCategory GetRawCategory(string categoryId, bool filter)
        {
            TuningCategory category = new TuningCategory();
            category.Id = categoryId;

            CategoryDisplayInfo display =
                displayInfo.FirstOrDefault(d => d.CategoryId == categoryId);

            if (display != null)
            {
                category.DisplayName = display.CategoryName;
                category.Order = display.Order;
            }
            else
            {
                category.Order = 100;
                category.DisplayName = categoryId;
            }


            IManualTuningManager manual = IoC.Resolve<IManualTuningManager>();

            // The manager is resolved and queried on each call, so each category reflects its
            // control list at that moment.
            category.Controls = manual.GetControls().Where(p => p.PrimaryCategory == categoryId).ToList();

            if (filter)
            {
                if (category.Id == "Processor")
                {
                    category.Controls = FilterTurboControls(category.Controls, UIPlatformDetect.ProcessorFamily).ToList();
                }

                if (category.Id == "Memory")
                {
                    category.Controls = FilterMemoryTimingControls(category.Controls);
                }

                if (category.Id == "RealTimeMemory")
                {
                    category.Controls = FilterRealTimeMemoryTimingControls(category.Controls);
                }
            }
            else
            {
                //Filter sub-controls
                var subcontrols = category.Controls.Where(p => p.IsCompoundControl);
                category.Controls = category.Controls.Except(subcontrols).ToList();
            }

            return category;
        }
        /// <summary>
        /// Works on the control list already fetched and changed in GetDapCategories, so the hidden
        /// flags and XMP subcategories set there apply here.
        /// </summary>
        private TuningCategory GetDapCategory(string categoryId, List<TuningControl> controls)
        {
            if (categoryId == null) return null;

            TuningCategory category = new TuningCategory();
            category.Id = categoryId;

            var display = displayInfo.FirstOrDefault(d => d.CategoryId == categoryId);

            if (display != null)
            {
                category.DisplayName = display.CategoryName;
                category.Order = display.Order;
            }
            else
            {
                category.Order = 100;
                category.DisplayName = categoryId;
            }

            // A key such as "XMP Slot 1 Profile 1" is longer than four characters, so Substring(4)
            // strips "XMP " and leaves "Slot 1 Profile 1", matching the SubCategory2 set in
            // GetDapControlCategory. This branch does not test IsDisplayedInDap; the plain "XMP"
            // key, three characters long, takes the PrimaryCategory branch instead.
            if (categoryId.Contains("XMP") && categoryId.Length > 4)
            {
                category.Controls = controls.Where(p => p.SubCategory2 == categoryId.Substring(4)).ToList();
            }
            else
                category.Controls = controls.Where(p => p.PrimaryCategory == categoryId && p.IsDisplayedInDap).ToList();

            //Filter sub-controls
            var subcontrols = category.Controls.Where(p => p.IsCompoundControl);
            // Compound controls are removed from every DAP category, whichever branch chose the
            // controls.
            category.Controls = category.Controls.Except(subcontrols).ToList();

            return category;
        }

        /// <summary>
        /// Members come from three sources: controls of this PrimaryCategory minus the excluded
        /// ids, any control whose id is listed as included, and every control of the included
        /// categories. Exclusions apply only to the first source, so an excluded id that is also
        /// included still appears, and one control can end up in several categories.
        /// </summary>
        private TuningCategory GetFilteredCategory(string categoryId, bool filter)
        {
            TuningCategory category = new TuningCategory();
            category.Id = categoryId;

            var display = displayInfo.FirstOrDefault(d => d.CategoryId == categoryId);

            List<string> excludeControls = new List<string>();
            List<string> includeControls = new List<string>();
            List<string> includeCategories = new List<string>();

            if (display != null)
            {
                category.Order = display.Order;
                category.DisplayName = display.CategoryName;
                // These refer to the display info's own lists rather than copies; this method only
                // reads them.
                excludeControls = display.ExcludeControls;
                includeControls = display.IncludeControls;
                includeCategories = display.IncludeCategories;
            }
            else
            {
                category.Order = 100;
                category.DisplayName = categoryId;
            }


            IManualTuningManager manual = IoC.Resolve<IManualTuningManager>();

            // Example: for a category excluding control A and including control B from elsewhere,
            // the result is its own controls other than A, plus B.
            category.Controls = manual.GetControls().Where(p => ((p.PrimaryCategory == categoryId && !excludeControls.Contains(p.Id)) || includeControls.Contains(p.Id)) || includeCategories.Contains(p.PrimaryCategory)).ToList();


            if (filter)
            {
                if (category.Id == "Processor")
                {
                    category.Controls = FilterTurboControls(category.Controls, UIPlatformDetect.ProcessorFamily).ToList();
                }

                if (category.Id == "Memory")
                {
                    category.Controls = FilterMemoryTimingControls(category.Controls);
                }

                if (category.Id == "RealTimeMemory")
                {
                    category.Controls = FilterRealTimeMemoryTimingControls(category.Controls);
                }
            }
            else
            {
                //Filter sub-controls
                var subcontrols = category.Controls.Where(p => p.IsCompoundControl);
                category.Controls = category.Controls.Except(subcontrols).ToList();
            }

            return category;
        }
    }
}

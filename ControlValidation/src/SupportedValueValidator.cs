/*
 * Checks that a control has at least one supported value and that no value repeats, recording an
 * error with the validation manager for the first check that fails. The two checks run in order
 * and stop at the first failure, so an empty list reports only the emptiness error, never a
 * duplicate one. The internal static helpers also log their own message, so a failure produces
 * both a log line and a manager entry.
 */
using System.Linq;
using BravaRex.Common;

namespace ControlValidation
{
    public class SupportedValueValidator : IControlValidator
    {
        #region Methods
        #region Public Methods
        
        #region IControlValidator Implementation
        public bool ValidateControl(TuningControlData control)
        {
            if (control == null)
            {
                Log.LogError("NULL control passed to SupportedValueValidator ValidateControl");
                return false;
            }

            // Checked first so the uniqueness test never runs on a null or empty list.
            if (IsSupportedValueCountValid(control) == false)
            {
                ControlValidationManager.Add(control.ControlId, ValidationErrorType.TheListOfSupportedValuesFieldIsEmpty,
                        "Control must have 1 ore more supported value");
                return false;
            }

            if (AreSupportedValuesUnique(control) == false)
            {
                ControlValidationManager.Add(control.ControlId, ValidationErrorType.InvalidListOfSupportedValuesFieldContainsDuplicateValues,
                        "Items within the supported value list are not unique");
                return false;
            }

            return true;
        }
        #endregion
        #endregion

        #region Internal Methods
        internal static bool AreSupportedValuesUnique(TuningControlData control)
        {
            if (control == null || control.SupportedValues == null)
            {
                Log.LogError("AcpiHardwareControlData input to AreSupportedValuesUnique was null or supported value list was null");
                return false;
            }

            // Uses default equality, so {1, 2, 2} gives 2 distinct values against 3 items and
            // fails.
            int distinctcount = control.SupportedValues.Distinct().Count();
            if (distinctcount != control.SupportedValues.Count())
            {
                Log.LogError("Supported BIOS values are not unique for id: " + control.ControlId);
                return false;
            }

            return true;
        }

        internal static bool IsSupportedValueCountValid(TuningControlData control)
        {
            if (control == null)
            {
                Log.LogError("Null Control passed to supported valud count");
                return false;
            }
            // A null list counts as empty here, so it is reported as the empty-list error.
            if (control.SupportedValues == null || control.SupportedValues.Count() == 0)
            {
                Log.LogError("Supported values was null or empty for id: " + control.ControlId);
                return false;
            }
            return true;
        }
        #endregion
        #endregion
    }
}

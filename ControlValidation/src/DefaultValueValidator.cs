/*
 * Checks that a control's default value appears among its supported values, and records a
 * missing-default error with the validation manager when it does not.
 */
using System.Linq;
using BravaRex.Common;


namespace ControlValidation
{
    public class DefaultValueValidator : IControlValidator
    {
        #region Methods
        #region Public Methods
        #region IControlValidator Implementation

        public bool ValidateControl(TuningControlData curControl)
        {
            if (curControl == null)
            {
                Log.LogError("Null Tuning Control Data pased to Validate control");
                return false;
            }

            Contract.Assert(curControl.SupportedValues != null, "Supported value list cannot be null");

            // Counts matches with ==, so {1, 2, 3} with default 2 gives 1 and passes, while an
            // empty list gives 0 and fails.
            int defaultcount = curControl.SupportedValues.Count(p => p == curControl.Default);
                        
            if (defaultcount == 0)
            {
                ControlValidationManager.Add(curControl.ControlId, ValidationErrorType.InvalidListOfSupportedValuesFieldContainsNoDefaultValue,
                    "Default value is not one of the supported values");
                return false;
            }            

            return true;
        }
        #endregion
        #endregion
        #endregion
    }
}

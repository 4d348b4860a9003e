/*
 * Rejects controls whose id exceeds 97, recording an out-of-range error with the validation
 * manager.
 */
using BravaRex.Common;

namespace ControlValidation
{
    public class IdValidator : IControlValidator
    {
        #region Methods
        #region Public Methods
        #region IControlValidator Implementation
        public bool ValidateControl(TuningControlData control)
        {
            if (control == null)
            {
                Log.LogError("Null tuning control data passed to ValidateControl");
                // Null input is only logged, with no entry added to the validation manager.
                return false;
            }
            // An id of 97 passes and 98 fails.
            if (control.ControlId > 97u)
            {
                ControlValidationManager.Add(control.ControlId, ValidationErrorType.TheValueIsOutOfRange,
                    "Control ID is invalid");
                return false;
            }            

            return true;
        }
        #endregion
        #endregion
        #endregion
    }
}

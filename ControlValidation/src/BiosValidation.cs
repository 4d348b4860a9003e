/*
 * Runs every registered validator over one tuning control and gathers what they find into one
 * result. Validators do not return their errors. Each reports them to the shared
 * ControlValidationManager.ValidationResults, so ValidateControl notes that collection's size
 * first and afterwards copies only the entries past it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;


namespace ControlValidation
{
    public class BiosValidation
    {
        #region Member Variables
        #region Static
        /// <summary>
        /// The order of this list sets the order of errors in the result.
        /// </summary>
        static private List<IControlValidator> validators;
        #endregion
        #endregion
        #region Methods
        #region Public Methods
        #region Constructors
        // Static 
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Init is too complex to avoid static constructor")]
        static BiosValidation()
        {
            validators = new List<IControlValidator>();
            validators.Add(new SupportedValueValidator());
            validators.Add(new DefaultValueValidator());
            validators.Add(new IdValidator());
        }
        #endregion
        public static BiosValidationResult ValidateControl(TuningControlData controlData)
        {
            if (controlData == null)
            {
                Log.LogError("Null tuning control data passed to validate control");
                // Null input gives null, not a result, so callers must check for null before
                // reading IsValid.
                return null;
            }

            BiosValidationResult result = new BiosValidationResult();
            result.Id = controlData.ControlId;

            int firstNew = ControlValidationManager.ValidationResults.Count;
            // All three validators run even after one fails, and their return values are ignored,
            // so an empty supported list yields two errors: the empty-list error and the
            // missing-default error.
            foreach (IControlValidator validator in validators)
            {
                validator.ValidateControl(controlData);
            }            

            // The result carries the failures this call recorded.
            foreach (ControlValidationResult recorded in ControlValidationManager.ValidationResults.Skip(firstNew))
            {
                result.Errors.Add(new ValidationError { ErrorType = recorded.Error, Description = recorded.Description });
            }

            return result;
        }        
    }        
    #endregion
    #endregion
}

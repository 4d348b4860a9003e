/*
 * Holds the outcome of validating one control: its id and the errors found, with validity derived
 * from whether that list is empty.
 */
using System.Collections.Generic;

namespace ControlValidation
{
    public class BiosValidationResult
    {
        #region Member Variables
        #endregion

        #region Constructors
        public BiosValidationResult()
        {
            Errors = new List<ValidationError>();
        }

        #endregion

        #region Properties
        public uint Id { get; set; }       
        public bool IsValid
        {
            get
            {
                return Errors.Count == 0;
            }
        }
        /// <summary>
        /// Set only in the constructor, so it is never null.
        /// </summary>
        public List<ValidationError> Errors { get; private set; }
        #endregion        
    }
}

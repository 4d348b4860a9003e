/*
 * Value type pairing an error kind with its text, as copied into BiosValidationResult.Errors.
 */
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;


namespace ControlValidation
{    
    /// <summary>
    /// Being a struct, an item read from Errors is a copy, so changing it takes storing the
    /// modified copy back.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    public struct ValidationError
    {
        #region Member Variables
        #region Public
        #endregion
        #region Private
        #endregion
        #endregion

        #region Properties
        #region Public
        public ValidationErrorType ErrorType { get; set; }
        public string Description { get; set; }
        #endregion
        #region Internal
        #endregion
        #region Private
        #endregion
        #endregion
    };
}

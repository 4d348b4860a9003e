using System.Collections.Generic;

namespace ControlValidation
{
    /// <summary>
    /// Kinds of failure a validator can record against a control.
    /// </summary>
    public enum ValidationErrorType
    {
        TheListOfSupportedValuesFieldIsEmpty,
        InvalidListOfSupportedValuesFieldContainsDuplicateValues,
        InvalidListOfSupportedValuesFieldContainsNoDefaultValue,
        TheValueIsOutOfRange,
    }

    /// <summary>
    /// One recorded failure, keyed by the id of the control it belongs to.
    /// </summary>
    public class ControlValidationResult
    {
        public uint Id { get; set; }
        public ValidationErrorType Error { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Collects every failure the validators record, in the order they were found.
    /// </summary>
    public static class ControlValidationManager
    {
        private static readonly List<ControlValidationResult> validationResults = new List<ControlValidationResult>();

        public static IList<ControlValidationResult> ValidationResults
        {
            get { return validationResults; }
        }

        public static void Add(uint id, ValidationErrorType error, string description)
        {
            lock (validationResults)
            {
                validationResults.Add(new ControlValidationResult { Id = id, Error = error, Description = description });
            }
        }
    }
}

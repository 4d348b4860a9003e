/*
 * Checks the rules BiosValidation applies to a single tuning control: a supported-value list that
 * is not empty, has no duplicates and holds the default, and a control id in range. A helper
 * builds the control and returns the error types in the order they are reported, so each case can
 * compare against an exact array.
 */
using System.Linq;
using BravaRex.Common;
using ControlValidation;
using Xunit;

namespace BravaRex.Tests
{
    public class ControlValidationTests
    {
        /// <summary>
        /// Builds a control from an id, a default and its supported values, and returns only the
        /// error types; an empty array means the control passed.
        /// </summary>
        private static ValidationErrorType[] Errors(uint id, decimal def, params decimal[] supported)
        {
            var control = new TuningControlData { ControlId = id, Default = def, SupportedValues = supported };
            return BiosValidation.ValidateControl(control).Errors.Select(e => e.ErrorType).ToArray();
        }

        [Fact]
        public void GoodControlPasses()
        {
            var control = new TuningControlData { ControlId = 5, Default = 2, SupportedValues = new decimal[] { 1, 2, 3 } };
            var result = BiosValidation.ValidateControl(control);
            Assert.True(result.IsValid);
            // The result carries the id of the control it checked.
            Assert.Equal(5u, result.Id);
        }

        [Fact]
        public void EachBrokenRuleIsReported()
        {
            // An empty list breaks two rules at once, reported as "empty" first and then "default
            // missing", since a default cannot be in an empty list.
            Assert.Equal(new[] { ValidationErrorType.TheListOfSupportedValuesFieldIsEmpty, ValidationErrorType.InvalidListOfSupportedValuesFieldContainsNoDefaultValue },
                         Errors(6, 1));
            // Duplicates are flagged once, however many values repeat: here both 1 and 2 repeat.
            Assert.Equal(new[] { ValidationErrorType.InvalidListOfSupportedValuesFieldContainsDuplicateValues }, Errors(7, 1, 1, 2, 2));
            Assert.Equal(new[] { ValidationErrorType.InvalidListOfSupportedValuesFieldContainsNoDefaultValue }, Errors(8, 4, 1, 2, 3));
            // Ids 98 and 97 have the same values, yet only 98 fails, so this error depends on the
            // id alone.
            Assert.Equal(new[] { ValidationErrorType.TheValueIsOutOfRange }, Errors(98, 1, 1, 2));
            Assert.Empty(Errors(97, 1, 1, 2));
        }
    }
}

/*
 * Contract for a setting with an active value, a support flag, its allowed values, and a setter
 * that reports success.
 */
using System.Collections.Generic;

namespace BctCore.Interfaces
{
    public interface IRunTimeTurboModel
    {
        decimal ActiveValue { get; }

        bool IsSupported { get; }

        IEnumerable<decimal> SupportedValues { get; }

        bool SetActiveValue(decimal value);
    }
}

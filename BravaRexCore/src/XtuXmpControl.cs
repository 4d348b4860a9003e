/*
 * Holds an unsigned identifier paired with a decimal value; the define keeps the conditional
 * SuppressMessage attribute below in the build.
 */
#define CODE_ANALYSIS

using System.Diagnostics.CodeAnalysis;

namespace BravaRex.Core
{
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct XtuXmpControl
    {
        public uint Id { get; set; }
        /// <summary>
        /// A default instance holds Id 0 and Value 0.
        /// </summary>
        public decimal Value { get; set; }
    }
}

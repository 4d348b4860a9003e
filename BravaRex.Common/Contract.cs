using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.Common
{
    /// <summary>
    /// Checks a condition the code relies on; a broken one is logged and the caller goes on.
    /// </summary>
    public static class Contract
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Log.LogError("Assertion failed: " + message);
            }
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when any item matches the predicate.
        /// </summary>
        public static bool Contains<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            return items.Any(predicate);
        }
    }
}

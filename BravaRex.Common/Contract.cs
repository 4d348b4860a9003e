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

    public static class EnumerableExtensionMethods
    {
        /// <summary>
        /// True when any item matches the predicate.
        /// </summary>
        public static bool Contains<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            return items.Any(predicate);
        }

        /// <summary>
        /// Runs the action on each item, in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}

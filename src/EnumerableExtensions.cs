/*
 * Returns the smallest element of a sequence under the given comparer, or null when the sequence
 * is empty.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Modest.Executables.Mctau
{
    internal static class EnumerableExtensions
    {
        public static T Min<T>(this IEnumerable<T> enumerable, IComparer<T> comparer)
            where T : class
        {
            T min = null;
            foreach (T t in enumerable)
            {
                // Strict less-than keeps the first of several equal minima.
                if (min == null || comparer.Compare(t, min) < 0)
                    min = t;
            }
            return min;
        }
    }
}

/*
 * Keeps int, long and string lists sorted and free of duplicates, using binary search for insert,
 * remove and lookup. Every method assumes the list is already in ascending order by the default
 * comparer; this holds only if all changes go through AddBValue and RemoveBValue. A list filled
 * any other way gives wrong answers without any error.
 */
using System;
using System.Collections.Generic;

namespace BooruNav.Helpers
{
    internal static class ListHelper
    {
        /// <summary>
        /// Adds the value at its sorted position and returns false without changing the list if it
        /// is already present. For example, with [2, 5, 9] and value 7, BinarySearch returns ~2
        /// (−3), ~(−3) is 2, and the list becomes [2, 5, 7, 9].
        /// </summary>
        internal static bool AddBValue(this List<int> list, int value)
        {
            var index = list.BinarySearch(value);
            if (index < 0)
            {
                // When the value is absent, BinarySearch returns the bitwise complement of the
                // index of the next larger element. Complementing it again gives the insertion
                // point, which keeps the order.
                list.Insert(~index, value);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Removes one occurrence and reports whether anything was removed. Since AddBValue never
        /// inserts duplicates, that is the only copy.
        /// </summary>
        internal static bool RemoveBValue(this List<int> list, int value)
        {
            var index = list.BinarySearch(value);
            if (index >= 0)
            {
                list.RemoveAt(index);
                return true;
            }
            else
            {
                return false;
            }
        }
        internal static bool ContainsBValue(this List<int> list, int value)
        {
            return list.BinarySearch(value) >= 0;
        }

        internal static bool AddBValue(this List<long> list, long value)
        {
            var index = list.BinarySearch(value);
            if (index < 0)
            {
                list.Insert(~index, value);
                return true;
            }
            else
            {
                return false;
            }
        }
        internal static bool RemoveBValue(this List<long> list, long value)
        {
            var index = list.BinarySearch(value);
            if (index >= 0)
            {
                list.RemoveAt(index);
                return true;
            }
            else
            {
                return false;
            }
        }
        internal static bool ContainsBValue(this List<long> list, long value)
        {
            return list.BinarySearch(value) >= 0;
        }


        /// <summary>
        /// The string overloads use Comparer&lt;string&gt;.Default, which compares by culture. The
        /// list order and the lookups therefore follow the current culture, which must stay the
        /// same while the list is in use.
        /// </summary>
        internal static bool AddBValue(this List<string> list, string value)
        {
            var index = list.BinarySearch(value);
            if (index < 0)
            {
                list.Insert(~index, value);
                return true;
            }
            else
            {
                return false;
            }
        }
        internal static bool RemoveBValue(this List<string> list, string value)
        {
            var index = list.BinarySearch(value);
            if (index >= 0)
            {
                list.RemoveAt(index);
                return true;
            }
            else
            {
                return false;
            }
        }
        internal static bool ContainsBValue(this List<string> list, string value)
        {
            return list.BinarySearch(value) >= 0;
        }
    }
}

/*
 * Matches text against a pattern in which '*' stands for any run of characters. It splits the
 * pattern on '*' and finds the pieces in order.
 */
using System;

namespace DalbeNia.Booru.Helpers
{
    public static class WildcardMatchHelper
    {
        public static bool IsMatch(string textToFilter, string wildcardFilter)
        {
            if (string.IsNullOrEmpty(textToFilter) || string.IsNullOrEmpty(wildcardFilter))
            {
                return false;
            }

            bool acceptsStart = wildcardFilter[0] != Convert.ToChar("*");
            bool acceptsEnd = wildcardFilter[^1] != Convert.ToChar("*");

            // One leading and one trailing '*' are stripped before the split. For "*" the length
            // clamps to 0, so no pieces remain, the loop is skipped and any non-empty text
            // matches.
            string[] filters = wildcardFilter.Substring(acceptsStart ? 0 : 1, Math.Max(0, wildcardFilter.Length - (acceptsStart ? 0 : 1) - (acceptsEnd ? 0 : 1))).Split("*", StringSplitOptions.RemoveEmptyEntries);

            if (filters.Length == 1 & acceptsStart & acceptsEnd)
            {
                return textToFilter.Equals(wildcardFilter);
            }

            int nextStart = 0;
            int indexOf;
            for (int i = 0; i < filters.Length; i++)
            {
                if (i == 0 && acceptsStart)
                {
                    if (!textToFilter.StartsWith(filters[i]))
                    {
                        return false;
                    }
                }

                if (i == filters.Length - 1 && acceptsEnd)
                {
                    if (!textToFilter.EndsWith(filters[i]))
                    {
                        return false;
                    }
                }


                indexOf = textToFilter.IndexOf(filters[i], nextStart);
                if (indexOf == -1)
                {
                    return false;
                }
                // Each later piece is searched for only after this one. So "ab*cd" on "abxcd"
                // finds "ab" at 0 and "cd" at 3, but it fails on "cdab".
                nextStart = indexOf + filters[i].Length;
            }
            return true;
        }
    }
}

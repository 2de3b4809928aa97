/*
 * Escapes angle brackets that cannot belong to a well-formed tag and copies all other text
 * unchanged. SanitizeHtml scans the input once, tracking two flags: whether it is inside a tag and
 * whether it is inside double quotes. Ordinary characters are not copied one by one but counted as
 * a pending run. AppendBuffer flushes that run to the output before any character that is
 * rewritten or emitted on its own.
 */
using System;
using System.Text;

namespace DalbeNia.BooruClient.Helpers
{
    internal static class HtmlHelper
    {
        /// <summary>
        /// Copies the appendableCount characters that end just before index i, then resets the
        /// count. The run is always contiguous because every character that is not counted triggers
        /// a flush first.
        /// </summary>
        private static void AppendBuffer(StringBuilder sanitizedHtml, string html, int i, ref int appendableCount)
        {
            if (appendableCount > 0)
            {
                sanitizedHtml.Append(html.Substring(i - appendableCount, appendableCount));
                appendableCount = 0;
            }
        }

        /// <summary>
        /// Returns sanitized HTML string replacing
        /// non-escaped tags WITHIN tag delimiters (except between double-quotes) with escaped codes.
        /// </summary>
        /// <param name="html">A string in HTML format.</param>
        /// <returns>A sanitized HTML string.</returns>
        internal static string SanitizeHtml(string html)
        {
            int appendableCount = 0;
            bool tagMode = false;
            bool doubleQuoteMode = false;
            // Escaping can turn one character into four ("&lt;"), so four times the input length
            // is reserved up front.
            StringBuilder sanitizedHtml = new(html.Length * 4);

            for (int i = 0; i < html.Length; i++)
            {
                // A double quote toggles quote mode whether or not it is inside a tag. Everything
                // up to the next quote is copied verbatim, brackets included.
                if (html[i] == '"')
                {
                    AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                    doubleQuoteMode = !doubleQuoteMode;
                    sanitizedHtml.Append('"');
                }
                else if (doubleQuoteMode)
                {
                    ++appendableCount;
                }
                else if (tagMode)
                {
                    // Inside a tag, a second '<' is escaped and a '>' closes the tag.
                    if (html[i] == '<')
                    {
                        AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                        sanitizedHtml.Append("&lt;");
                    }
                    else if (html[i] == '>')
                    {
                        AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                        tagMode = false;
                        sanitizedHtml.Append('>');
                    }
                    else
                    {
                        ++appendableCount;
                    }
                }
                else if (html[i] == '<')
                {
                    AppendBuffer(sanitizedHtml, html, i, ref appendableCount);

                    // Looks ahead to the next '<', '>' or '"'. If another '<' comes first, this
                    // one cannot open a tag and is escaped; a '>', a quote, or no such character
                    // at all makes it start a tag. For example, "a < b <i>x</i>" becomes "a &lt; b
                    // <i>x</i>".
                    int closingTagPos = html.IndexOfAny(new char[] { '<', '>', '"' }, i + 1);

                    if (closingTagPos >= 0 && html[closingTagPos] == '<')
                    {
                        sanitizedHtml.Append("&lt;");
                    }
                    else
                    {
                        tagMode = true;
                        sanitizedHtml.Append('<');
                    }
                }

                else if (html[i] == '>')
                {
                    AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                    sanitizedHtml.Append("&gt;");
                }
                else
                {
                    ++appendableCount;
                }
            }

            // Flushes the trailing run, because the loop only flushes when it meets a special
            // character.
            AppendBuffer(sanitizedHtml, html, html.Length, ref appendableCount);

            return sanitizedHtml.ToString();
        }
    }
}

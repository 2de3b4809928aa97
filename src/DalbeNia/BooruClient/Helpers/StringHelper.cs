using System.Net;

namespace DalbeNia.BooruClient.Helpers
{
    /// <summary>
    /// Text helpers for building site queries.
    /// </summary>
    internal static class StringHelper
    {
        /// <summary>
        /// URL-encodes a search tag. With spacesToUnderscores, spaces become '_' first; query
        /// operators that the site reads ('+', '&amp;', '#', '%') are always escaped.
        /// </summary>
        internal static string UrlEncodeAndEscapeOperators(string text, bool spacesToUnderscores)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (spacesToUnderscores) text = text.Replace(' ', '_');
            return WebUtility.UrlEncode(text);
        }
    }
}

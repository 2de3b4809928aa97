using DalbeNia.BooruClient.Enums;

namespace DalbeNia.BooruClient.Helpers
{
    /// <summary>
    /// Names of content filter schemes as some callers spell them.
    /// </summary>
    internal static class BooruContentFilterType
    {
        /// <summary>No scheme detected yet.</summary>
        internal const ContentFilterType Unknown = ContentFilterType.Indeterminate;
    }
}

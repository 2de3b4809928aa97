namespace DalbeNia.BooruClient.Helpers
{
    /// <summary>
    /// Language helpers for site texts; BooruProfile imports it, nothing of it is used yet.
    /// </summary>
    internal static class LanguageHelper
    {
    }
}

/*
 * Maps each ad kind to its ad unit identifier and records, once, the local time at which the first
 * ad finished loading.
 */
using BooruNav.Models;

namespace BooruNav.Services;

internal static class AdManager
{
    private static DateTime? FirstAdDisplayedAt;

    internal static bool CanDisplayNextAd(Ad ad)
    {
        return false;
    }

    internal static string GetNextAdUnitId(Ad ad)
    {
        return ad switch
        {
            Ad.Main => "<main-ad-unit-id>",
            Ad.Post => "<post-ad-unit-id>",
            _       => throw new Exception("ATTEMPTING TO DISPLAY UNKNOWN AD TYPE")
        };
    }

    internal static void AdHasBeenSuccessfullyLoaded(Ad ad)
    {
        if (FirstAdDisplayedAt is null)
        {
            // Only the first successful load sets this; later loads leave it unchanged.
            FirstAdDisplayedAt = DateTime.Now;
        }
    }
}

/*
 * Returns a TextView that starts as Gone, so it takes no space and draws nothing.
 */
using Android.Content;
using Android.Views;
using Android.Widget;

namespace BooruNav.Helpers;

internal static class UIHelper
{
    public static View GetBlankView(Context context)
    {
        return new TextView(context)
        {
            Visibility = ViewStates.Gone,
        };
    }
}

using Android.Content;
using Android.Util;

namespace BooruNav.Android.PlatformUtils
{
    /// <summary>
    /// Converts scaled and density-independent units to pixels with the context's display metrics.
    /// </summary>
    internal static class ComplexUnitTypeHelper
    {
        internal static int SpToPx(Context context, float sp) => (int)TypedValue.ApplyDimension(ComplexUnitType.Sp, sp, context.Resources.DisplayMetrics);

        internal static int DpToPx(Context context, float dp) => (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, dp, context.Resources.DisplayMetrics);
    }
}

using Android.App;

using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Models;

namespace BooruNav.Android.PlatformUtils
{
    internal static class OrientationHelper
    {
        /// <summary>
        /// Rebuilds State.Screen from the activity's display: Width and Height from the display
        /// metrics, MaxWidth and MaxHeight from the display size.
        /// </summary>
        internal static void UpdateScreenData(Activity activity)
        {
            var orientation = ScreenHelper.ConvertToUniversalOrientation(activity.Resources.Configuration.Orientation);
            var size = new global::Android.Graphics.Point();
            activity.WindowManager.DefaultDisplay.GetSize(size);
            var metrics = activity.Resources.DisplayMetrics;
            State.Screen = new Screen() { Orientation = orientation, RawDpiX = metrics.Xdpi, RawDpiY = metrics.Ydpi, Height = metrics.HeightPixels, MaxHeight = size.Y, Width = metrics.WidthPixels, MaxWidth = size.X, ScaleFactor = metrics.ScaledDensity };
        }
    }
}

using DalbeNia.Emvvm.Enums;

namespace DalbeNia.Emvvm.Helpers
{
    /// <summary>
    /// Screen conversions between the platform and the framework.
    /// </summary>
    public static class ScreenHelper
    {
        /// <summary>
        /// The framework's orientation for the platform's.
        /// </summary>
        public static ScreenOrientation ConvertToUniversalOrientation(global::Android.Content.Res.Orientation orientation)
        {
            return orientation switch
            {
                global::Android.Content.Res.Orientation.Portrait => ScreenOrientation.Portrait,
                global::Android.Content.Res.Orientation.Landscape => ScreenOrientation.Landscape,
                _ => ScreenOrientation.Unknown,
            };
        }
    }
}

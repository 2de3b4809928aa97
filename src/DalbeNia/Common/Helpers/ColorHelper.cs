using System;
using System.Globalization;
using Color = global::Android.Graphics.Color;

namespace DalbeNia.Common.Helpers
{
    /// <summary>
    /// Colours from text, and blending.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>"#RRGGBB" or "#AARRGGBB" (the "#" optional) as a colour.</summary>
        public static Color PlatformColorFromHexString(string hex)
        {
            var c = ColorOrNullFromHexString(hex) ?? throw new FormatException($"'{hex}' is not a colour.");
            return GetPlatformColor(c);
        }

        /// <summary>"#RRGGBB" or "#AARRGGBB" as components, or null when blank or not a colour.</summary>
        public static (int R, int G, int B, int A)? ColorOrNullFromHexString(string hex)
        {
            hex = hex?.Trim().TrimStart('#');
            if (string.IsNullOrEmpty(hex) || (hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return null;
            if (hex.Length == 6) v |= 0xFF000000;
            return ((int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF), (int)(v >> 24));
        }

        public static Color GetPlatformColor(this (int R, int G, int B, int A) color) => Color.Argb(color.A, color.R, color.G, color.B);

        /// <summary>
        /// a moved toward b by factor (0 gives a, 1 gives b). With steps the factor is rounded to
        /// one of that many steps, so close factors give the same colour.
        /// </summary>
        public static Color BlendColors(Color a, Color b, double factor, int steps = 0)
        {
            factor = Math.Clamp(factor, 0d, 1d);
            if (steps > 0) factor = Math.Round(factor * steps) / steps;
            int Mix(int x, int y) => (int)Math.Round(x + (y - x) * factor);
            return Color.Argb(Mix(a.A, b.A), Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
        }

        /// <summary>The colour with alpha (0 to 1) as its opacity.</summary>
        public static Color SetAlpha(this Color color, double alpha) => Color.Argb((int)Math.Round(Math.Clamp(alpha, 0d, 1d) * 255), color.R, color.G, color.B);

        /// <summary>The colour with its opacity multiplied by factor.</summary>
        public static Color MultiplyAlpha(this Color color, double factor) => Color.Argb((int)Math.Round(Math.Clamp(color.A * factor, 0d, 255d)), color.R, color.G, color.B);
    }

    /// <summary>
    /// <see cref="ColorHelper.BlendColors"/> as an extension; ColorHelper's own stays a plain
    /// method so files that import it with "using static" can call it by its name.
    /// </summary>
    public static class ColorExtensions
    {
        public static Color BlendColors(this Color a, Color b, double factor, int steps = 0) => ColorHelper.BlendColors(a, b, factor, steps);
    }
}

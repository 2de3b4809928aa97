using System;

namespace BooruNav.Helpers
{
    /// <summary>
    /// Aspect-preserving size arithmetic on (width, height) pairs.
    /// </summary>
    public static class ScaleHelper
    {
        /// <summary>
        /// Scales the source up or down so it fits inside the box with its aspect ratio kept; an
        /// empty source or box gives (0, 0).
        /// </summary>
        public static (double width, double height) ScaleToFitDimensions((double width, double height) source, (double width, double height) box)
        {
            if (source.width <= 0 || source.height <= 0 || box.width <= 0 || box.height <= 0) return (0, 0);
            double factor = Math.Min(box.width / source.width, box.height / source.height);
            return (source.width * factor, source.height * factor);
        }

        /// <summary>
        /// Like <see cref="ScaleToFitDimensions"/> but never enlarges: a source already inside the
        /// box is returned unchanged.
        /// </summary>
        public static (double width, double height) DownscaleToFitDimensions((double width, double height) source, (double width, double height) max)
        {
            if (source.width <= max.width && source.height <= max.height) return source;
            return ScaleToFitDimensions(source, max);
        }

        /// <summary>
        /// Shrinks the source to the given width keeping its ratio; a narrower source is kept.
        /// </summary>
        public static (double x, double y) DownscaleToFitWidth((double x, double y) source, double maxWidth)
        {
            if (source.x <= maxWidth || source.x <= 0) return source;
            return (maxWidth, source.y * maxWidth / source.x);
        }

        /// <summary>
        /// Maps a value linearly from the source range onto the target range, e.g. 40 in (0, 100)
        /// onto (0, 250) gives 100. A zero-width source range maps to the target minimum.
        /// </summary>
        public static double GetLinearScaledValueToTarget((double min, double value, double max) source, (double min, double max) target)
        {
            double range = source.max - source.min;
            if (range == 0) return target.min;
            return target.min + (source.value - source.min) / range * (target.max - target.min);
        }
    }
}

using Android.Graphics;
using Android.Text;
using Android.Text.Style;

namespace BooruNav.Android.PlatformUtils
{
    internal static class TitleHelper
    {
        /// <summary>
        /// The title as a spannable painted in one colour, optionally bold, for a toolbar's
        /// formatted title. The caller disposes the previous one when it replaces it.
        /// </summary>
        internal static SpannableString PaintText(string title, Color color, bool bold)
        {
            var text = new SpannableString(title ?? string.Empty);
            text.SetSpan(new ForegroundColorSpan(color), 0, text.Length(), SpanTypes.ExclusiveExclusive);
            if (bold)
                text.SetSpan(new StyleSpan(TypefaceStyle.Bold), 0, text.Length(), SpanTypes.ExclusiveExclusive);
            return text;
        }
    }
}

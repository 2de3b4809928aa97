using System;

using Android.Content;
using Android.Util;

using AndroidX.RecyclerView.Widget;

namespace BooruNav.Android.Views
{
    /// <summary>
    /// The thumbnail grid: a RecyclerView that reports its size changes as
    /// (width, height, oldWidth, oldHeight), so the binders can recompute columns and cell sizes.
    /// </summary>
    public class ThumbnailGridView : RecyclerView
    {
        public event Action<int, int, int, int> SizeChanged;

        public ThumbnailGridView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            SizeChanged?.Invoke(w, h, oldw, oldh);
        }
    }
}

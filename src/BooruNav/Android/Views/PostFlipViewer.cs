using System;

using Android.Content;
using Android.Util;

using AndroidX.ViewPager.Widget;

namespace BooruNav.Android.Views
{
    /// <summary>
    /// The post pager: a ViewPager that reports its size changes as
    /// (width, height, oldWidth, oldHeight), so video surfaces can follow the page size.
    /// </summary>
    public class PostFlipViewer : ViewPager
    {
        public event Action<int, int, int, int> SizeChanged;

        public PostFlipViewer(Context context, IAttributeSet attrs) : base(context, attrs) { }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            SizeChanged?.Invoke(w, h, oldw, oldh);
        }
    }
}

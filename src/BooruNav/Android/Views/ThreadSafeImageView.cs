using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace BooruNav.Android.Views
{
    /// <summary>
    /// An ImageView whose bitmap may be set from any thread: a call made off the UI thread is
    /// posted to it. A bitmap already recycled by its owner (images drop and recycle bitmaps they
    /// no longer need) is shown as empty instead of failing the draw.
    /// </summary>
    public class ThreadSafeImageView : ImageView
    {
        public ThreadSafeImageView(Context context) : base(context) { }

        public ThreadSafeImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public override void SetImageBitmap(Bitmap bm)
        {
            if (bm != null && bm.IsRecycled) bm = null;

            if (global::Android.OS.Looper.MyLooper() == global::Android.OS.Looper.MainLooper)
            {
                base.SetImageBitmap(bm);
            }
            else
            {
                Post(() => base.SetImageBitmap(bm != null && bm.IsRecycled ? null : bm));
            }
        }
    }
}

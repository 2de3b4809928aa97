/*
 * A GridLayoutManager that picks its span count from a fixed column width. A constructor sets the
 * width, and each change to ColumnWidth flags a recount. The next layout pass divides the
 * available space by the width before laying out children.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;

using AndroidX.RecyclerView.Widget;

/// <summary>
/// <see href="https://stackoverflow.com/a/28508985">https://stackoverflow.com/a/28508985</see>
/// </summary>
namespace BooruNav.Android.LayoutManagers
{
    [Register("com.dalbenia.BooruNav.Android.LayoutManagers.GridAutofitLayoutManager")]
    public class GridAutofitLayoutManager : GridLayoutManager
    {
        private int columnWidth;
        private bool columnWidthChanged = true;

        public GridAutofitLayoutManager(nint javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public GridAutofitLayoutManager(Context context, int columnWidth) :
            base(context, 1)
        {
            this.ColumnWidth = this.checkedColumnWidth(context, columnWidth);
        }

        public GridAutofitLayoutManager(Context context, int columnWidth, int orientation, bool reverseLayout) :
            base(context, 1, orientation, reverseLayout)
        {
            this.ColumnWidth = this.checkedColumnWidth(context, columnWidth);
        }

        /// <summary>
        /// Falls back to 48 dp converted to pixels for zero or negative widths; on a screen with
        /// density 2.0 that is 96 px.
        /// </summary>
        private int checkedColumnWidth(Context context, int columnWidth)
        {
            if (columnWidth <= 0)
            {
                columnWidth = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 48, context.Resources.DisplayMetrics);
            }
            return columnWidth;
        }

        public int ColumnWidth
        {
            get
            {
                return this.columnWidth;
            }

            set
            {
                // Zero, negative and unchanged values are ignored, so only a real change triggers
                // a recount.
                if (value > 0 && value != this.columnWidth)
                {
                    this.columnWidth = value;
                    this.columnWidthChanged = true;
                }
            }
        }

        public override void OnLayoutChildren(RecyclerView.Recycler recycler, RecyclerView.State state)
        {
            var width = this.Width;
            var height = this.Height;
            // Recounts only when flagged and once the view has a size; while width or height is 0
            // the span count stays as it was and the flag stays set.
            if (this.columnWidthChanged && this.columnWidth > 0 && width > 0 && height > 0)
            {
                int totalSpace;
                if (this.Orientation == Vertical)
                {
                    totalSpace = width - this.PaddingRight - this.PaddingLeft;
                }
                else
                {
                    totalSpace = height - this.PaddingTop - this.PaddingBottom;
                }
                // Integer division drops the leftover space, and Max keeps at least one span. For
                // example, 1080 px wide with 16 px padding on each side and a 300 px column gives
                // 1048 / 300 = 3 spans.
                int spanCount = System.Math.Max(1, totalSpace / this.columnWidth);
                this.SpanCount = spanCount;
                this.columnWidthChanged = false;
            }
            base.OnLayoutChildren(recycler, state);
        }
    }
}

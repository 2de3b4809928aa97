using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Widget;
using Android.Views;

using DalbeNia.Emvvm.Interfaces;

namespace BooruNav.Android.PlatformUtils
{
    /// <summary>
    /// Tools to manage UI
    /// <para>
    /// See
    ///     <br/>
    ///     <see href="https://stackoverflow.com/a/36544092">https://stackoverflow.com/a/36544092</see>
    ///     <br/>
    /// and
    ///     <br/>
    ///     <see href="https://theonlytutorials.com/modify-android-listview-item-and-color-at-run-time/">https://theonlytutorials.com/modify-android-listview-item-and-color-at-run-time/</see>
    /// </para>
    /// </summary>
    internal class UI
    {
        /// <summary>
        /// Set the height of the ListView so it can be properly displayed (if it's within a ScrollView)
        /// <para>
        /// Determining the height is only possibly if the <see cref="ListView"/> has already been bound, or if
        /// the optional parameter, <paramref name="notYetLinkedAdapter"/> is supplied.
        /// </para>
        /// </summary>
        /// <param name="listView">The <see cref="ListView"/></param>
        /// <param name="notYetLinkedAdapter">An adapter that's not yet linked to the target <paramref name="listView"/> which needs to be resized</param>
        /// <returns>Returns <see langword="true"/> if its height was set, else <see langword="false"/></returns>
        public static bool SetListViewHeightBasedOnItems(ListView listView, BaseAdapter? notYetLinkedAdapter = null)
        {
            // The attached adapter wins over the supplied one, so the fallback only matters before
            // SetAdapter has been called.
            var adapter = listView.Adapter as BaseAdapter ?? notYetLinkedAdapter;
            // The adapter must implement IBindable; one that does not makes this cast null and the
            // check throw.
            if (adapter is not null
                && (adapter as IBindable)!.IsBound)
            {
                int numberOfItems = adapter.Count;
                int totalItemsHeight = 0;

                //  Get total height of all items.
                for (int itemPos = 0; itemPos < numberOfItems; itemPos++)
                {
                    // Passing null as convertView inflates a fresh row for every position, so the
                    // cost grows with the item count.
                    View? item = adapter.GetView(itemPos, null, listView);
                    if (item is not null)
                    {
                        // A row that has never been laid out reports a height of 0, so it is
                        // measured unconstrained instead.
                        if (item.Height <= 0)
                        {
                            // Measuring with 0, 0 means UNSPECIFIED in both directions, so each
                            // row takes its natural height.
                            item.Measure(0, 0);
                            totalItemsHeight += item.MeasuredHeight;
                        }
                        else
                        {
                            totalItemsHeight += item.Height;
                        }
                    }
                }

                //  Get total height of all item dividers.
                int totalDividersHeight = listView.DividerHeight * System.Math.Max(0, numberOfItems - 1);

                //  Set listview height.
                ViewGroup.LayoutParams layoutParameters = listView.LayoutParameters!;
                // With 3 rows of 40px and a 2px divider, the height is 120 + 2 * 2 = 124. With no
                // rows, it is 0.
                layoutParameters.Height = totalItemsHeight + totalDividersHeight;
                // Assigning the params back is what lets the new height take effect before the
                // layout pass.
                listView.LayoutParameters = layoutParameters;
                listView.RequestLayout();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when the parent is not a View or has not been laid out yet, so callers must
        /// treat 0 as unknown.
        /// </summary>
        private static int getParentWidth(IViewParent? parent)
        {
            if (parent is View view)
            {
                int width = view.Width;
                if (width > 0)
                {
                    return width;
                }
            }
            return 0;
        }

        /// <summary>
        /// Sets a drawable object's color
        /// </summary>
        /// <param name="drawable">The drawable object</param>
        /// <param name="color">The target color</param>
        /// <returns>Returns <see langword="true"/> if it could set the color, otherwise <see langword="false"/></returns>
        public static bool SetDrawableColor(Drawable? drawable, Color color)
        {
            // Unwraps recursively until it reaches a concrete drawable. A null inner drawable ends
            // in false.
            if (drawable is DrawableWrapper drawableWrapper)    //  Must be checked before any other type, since this is just a wrapper
            {
                return SetDrawableColor(drawableWrapper.Drawable,
                                        color);
            }
            else if (drawable is ShapeDrawable shapeDrawable)
            {
                // Changes the paint colour in place. A drawable that shares its state with others
                // is recoloured for all of them unless it was mutated first.
                shapeDrawable.Paint.Color = color;
                return true;
            }
            else if (drawable is GradientDrawable gradientDrawable)
            {
                gradientDrawable.SetColor(color);
                return true;
            }
            else if (drawable is ColorDrawable colorDrawable)
            {
                colorDrawable.Color = color;
                return true;
            }
            // Bitmap and other drawable types are left unchanged.
            return false;
        }
    }
}

// Stands in for Android's measure/layout pass: gives views plausible sizes so size-driven code runs.
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
	public static partial class Host
	{
		/// <summary>A simple measure: fixed sizes as given, match_parent fills, wrap_content stacks children or takes a row height.</summary>
		internal static class Layout
		{
			/// <summary>The height of a leaf view with wrap_content (48dp).</summary>
			internal static int DefaultHeight(View v) => v is ImageView ? (int)(96 * Metrics.Density) : (int)(48 * Metrics.Density);

			internal static int Measure(View v, int availW, int availH)
			{
				if (v.Visibility == ViewStates.Gone) { v.SetSize(0, 0); return 0; }
				var lp = v.LayoutParameters;
				int w = lp != null && lp.Width >= 0 ? lp.Width : availW;
				int h = lp != null && lp.Height >= 0 ? lp.Height : availH;
				bool wrap = lp == null || lp.Height == ViewGroup.LayoutParams.WrapContent;
				if (v is ViewGroup g && g.ChildCount > 0)
				{
					bool vertical = g is LinearLayout { Orientation: Orientation.Vertical };
					int sum = 0, max = 0;
					foreach (var c in g.Children.ToArray())
					{
						int ch = Measure(c, w, vertical ? Math.Max(0, h - sum) : h);
						if (vertical && v is not AndroidX.RecyclerView.Widget.RecyclerView) c.Top = sum;
						sum += ch;
						max = Math.Max(max, ch);
					}
					if (wrap) h = Math.Min(vertical ? sum : max, Math.Max(availH, 1));
				}
				else if (wrap) h = DefaultHeight(v);
				var changed = v.Width != w || v.Height != h;
				v.SetSize(w, h);
				v.CallLayout(changed);
				return h;
			}
		}
	}
}

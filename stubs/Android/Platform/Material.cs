// Stands in for Google Material Components (Xamarin.Google.Android.Material) of the Android platform.
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.AppBar
{
	public class AppBarLayout : LinearLayout
	{
		public AppBarLayout(Context context) : base(context) { }
		public AppBarLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public bool Expanded { get; private set; } = true;
		/// <summary>
		/// Only stores the flag in this stub; the real AppBarLayout also moves the bar to the new
		/// state, animated by default.
		/// </summary>
		public virtual void SetExpanded(bool expanded) => Expanded = expanded;
		protected override global::Android.Views.ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);

		public new class LayoutParams : LinearLayout.LayoutParams
		{
			public const int ScrollFlagScroll = 1;
			public const int ScrollFlagExitUntilCollapsed = 2;

			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(global::Android.Views.ViewGroup.LayoutParams source) : base(source) { }
			public virtual int ScrollFlags { get; set; }
		}
	}

	public class CollapsingToolbarLayout : FrameLayout
	{
		public CollapsingToolbarLayout(Context context) : base(context) { }
		public CollapsingToolbarLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace Google.Android.Material.Navigation
{
	/// <summary>A navigation drawer: its menu (from app:menu) and header (app:headerLayout); the device picks items.</summary>
	public class NavigationView : FrameLayout
	{
		public NavigationView(Context context) : base(context) { Menu = new global::Android.Views.Menu(context); }
		/// <summary>
		/// The attributes are ignored here, so app:menu and app:headerLayout are not inflated; the
		/// real NavigationView reads both from layout XML.
		/// </summary>
		public NavigationView(Context context, IAttributeSet attrs) : this(context) { }

		public virtual IMenu Menu { get; }
		public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
		public virtual View InflateHeaderView(int res) => ResourceLoader.InflateLayout(Context, res, this, true);
		public virtual void InflateMenu(int resId) => ResourceLoader.InflateMenu(Context, resId, (global::Android.Views.Menu)Menu);

		/// <summary>Picks a menu item as a tap would; true when a handler took it.</summary>
		public bool SelectItem(IMenuItem item)
		{
			var e = new NavigationItemSelectedEventArgs(false, item);
			NavigationItemSelected?.Invoke(this, e);
			return e.Handled;
		}

		public class NavigationItemSelectedEventArgs : EventArgs
		{
			public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
			public bool Handled { get; set; }
			public IMenuItem MenuItem { get; }
		}
	}
}

namespace Google.Android.Material.BottomSheet { public static class Placeholder { } }
namespace Google.Android.Material.CardView { public static class Placeholder { } }
namespace Google.Android.Material.Snackbar { public static class Placeholder { } }
namespace Xamarin.Google.Android.Material.Navigation { public static class Placeholder { } }

// Stands in for the AndroidX libraries (AppCompat, Core, RecyclerView, ViewPager, DrawerLayout, CoordinatorLayout) of the Android platform.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace AndroidX.Fragment.App
{
	public class FragmentActivity : Activity
	{
		public FragmentActivity() { }
		public FragmentActivity(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
	}
}

namespace AndroidX.AppCompat.App
{
	/// <summary>An activity with a support action bar (the toolbar it is given).</summary>
	public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
	{
		ActionBar _bar;

		public AppCompatActivity() { }
		public AppCompatActivity(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

		public virtual ActionBar SupportActionBar => _bar;
		public virtual void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) => _bar = toolbar == null ? null : new ToolbarActionBar(toolbar);
	}

	public abstract class ActionBar : Java.Lang.Object
	{
		public abstract void SetDisplayHomeAsUpEnabled(bool showHomeAsUp);
		public abstract bool IsShowing { get; }
		public abstract string Title { get; set; }
		public abstract void Show();
		public abstract void Hide();
		/// <summary>Whether the Up (home) button shows.</summary>
		public bool HomeAsUp { get; protected set; }
	}

	sealed class ToolbarActionBar : ActionBar
	{
		readonly AndroidX.AppCompat.Widget.Toolbar _toolbar;
		bool _showing = true;
		public ToolbarActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) { _toolbar = toolbar; }
		/// <summary>
		/// This stub only records the flag that Screen reads as "[up]"; the toolbar's navigation
		/// icon is left as it was, whereas AppCompat's action bar shows the Up arrow on the
		/// toolbar.
		/// </summary>
		public override void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;
		public override bool IsShowing => _showing;
		public override string Title { get => _toolbar.Title; set => _toolbar.Title = value; }
		public override void Show() { _showing = true; _toolbar.Visibility = ViewStates.Visible; }
		public override void Hide() { _showing = false; _toolbar.Visibility = ViewStates.Gone; }
	}

	public class AppCompatDialog : Dialog
	{
		public AppCompatDialog(Context context) : base(context) { }
	}

	/// <summary>An alert dialog with up to three buttons the device can press.</summary>
	public class AlertDialog : AppCompatDialog
	{
		internal AlertDialog(Context context) : base(context) { }

		public string Title { get; internal set; }
		public string Message { get; internal set; }
		/// <summary>Button texts with their handlers (positive, negative, neutral; absent ones are null).</summary>
		public (string Text, EventHandler<DialogClickEventArgs> Handler)[] Buttons { get; } = new (string, EventHandler<DialogClickEventArgs>)[3];

		/// <summary>Presses a button by its text (case-insensitive) or kind (positive/negative/neutral); the dialog closes first.</summary>
		public bool Press(string button)
		{
			var which = button.ToLowerInvariant() switch { "positive" => 0, "negative" => 1, "neutral" => 2, _ => Array.FindIndex(Buttons, b => string.Equals(b.Text, button, StringComparison.OrdinalIgnoreCase)) };
			if (which < 0 || Buttons[which].Text == null) return false;
			// Dismissing before the handler runs differs from Android's alert dialog, which
			// delivers the button's click listener first and only then dismisses the dialog.
			Dismiss();
			Buttons[which].Handler?.Invoke(this, new DialogClickEventArgs(-1 - which));
			return true;
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog _d;
			public Builder(Context context) { _d = new AlertDialog(context); }

			public virtual Builder SetTitle(string title) { _d.Title = title; return this; }
			public virtual Builder SetMessage(string message) { _d.Message = message; return this; }
			/// <summary>
			/// The icon id is ignored in this stub. AlertDialog.Builder.SetIcon sets the icon shown
			/// beside the dialog's title.
			/// </summary>
			public virtual Builder SetIcon(int iconId) => this;
				public virtual Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _d.Buttons[0] = (text, handler); return this; }
			public virtual Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _d.Buttons[1] = (text, handler); return this; }
			/// <summary>
			/// Every Create (and Show) call returns the same dialog instance in this stub.
			/// AlertDialog.Builder builds a new dialog on each call.
			/// </summary>
			public virtual AlertDialog Create() => _d;
			public virtual AlertDialog Show() { _d.Show(); return _d; }
		}
	}
}

namespace AndroidX.AppCompat.Widget
{
	/// <summary>A toolbar: title and icons; the activity's options menu belongs to it.</summary>
	public class Toolbar : ViewGroup
	{
		public Toolbar(Context context) : base(context) { }
		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Toolbar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual string Title { get; set; }
		public virtual ICharSequence TitleFormatted { get => Title == null ? null : new Java.Lang.String(Title); set => Title = value?.ToString(); }
		public virtual Drawable NavigationIcon { get; set; }
		public virtual Drawable OverflowIcon { get; set; }
	}

	public class AppCompatButton : Button
	{
		public AppCompatButton(Context context) : base(context) { }
		public AppCompatButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace AndroidX.CoordinatorLayout.Widget
{
	public class CoordinatorLayout : ViewGroup
	{
		public CoordinatorLayout(Context context) : base(context) { }
		public CoordinatorLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace AndroidX.Core.Content
{
	public class ContextCompat : Java.Lang.Object
	{
		/// <summary>Answers from the host's permission policy (granted unless a test says otherwise).</summary>
		public static Permission CheckSelfPermission(Context context, string permission) => Host.Permissions.IsGranted(permission) ? Permission.Granted : Permission.Denied;
		public static Drawable GetDrawable(Context context, int id) => ResourceLoader.LoadDrawable(id);
	}
}

namespace AndroidX.Core.App
{
	public class ActivityCompat : AndroidX.Core.Content.ContextCompat
	{
		/// <summary>Asks the device; the answer reaches OnRequestPermissionsResult after the current UI message.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Host.Permissions.Request(activity, permissions, requestCode);
	}
}

namespace AndroidX.Core.Content.Resources
{
	public sealed class ResourcesCompat
	{
		/// <summary>
		/// The resources and theme arguments are ignored in this stub, so no theme attributes are
		/// applied to the drawable. ResourcesCompat resolves the drawable against the given theme.
		/// </summary>
		public static Drawable GetDrawable(Android.Content.Res.Resources res, int id, Android.Content.Res.Resources.Theme theme) => ResourceLoader.LoadDrawable(id);
	}
}

namespace AndroidX.Core.Graphics.Drawable
{
	public sealed class DrawableCompat
	{
		public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) => drawable.SetTint(tint);
	}
}

namespace AndroidX.Core.View
{
	public class ViewCompat
	{
		public static void SetBackgroundTintList(Android.Views.View view, ColorStateList tintList) => view.BackgroundTintList = tintList;
	}
}

namespace AndroidX.Core.Widget
{
	public sealed class CompoundButtonCompat
	{
		public static void SetButtonTintList(CompoundButton button, ColorStateList tint) => button.ButtonTintList = tint;
	}

	public class NestedScrollView : FrameLayout
	{
		public NestedScrollView(Context context) : base(context) { }
		public NestedScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace AndroidX.DrawerLayout.Widget
{
	/// <summary>A drawer container; drawers open and close by state only.</summary>
	public class DrawerLayout : ViewGroup
	{
		public DrawerLayout(Context context) : base(context) { }
		public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<DrawerStateChangedEventArgs> DrawerStateChanged;
		/// <summary>The drawers now open.</summary>
		public HashSet<View> Open { get; } = new();

		public virtual bool IsDrawerOpen(View drawer) => Open.Contains(drawer);

		public virtual void OpenDrawer(View drawerView)
		{
			if (!Open.Add(drawerView)) return;
			// The stub opens at once and raises state 1 and then 0. In DrawerLayout's numbering 1
			// is dragging; a drawer opened from code there reports settling (2) while it animates,
			// then idle. The DrawerOpened and DrawerClosed events are not raised here.
			DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(1));
			DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(0));
		}

		public virtual void CloseDrawer(View drawerView)
		{
			if (!Open.Remove(drawerView)) return;
			DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(2));
			DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(0));
		}

		/// <summary>The drawer for a gravity: the first child after the content.</summary>
		View Drawer(int gravity) => ChildCount > 1 ? GetChildAt(1) : null;
		/// <summary>
		/// Every gravity maps to child 1, so left and right drawers cannot be told apart in this
		/// stub. DrawerLayout picks the drawer child whose layout gravity matches the argument.
		/// </summary>
		public virtual bool IsDrawerOpen(int drawerGravity) => Drawer(drawerGravity) is { } d && IsDrawerOpen(d);
		public virtual void OpenDrawer(int gravity) { if (Drawer(gravity) is { } d) OpenDrawer(d); }
		public virtual void CloseDrawer(int gravity) { if (Drawer(gravity) is { } d) CloseDrawer(d); }

		public class DrawerStateChangedEventArgs : EventArgs { public DrawerStateChangedEventArgs(int newState) { NewState = newState; } public int NewState { get; } }
	}
}

namespace AndroidX.RecyclerView.Widget
{
	/// <summary>
	/// A recycler view: binds a window of items through the adapter's view holders after each layout pass,
	/// re-binds on data changes, and scrolls by rows (ScrollBy), raising the scroll events.
	/// </summary>
	public class RecyclerView : ViewGroup
	{
		Adapter _adapter;
		LayoutManager _layout;
		readonly List<ViewHolder> _holders = new();
		bool _dirty;
		int _first;

		public const int NoPosition = -1;

		public RecyclerView(Context context) : base(context) { }
		public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public RecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
		public RecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		/// <summary>How many items are bound at once (the visible window).</summary>
		public static int Window { get; set; } = 30;
		/// <summary>The height of one row when the items give none, for scroll offsets.</summary>
		public static int RowHeight { get; set; } = 300;
		/// <summary>The row height: the bound items' fixed height, else RowHeight.</summary>
		int RowH => _holders.FirstOrDefault()?.ItemView.LayoutParameters is { Height: > 0 } lp ? lp.Height : RowHeight;

		public virtual bool HasFixedSize { get; set; }
		public virtual Adapter GetAdapter() => _adapter;
		/// <summary>The position of the first bound item.</summary>
		public int FirstPosition => _first;
		/// <summary>The bound view holders, in position order.</summary>
		public IReadOnlyList<ViewHolder> Holders => _holders;

		public virtual void SetAdapter(Adapter adapter)
		{
			_adapter?.Detach(this);
			foreach (var h in _holders) _adapter?.ViewRecycled(h);
			_holders.Clear();
			RemoveAllViews();
			_adapter = adapter;
			_adapter?.Attach(this);
			_first = 0;
			MarkDirty();
		}

		public virtual void SetLayoutManager(LayoutManager layout)
		{
			_layout = layout;
			if (layout != null) layout.Owner = this;
			MarkDirty();
		}


		internal void MarkDirty()
		{
			_dirty = true;
			Host.RequestLayout();
		}

		int Span => _layout is GridLayoutManager g ? System.Math.Max(1, g.SpanCount) : 1;
		int Rows(int n) => (n + Span - 1) / Span;

		/// <summary>The host's layout pass: the layout manager lays out, then the window is bound.</summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			if (!_dirty || _adapter == null) return;
			_dirty = false;
			_layout?.OnLayoutChildren(new Recycler(), new State());
			Bind();
		}

		void Bind()
		{
			int count = _adapter.ItemCount;
			_first = System.Math.Clamp(_first, 0, System.Math.Max(0, count - 1));
			_first -= _first % Span;
			// The stub binds up to Window items (30 by default) whatever the view's height.
			// RecyclerView binds only the items that fit on screen plus a few cached ones, so
			// adapters here see more bind calls at once.
			int n = System.Math.Min(count - _first, Window);
			var old = _holders.ToList();
			_holders.Clear();
			RemoveAllViews();
			for (int i = 0; i < n; i++)
			{
				int pos = _first + i, type = _adapter.GetItemViewType(pos);
				var vh = old.FirstOrDefault(h => h.ItemViewType == type);
				if (vh != null) old.Remove(vh);
				else { vh = _adapter.OnCreateViewHolder(this, type); vh.ItemViewType = type; }
				vh.Position = pos;
				_adapter.OnBindViewHolder(vh, pos);
				_holders.Add(vh);
				if (vh.ItemView.Parent is ViewGroup p) p.RemoveView(vh.ItemView);
				AddView(vh.ItemView);
			}
			foreach (var h in old) { h.Position = NoPosition; _adapter.ViewRecycled(h); }
			int rh = RowH;
			for (int i = 0; i < _holders.Count; i++) _holders[i].ItemView.Top = (Rows(i + 1) - 1) * rh - (ScrollY - Rows(_first) * rh);
		}

		public override int ComputeVerticalScrollRange() => _adapter == null ? 0 : Rows(_adapter.ItemCount) * RowH;
		public override int ComputeVerticalScrollExtent() => Height;

		/// <summary>Scrolls by pixels (rows of RowHeight): rebinds the window there and raises ScrollChange.</summary>
		public override void ScrollBy(int x, int y)
		{
			int max = System.Math.Max(0, ComputeVerticalScrollRange() - ComputeVerticalScrollExtent());
			int to = System.Math.Clamp(ScrollY + y, 0, max);
			if (to == ScrollY) return;
			int from = ScrollY;
			_first = to / RowH * Span;
			SetScroll(ScrollX, to);
			if (_adapter != null) Bind();
			RaiseScrollChanged(ScrollX, to, ScrollX, from);
		}


		/// <summary>A tap on item N: clicks its item view.</summary>
		public bool PerformItemClick(int position)
		{
			var h = _holders.FirstOrDefault(x => x.Position == position);
			return h != null && h.ItemView.PerformClick();
		}

		public abstract class Adapter : Java.Lang.Object
		{
			readonly List<RecyclerView> _views = new();

			protected Adapter() { }
			protected Adapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

			public abstract int ItemCount { get; }
			public virtual bool HasStableIds { get; set; }
			public virtual long GetItemId(int position) => -1;
			public virtual int GetItemViewType(int position) => 0;
			public abstract void OnBindViewHolder(ViewHolder holder, int position);
			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
			public virtual void OnViewRecycled(Java.Lang.Object holder) { }
			public virtual bool OnFailedToRecycleView(Java.Lang.Object holder) => false;

			internal void Attach(RecyclerView v) => _views.Add(v);
			internal void Detach(RecyclerView v) => _views.Remove(v);
			internal void ViewRecycled(ViewHolder h) => OnViewRecycled(h);

			void Changed() { foreach (var v in _views) v.MarkDirty(); }
			public void NotifyDataSetChanged() => Changed();
			public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed();
			public void NotifyItemRangeRemoved(int positionStart, int itemCount) => Changed();
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			protected ViewHolder(View itemView) { ItemView = itemView; }
			protected ViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

			public View ItemView { get; }
			public int ItemViewType { get; internal set; }
			public int AdapterPosition => Position;
			internal int Position = -1;
		}

		/// <summary>Lays out the items; sizes come from the recycler view.</summary>
		public abstract class LayoutManager : Java.Lang.Object
		{
			internal RecyclerView Owner;
			protected LayoutManager() { }
			protected LayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

			public virtual bool AutoMeasureEnabled { get; set; } = true;
			public virtual int Width => Owner?.Width ?? 0;
			public virtual int Height => Owner?.Height ?? 0;
			public virtual int PaddingLeft => Owner?.PaddingLeft ?? 0;
			public virtual int PaddingRight => Owner?.PaddingRight ?? 0;
			public virtual int PaddingTop => Owner?.PaddingTop ?? 0;
			public virtual int PaddingBottom => Owner?.PaddingBottom ?? 0;
			public virtual void OnLayoutChildren(Recycler recycler, State state) { }
		}

		public class Recycler : Java.Lang.Object { }
		public class State : Java.Lang.Object { }
	}

	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public const int Horizontal = 0;
		public const int Vertical = 1;

		public LinearLayoutManager(Context context) { }
		/// <summary>
		/// The reverseLayout argument is ignored in this stub, and items are always laid out from
		/// the first position. LinearLayoutManager lays the items out from the end when it is true.
		/// </summary>
		public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; }
		public LinearLayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual int Orientation { get; set; } = Vertical;
		public virtual int FindFirstVisibleItemPosition() => Owner == null || Owner.GetAdapter() is not { ItemCount: > 0 } ? -1 : Owner.FirstPosition;
	}

	public class GridLayoutManager : LinearLayoutManager
	{
		int _span;

		public GridLayoutManager(Context context, int spanCount) : base(context) { _span = spanCount; }
		public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout) : base(context, orientation, reverseLayout) { _span = spanCount; }
		public GridLayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { _span = 1; }

		public virtual int SpanCount
		{
			get => _span;
			// Values below 1 become 1 in this stub. GridLayoutManager throws an
			// IllegalArgumentException for a span count under 1.
			set { if (_span != value) { _span = System.Math.Max(1, value); Owner?.MarkDirty(); } }
		}

		public SpanSizeLookup SpanSizeLookupValue { get; private set; }
		/// <summary>
		/// The lookup is only stored in this stub. The rows are computed from SpanCount alone, so
		/// every item takes one span, whereas GridLayoutManager asks the lookup how many spans each
		/// position takes.
		/// </summary>
		public virtual void SetSpanSizeLookup(SpanSizeLookup spanSizeLookup) => SpanSizeLookupValue = spanSizeLookup;

		public abstract class SpanSizeLookup : Java.Lang.Object
		{
			public abstract int GetSpanSize(int position);
		}
	}
}

namespace AndroidX.RecyclerView.Widget.Helper { public static class Placeholder { } }

namespace AndroidX.ViewPager.Widget
{
	/// <summary>Pages from an adapter: the current page and its neighbours are instantiated.</summary>
	public class ViewPager : ViewGroup
	{
		PagerAdapter _adapter;
		int _current;
		readonly Dictionary<int, Java.Lang.Object> _pages = new();

		public ViewPager(Context context) : base(context) { }
		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ViewPager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public event EventHandler<PageSelectedEventArgs> PageSelected;
		public virtual int OffscreenPageLimit { get; set; } = 1;

		public virtual PagerAdapter Adapter
		{
			get => _adapter;
			set
			{
				if (_adapter != null) { _adapter.Views.Remove(this); DestroyAll(); }
				_adapter = value;
				_current = 0;
				if (_adapter != null) { _adapter.Views.Add(this); Populate(); }
			}
		}

		/// <summary>Setting a new page raises PageSelected (as code or a user swipe would).</summary>
		public virtual int CurrentItem
		{
			get => _current;
			set => SetCurrentItem(value, true);
		}

		public virtual void SetCurrentItem(int item, bool smoothScroll)
		{
			if (_adapter == null) return;
			item = System.Math.Clamp(item, 0, System.Math.Max(0, _adapter.Count - 1));
			var changed = item != _current;
			_current = item;
			Populate();
			if (changed) PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
		}

		void DestroyAll()
		{
			foreach (var (pos, page) in _pages.ToList()) _adapter.DestroyItem(this, pos, page);
			_pages.Clear();
		}

		internal void Populate()
		{
			if (_adapter == null) return;
			int count = _adapter.Count, lo = System.Math.Max(0, _current - OffscreenPageLimit), hi = System.Math.Min(count - 1, _current + OffscreenPageLimit);
			foreach (var (pos, page) in _pages.ToList())
				if (pos < lo || pos > hi) { _pages.Remove(pos); _adapter.DestroyItem(this, pos, page); }
			for (int p = lo; p <= hi; p++)
				if (!_pages.ContainsKey(p)) _pages[p] = _adapter.InstantiateItem(this, p);
		}

		/// <summary>As Android: pages whose position is now none (or past the end) are destroyed, the rest kept.</summary>
		internal void DataChanged()
		{
			foreach (var (pos, page) in _pages.ToList())
				if (_adapter.GetItemPosition(page) == PagerAdapter.PositionNone || pos >= _adapter.Count) { _pages.Remove(pos); _adapter.DestroyItem(this, pos, page); }
			if (_adapter.Count > 0 && _current >= _adapter.Count) _current = _adapter.Count - 1;
			Populate();
		}

		/// <summary>The page a child view shows, or -1.</summary>
		internal int PageOf(View child) => _pages.Where(p => _adapter.IsViewFromObject(child, p.Value)).Select(p => p.Key).DefaultIfEmpty(-1).First();

		/// <summary>The view shown for the current page.</summary>
		public View CurrentPageView => _pages.TryGetValue(_current, out var o) ? Children.FirstOrDefault(c => _adapter.IsViewFromObject(c, o)) : null;

		public class PageSelectedEventArgs : EventArgs { public PageSelectedEventArgs(int position) { Position = position; } public int Position { get; } }
	}

	public abstract class PagerAdapter : Java.Lang.Object
	{
		internal readonly List<ViewPager> Views = new();

		protected PagerAdapter() { }
		protected PagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public abstract int Count { get; }
		public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
		public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException("InstantiateItem must be overridden");
		/// <summary>
		/// The default does nothing in this stub. PagerAdapter throws an
		/// UnsupportedOperationException when DestroyItem is not overridden, so an adapter that
		/// forgets it fails on a device but passes here.
		/// </summary>
		public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) { }
		public const int PositionUnchanged = -1;
		public const int PositionNone = -2;
		public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;
		public virtual void NotifyDataSetChanged() { foreach (var v in Views.ToArray()) v.DataChanged(); }
	}
}

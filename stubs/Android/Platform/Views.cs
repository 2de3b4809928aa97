// Stands in for Android.Views of the Android platform: views, view groups, menus, windows, input events.
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Util;
using Android.Views.Animations;
using Android.Runtime;

namespace Android.Views
{
	/// <summary>A view: keeps its state, raises its events when code or the device changes it.</summary>
	public class View : Java.Lang.Object
	{
		ViewTreeObserver _observer;
		ViewGroup.LayoutParams _layoutParams;
		ViewStates _visibility;
		IOnClickListener _clickListener;
		IOnTouchListener _touchListener;
		int _scrollX, _scrollY;

		public View(Context context) { Context = context; }
		/// <summary>
		/// The attributes are ignored in this stub, so id, padding and visibility set in layout XML
		/// never reach the view, unlike Android.
		/// </summary>
		public View(Context context, IAttributeSet attrs) : this(context) { }
		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }
		public View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Context = (Context)Host.CurrentActivity ?? Host.Application; }

		public Context Context { get; }
		public virtual int Id { get; set; } = -1;
		public IViewParent Parent { get; internal set; }
		public virtual Java.Lang.Object Tag { get; set; }
		public virtual bool Enabled { get; set; } = true;
		public virtual bool Focusable { get; set; } = true;
		public bool IsFocused => Host.Focused == this;
		public virtual float Alpha { get; set; } = 1;
		public virtual float ScaleX { get; set; } = 1;
		public virtual float ScaleY { get; set; } = 1;
		public virtual float TranslationY { get; set; }
		public virtual Drawable Background { get; set; }
		public virtual ColorStateList BackgroundTintList { get; set; }
		public virtual bool NestedScrollingEnabled { get; set; } = true;
		public virtual OverScrollMode OverScrollMode { get; set; }
		public virtual TextAlignment TextAlignment { get; set; }
		public virtual int PaddingLeft { get; private set; }
		public virtual int PaddingTop { get; private set; }
		public virtual int PaddingRight { get; private set; }
		public virtual int PaddingBottom { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int Top { get; internal set; }
		public int Left { get; internal set; }
		/// <summary>
		/// The measured size is simply the current size here; on Android it is a separate value set
		/// by onMeasure.
		/// </summary>
		public int MeasuredWidth => Width;
		public int MeasuredHeight => Height;
		/// <summary>
		/// A visible view with no parent counts as shown here; Android's isShown returns false for
		/// a view that is not in a window.
		/// </summary>
		public bool IsShown => Visibility == ViewStates.Visible && (Parent is not View p || p.IsShown);
		public bool IsAttachedToWindow => RootView is ViewGroup g && Host.IsWindowRoot(g);
		public View RootView => Parent is View p ? p.RootView : this;
		public virtual ViewTreeObserver ViewTreeObserver => Parent is View p ? p.ViewTreeObserver : _observer ??= new ViewTreeObserver();

		public virtual ViewStates Visibility
		{
			get => _visibility;
			set { if (_visibility != value) { _visibility = value; Host.RequestLayout(); } }
		}

		public virtual ViewGroup.LayoutParams LayoutParameters
		{
			get => _layoutParams;
			set { _layoutParams = value; Host.RequestLayout(); }
		}

		public virtual int ScrollX { get => _scrollX; set => ScrollTo(value, _scrollY); }
		public virtual int ScrollY { get => _scrollY; set => ScrollTo(_scrollX, value); }

		public event EventHandler Click;
		public event EventHandler<FocusChangeEventArgs> FocusChange;
		public event EventHandler<TouchEventArgs> Touch;
		public event EventHandler<ScrollChangeEventArgs> ScrollChange;
		public event EventHandler<UnhandledKeyEventEventArgs> UnhandledKeyEvent;

		public virtual void SetOnClickListener(IOnClickListener l) => _clickListener = l;
		public virtual void SetOnTouchListener(IOnTouchListener l) => _touchListener = l;

		/// <summary>Runs the click listener and Click handlers now.</summary>
		public virtual bool PerformClick()
		{
			// Both the listener and the Click handlers run here; in Xamarin the Click event uses
			// the same single listener slot, so SetOnClickListener replaces it.
			if (Click == null && _clickListener == null) return false;
			_clickListener?.OnClick(this);
			Click?.Invoke(this, EventArgs.Empty);
			return true;
		}

		public virtual bool CallOnClick() => PerformClick();

		/// <summary>Delivers a touch to the touch listener and Touch handlers, then to OnTouchEvent.</summary>
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (_touchListener != null && _touchListener.OnTouch(this, e)) return true;
			if (Touch != null)
			{
				var a = new TouchEventArgs(true, e);
				Touch(this, a);
				if (a.Handled) return true;
			}
			return OnTouchEvent(e);
		}

		/// <summary>
		/// Always false in this stub, so a touch never turns into a click; Android's default
		/// performs a click on Up for a clickable view.
		/// </summary>
		public virtual bool OnTouchEvent(MotionEvent e) => false;
		/// <summary>
		/// Key events go nowhere in this stub and UnhandledKeyEvent is never raised; Android
		/// delivers them to key listeners and the focused view.
		/// </summary>
		public virtual bool DispatchKeyEvent(KeyEvent e) => false;
		public virtual bool DispatchKeyEventPreIme(KeyEvent e) => false;
		public virtual bool DispatchKeyShortcutEvent(KeyEvent e) => false;

		public bool RequestFocus()
		{
			// Visibility is not checked here, and Focusable defaults to true, whereas a plain
			// Android view is not focusable by default and an invisible one cannot take focus.
			if (!Focusable || !Enabled) return false;
			Host.SetFocus(this);
			return true;
		}

		internal void RaiseFocusChange(bool hasFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(true, hasFocus));

		public virtual void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
		public virtual void SetBackgroundDrawable(Drawable background) => Background = background;
		public virtual void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }

		public virtual bool Post(Action action) { Host.Post(action); return true; }
		public virtual bool PostDelayed(Action action, long delayMillis) { Host.PostDelayed(action, delayMillis); return true; }
		public virtual void RequestLayout() => Host.RequestLayout();
		/// <summary>
		/// Removes and re-adds the view, so an attached view goes through the host's detach;
		/// Android reorders the child in place.
		/// </summary>
		public virtual void BringToFront() { if (Parent is ViewGroup g) { g.RemoveView(this); g.AddView(this); } }

		public virtual void ScrollTo(int x, int y)
		{
			if (x == _scrollX && y == _scrollY) return;
			int ox = _scrollX, oy = _scrollY;
			_scrollX = x; _scrollY = y;
			OnScrollChanged(x, y, ox, oy);
		}

		public virtual void ScrollBy(int x, int y) => ScrollTo(_scrollX + x, _scrollY + y);

		/// <summary>Moves the scroll position without events (a view that rebinds first raises them after).</summary>
		internal void SetScroll(int x, int y) { _scrollX = x; _scrollY = y; }
		internal void RaiseScrollChanged(int l, int t, int oldl, int oldt) => OnScrollChanged(l, t, oldl, oldt);

		/// <summary>Raises ScrollChange and the tree observer's ScrollChanged.</summary>
		protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt)
		{
			ScrollChange?.Invoke(this, new ScrollChangeEventArgs(this, l, t, oldl, oldt));
			ViewTreeObserver.RaiseScrollChanged();
		}

		public virtual int ComputeVerticalScrollRange() => Height;
		public virtual int ComputeVerticalScrollExtent() => Height;

		/// <summary>
		/// The measure specs are ignored: a view takes the screen width and a host-chosen height
		/// once, and later calls change nothing.
		/// </summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) { if (Width == 0 && Height == 0) SetSize(Host.Metrics.WidthPixels, Host.Layout.DefaultHeight(this)); }

		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

		/// <summary>Gives the view its size from the host's layout pass.</summary>
		internal void SetSize(int w, int h)
		{
			if (w == Width && h == Height) return;
			int ow = Width, oh = Height;
			Width = w; Height = h;
			OnSizeChanged(w, h, ow, oh);
		}

		internal void CallLayout(bool changed) => OnLayout(changed, Left, Top, Left + Width, Top + Height);

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public View FindViewById(int id) => id == -1 ? null : FindViewTraversal(id);
		internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

		public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);
		public Animations.Animation Animation { get; private set; }

		/// <summary>Animations are instant here: the end is raised after the current UI message.</summary>
		public void StartAnimation(Animations.Animation animation)
		{
			Animation = animation;
			animation?.Run(this);
		}

		public void ClearAnimation() => Animation = null;

		public interface IOnClickListener : IJavaObject { void OnClick(View v); }
		public interface IOnTouchListener : IJavaObject { bool OnTouch(View v, MotionEvent e); }

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs(bool handled, bool hasFocus) { Handled = handled; HasFocus = hasFocus; }
			public bool Handled { get; set; }
			public bool HasFocus { get; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}

		public class ScrollChangeEventArgs : EventArgs
		{
			/// <summary>
			/// The old scroll values are dropped here, unlike the Xamarin event args, which also
			/// expose OldScrollX and OldScrollY.
			/// </summary>
			public ScrollChangeEventArgs(View v, int scrollX, int scrollY, int oldScrollX, int oldScrollY) { V = v; ScrollX = scrollX; ScrollY = scrollY; }
			public View V { get; }
			public int ScrollX { get; }
			public int ScrollY { get; }
		}

		public class UnhandledKeyEventEventArgs : EventArgs
		{
			public UnhandledKeyEventEventArgs(bool handled, KeyEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public KeyEvent Event { get; }
		}

	}

	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	public interface IViewParent : IJavaObject { }

	/// <summary>A view holding children in order.</summary>
	public abstract class ViewGroup : View, IViewParent
	{
		readonly List<View> _children = new();

		protected ViewGroup(Context context) : base(context) { }
		protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual int ChildCount => _children.Count;
		public virtual View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;
		public virtual int IndexOfChild(View child) => _children.IndexOf(child);
		/// <summary>The children, for the host.</summary>
		public IReadOnlyList<View> Children => _children;

		public virtual void AddView(View child) => AddView(child, -1);
		public virtual void AddView(View child, LayoutParams @params) { child.LayoutParameters = @params; AddView(child, -1); }
		public virtual void AddView(View child, int index, LayoutParams @params) { child.LayoutParameters = @params; AddView(child, index); }
		public virtual void AddView(View child, int width, int height) => AddView(child, new LayoutParams(width, height));

		public virtual void AddView(View child, int index)
		{
			if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			// An index past the end appends here; Android throws IndexOutOfBoundsException.
			if (index < 0 || index > _children.Count) _children.Add(child); else _children.Insert(index, child);
			child.Parent = this;
			child.LayoutParameters ??= GenerateDefaultLayoutParams();
			Host.RequestLayout();
		}

		public virtual void RemoveView(View view)
		{
			if (view == null || !_children.Remove(view)) return;
			var attached = IsAttachedToWindow;
			view.Parent = null;
			if (attached) Host.Detach(view);
			Host.RequestLayout();
		}

		public virtual void RemoveAllViews() { foreach (var c in _children.ToArray()) RemoveView(c); }

		/// <summary>
		/// Margin params here, whereas the base Android ViewGroup returns plain LayoutParams of
		/// wrap_content by wrap_content.
		/// </summary>
		protected virtual LayoutParams GenerateDefaultLayoutParams() => new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

		/// <summary>Layout params of this group's kind with the given size (for the inflater).</summary>
		internal LayoutParams MakeLayoutParams(int width, int height)
		{
			var lp = GenerateDefaultLayoutParams();
			lp.Width = width;
			lp.Height = height;
			return lp;
		}

		internal override View FindViewTraversal(int id)
		{
			if (Id == id) return this;
			foreach (var c in _children.ToArray())
			{
				var v = c.FindViewTraversal(id);
				if (v != null) return v;
			}
			return null;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public LayoutParams(LayoutParams source) { Width = source.Width; Height = source.Height; }
			/// <summary>
			/// The attributes are ignored, leaving width and height at 0; Android reads
			/// layout_width and layout_height and throws when they are missing.
			/// </summary>
			public LayoutParams(Context c, IAttributeSet attrs) { }

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public MarginLayoutParams(LayoutParams source) : base(source) { if (source is MarginLayoutParams m) SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin); }

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public virtual void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
		}
	}

	/// <summary>Tree-wide listeners: pre-draw (after the next layout pass), scroll changes, layout.</summary>
	public class ViewTreeObserver : Java.Lang.Object
	{
		readonly List<IOnPreDrawListener> _preDraw = new();

		public event EventHandler ScrollChanged;

		public void AddOnPreDrawListener(IOnPreDrawListener listener) { _preDraw.Add(listener); Host.RequestLayout(); }
		public void RemoveOnPreDrawListener(IOnPreDrawListener victim) => _preDraw.Remove(victim);

		internal void RaiseScrollChanged() => ScrollChanged?.Invoke(this, EventArgs.Empty);

		internal void Draw()
		{
			// The listeners' results are ignored; on Android a false return cancels that frame's
			// drawing.
			foreach (var l in _preDraw.ToArray()) l.OnPreDraw();
		}

		public interface IOnPreDrawListener : IJavaObject { bool OnPreDraw(); }
	}

	/// <summary>A cosmetic animator: values are set at once, the end action runs after the current UI message.</summary>
	public class ViewPropertyAnimator : Java.Lang.Object
	{
		readonly View _view;
		internal ViewPropertyAnimator(View view) { _view = view; }

		public ViewPropertyAnimator ScaleX(float v) { _view.ScaleX = v; return this; }
		public ViewPropertyAnimator ScaleY(float v) { _view.ScaleY = v; return this; }
		public ViewPropertyAnimator TranslationY(float v) { _view.TranslationY = v; return this; }
		public ViewPropertyAnimator SetDuration(long duration) => this;
		public ViewPropertyAnimator SetStartDelay(long delay) => this;
		public ViewPropertyAnimator SetInterpolator(ITimeInterpolator interpolator) => this;
	}

	/// <summary>A context with a theme; activities derive from it.</summary>
	public class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper() { }
		public ContextThemeWrapper(Context context, int themeResId) : base(context) { }
		public ContextThemeWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
	}

	/// <summary>Builds views from the app's layout XML.</summary>
	public class LayoutInflater : Java.Lang.Object
	{
		internal LayoutInflater(Context context) { Context = context; }

		public Context Context { get; }
		public static LayoutInflater From(Context context) => new LayoutInflater(context);

		public virtual View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
		public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot) => ResourceLoader.InflateLayout(Context, resource, root, attachToRoot);
	}

	/// <summary>Fills a menu from the app's menu XML.</summary>
	public class MenuInflater : Java.Lang.Object
	{
		readonly Context _context;
		public MenuInflater(Context context) { _context = context; }
		public virtual void Inflate(int menuRes, IMenu menu) => ResourceLoader.InflateMenu(_context, menuRes, (Menu)menu);
	}

	public interface IMenu : IJavaObject
	{
		IMenuItem FindItem(int id);
		IMenuItem Add(int groupId, int itemId, int order, string title);
		IMenuItem GetItem(int index);
		int Size();
		void Clear();
	}


	public interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		int GroupId { get; }
		string Title { get; }
		Drawable Icon { get; }
		View ActionView { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		bool IsChecked { get; }
		bool IsCheckable { get; }
		IMenuItem SetActionView(int resId);
		IMenuItem SetActionView(View view);
		IMenuItem SetEnabled(bool enabled);
		IMenuItem SetIcon(Drawable icon);
		IMenuItem SetIcon(int iconRes);
		IMenuItem SetVisible(bool visible);
		IMenuItem SetChecked(bool @checked);
		IMenuItem SetCheckable(bool checkable);
		IMenuItem SetTitle(string title);
		void SetShowAsAction(ShowAsAction actionEnum);
	}

	[Flags]
	public enum ShowAsAction { Never = 0, IfRoom = 1, Always = 2, WithText = 4, CollapseActionView = 8 }

	/// <summary>A menu: items in order, each possibly with a sub-menu.</summary>
	public class Menu : Java.Lang.Object, IMenu
	{
		readonly List<MenuItem> _items = new();
		internal Menu(Context context) { Context = context; }

		internal Context Context { get; }
		/// <summary>The items, for the host.</summary>
		public IReadOnlyList<MenuItem> Items => _items;

		public IMenuItem FindItem(int id)
		{
			foreach (var i in _items)
			{
				if (i.ItemId == id) return i;
				if (i.Sub?.FindItem(id) is { } s) return s;
			}
			return null;
		}

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			// The order argument is ignored and items stay in insertion order; Android sorts menu
			// items by their order.
			var item = new MenuItem(this, groupId, itemId, title);
			_items.Add(item);
			return item;
		}

		public IMenuItem Add(string title) => Add(0, 0, 0, title);
		public IMenuItem GetItem(int index) => _items[index];
		public int Size() => _items.Count;
		public void Clear() => _items.Clear();
	}

	public class MenuItem : Java.Lang.Object, IMenuItem
	{
		readonly Menu _menu;
		internal MenuItem(Menu menu, int groupId, int itemId, string title) { _menu = menu; GroupId = groupId; ItemId = itemId; Title = title; }

		public int ItemId { get; }
		public int GroupId { get; }
		public string Title { get; private set; }
		public Drawable Icon { get; private set; }
		public View ActionView { get; private set; }
		public bool IsVisible { get; private set; } = true;
		public bool IsEnabled { get; private set; } = true;
		public bool IsChecked { get; private set; }
		public bool IsCheckable { get; private set; }
		public ShowAsAction ShowAsAction { get; private set; }
		internal Menu Sub;

		public IMenuItem SetActionView(int resId) => SetActionView(ResourceLoader.InflateLayout(_menu.Context, resId, null, false));
		public IMenuItem SetActionView(View view) { ActionView = view; return this; }
		public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
		public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
		public IMenuItem SetIcon(int iconRes) { Icon = ResourceLoader.LoadDrawable(iconRes); return this; }
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public IMenuItem SetChecked(bool @checked) { IsChecked = @checked; return this; }
		public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
		public IMenuItem SetTitle(string title) { Title = title; return this; }
		public void SetShowAsAction(ShowAsAction actionEnum) => ShowAsAction = actionEnum;
		internal Menu AddSubMenu() => Sub = new Menu(_menu.Context);
	}

	/// <summary>The activity's window: flags and bar colours are kept, nothing more.</summary>
	public class Window : Java.Lang.Object
	{
		readonly Activity _activity;
		internal Window(Activity activity) { _activity = activity; }

		public WindowManagerFlags Flags { get; private set; }
		public Color StatusBarColor { get; private set; }
		public Color NavigationBarColor { get; private set; }
		public virtual void AddFlags(WindowManagerFlags flags) => Flags |= flags;
		public virtual void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
		public virtual void SetNavigationBarColor(Color color) => NavigationBarColor = color;
		public virtual void SetStatusBarColor(Color color) => StatusBarColor = color;
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 0x80, Fullscreen = 0x400, Secure = 0x2000, TranslucentStatus = 0x4000000, TranslucentNavigation = 0x8000000,
		DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
	}

	[Flags]
	public enum SoftInput { StateUnspecified = 0, StateHidden = 2, StateAlwaysHidden = 3, AdjustResize = 0x10, AdjustPan = 0x20 }

	public interface IWindowManager : IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	internal class WindowManager : Java.Lang.Object, IWindowManager
	{
		internal static readonly WindowManager Instance = new();
		public Display DefaultDisplay { get; } = new Display();
	}

	/// <summary>The screen, sized as the host's display metrics.</summary>
	public class Display : Java.Lang.Object
	{
		public void GetSize(Point outSize) { outSize.X = Host.Metrics.WidthPixels; outSize.Y = Host.Metrics.HeightPixels; }
	}

	[Flags]
	public enum GravityFlags { NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1, Center = 17, Start = 0x800003, End = 0x800005, FillHorizontal = 7, FillVertical = 112, Fill = 119 }

	public enum OverScrollMode { Always = 0, IfContentScrolls = 1, Never = 2 }

	public enum TextAlignment { Inherit = 0, Gravity = 1, TextStart = 2, TextEnd = 3, Center = 4, ViewStart = 5, ViewEnd = 6 }

	public abstract class InputEvent : Java.Lang.Object { }

	/// <summary>A touch, made by the device or a test through Obtain.</summary>
	public sealed class MotionEvent : InputEvent
	{
		float _x, _y;
		MotionEvent() { }

		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new MotionEvent { Action = action, _x = x, _y = y, EventTime = eventTime };
		public MotionEventActions Action { get; private set; }
		public long EventTime { get; private set; }
		/// <summary>
		/// Settable here so tests can fake a pinch; the real MotionEvent only reports its pointer
		/// count.
		/// </summary>
		public int PointerCount { get; set; } = 1;
		public float GetX() => _x;
		public float GetY() => _y;
		public void Recycle() { }
	}

	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, PointerDown = 5, PointerUp = 6 }

	public class KeyEvent : InputEvent
	{
		public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
	}

	public enum KeyEventActions { Down = 0, Up = 1, Multiple = 2 }

	public enum Keycode { Unknown = 0, Back = 4, Enter = 66, Menu = 82, Search = 84, VolumeUp = 24, VolumeDown = 25 }

	/// <summary>Turns touches into taps and double taps for its listener.</summary>
	public class GestureDetector : Java.Lang.Object
	{
		readonly IOnGestureListener _listener;
		long _lastUp = -1000;
		int _taps;

		public GestureDetector(Context context, IOnGestureListener listener) { _listener = listener; }
		public GestureDetector(IOnGestureListener listener) { _listener = listener; }

		public event EventHandler<DoubleTapEventArgs> DoubleTap;
		public event EventHandler<SingleTapConfirmedEventArgs> SingleTapConfirmed;

		/// <summary>An Up within 300 ms of the last is a double tap; a single tap is confirmed 300 ms after its Up when no second tap came.</summary>
		public virtual bool OnTouchEvent(MotionEvent ev)
		{
			if (ev.Action == MotionEventActions.Down) return _listener?.OnDown(ev) ?? true;
			if (ev.Action != MotionEventActions.Up) return false;
			var tap = ++_taps;
			// The double tap is decided at the second Up here; Android decides it at the second
			// Down and also checks the distance between the taps.
			if (ev.EventTime - _lastUp < 300)
			{
				_lastUp = -1000;
				var a = new DoubleTapEventArgs(true, ev);
				DoubleTap?.Invoke(this, a);
				if (_listener is IOnDoubleTapListener d) d.OnDoubleTap(ev);
				return a.Handled;
			}
			_lastUp = ev.EventTime;
			Host.PostDelayed(() =>
			{
				if (tap != _taps) return;
				SingleTapConfirmed?.Invoke(this, new SingleTapConfirmedEventArgs(true, ev));
				if (_listener is IOnDoubleTapListener l) l.OnSingleTapConfirmed(ev);
			}, 300);
			return true;
		}

		public interface IOnGestureListener : IJavaObject { bool OnDown(MotionEvent e); }
		public interface IOnDoubleTapListener : IJavaObject { bool OnDoubleTap(MotionEvent e); bool OnSingleTapConfirmed(MotionEvent e); }

		public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
		{
			public virtual bool OnDown(MotionEvent e) => false;
			public virtual bool OnDoubleTap(MotionEvent e) => false;
			public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
		}

		public class DoubleTapEventArgs : EventArgs
		{
			public DoubleTapEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}

		public class SingleTapConfirmedEventArgs : EventArgs
		{
			public SingleTapConfirmedEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}
	}

	/// <summary>Pinch detection: two-pointer moves scale by the distance ratio (tests may set ScaleFactor and call Scale).</summary>
	public class ScaleGestureDetector : Java.Lang.Object
	{
		readonly IOnScaleGestureListener _listener;
		public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { _listener = listener; }

		public virtual float ScaleFactor { get; private set; } = 1;
		public virtual bool IsInProgress { get; private set; }
		/// <summary>
		/// Only reports whether more than one pointer is down and never calls the listener; Android
		/// tracks the pointer span and calls the scale callbacks itself.
		/// </summary>
		public virtual bool OnTouchEvent(MotionEvent e) => e.PointerCount > 1;

		/// <summary>Delivers one scale step to the listener.</summary>
		public bool Scale(float factor)
		{
			ScaleFactor = factor;
			IsInProgress = true;
			var r = _listener?.OnScale(this) ?? false;
			IsInProgress = false;
			return r;
		}

		public interface IOnScaleGestureListener : IJavaObject
		{
			bool OnScale(ScaleGestureDetector detector);
		}

		public class SimpleOnScaleGestureListener : Java.Lang.Object, IOnScaleGestureListener
		{
			public virtual bool OnScale(ScaleGestureDetector detector) => false;
		}
	}

	/// <summary>A surface for video; the player stand-in draws nothing on it.</summary>
	public class TextureView : View
	{
		public TextureView(Context context) : base(context) { }
		public TextureView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>A plain view group (the placeholder kind for unknown containers).</summary>
	internal class PlainViewGroup : ViewGroup
	{
		public PlainViewGroup(Context context) : base(context) { }
	}
}

namespace Android.Views.Animations
{
	/// <summary>An animation that ends at once (after the current UI message).</summary>
	public abstract class Animation : Java.Lang.Object
	{
		public virtual long Duration { get; set; }
		public virtual bool FillAfter { get; set; }

		public event EventHandler<AnimationEndEventArgs> AnimationEnd;

		internal virtual void Run(View view)
		{
			Host.Post(() => { Apply(view); AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this)); });
		}

		internal virtual void Apply(View view) { }

		public class AnimationEndEventArgs : EventArgs { public AnimationEndEventArgs(Animation animation) { Animation = animation; } public Animation Animation { get; } }
	}

	public class AlphaAnimation : Animation
	{
		readonly float _to;
		public AlphaAnimation(float fromAlpha, float toAlpha) { _to = toAlpha; }
		/// <summary>
		/// Sets the Alpha property when FillAfter is on; an Android view animation only transforms
		/// the drawing and leaves Alpha unchanged.
		/// </summary>
		internal override void Apply(View view) { if (FillAfter) view.Alpha = _to; }
	}

	public interface IInterpolator : ITimeInterpolator { }

	public class DecelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public DecelerateInterpolator() { }
		public DecelerateInterpolator(float factor) { }
	}

}

namespace Android.Animation
{
	public interface ITimeInterpolator : IJavaObject { }
}

namespace Android.Views.InputMethods
{
	[Flags]
	public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7, ImeFlagNoExtractUi = 0x10000000, NoExtractUi = 0x10000000 }

	[Flags]
	public enum ShowFlags { Implicit = 1, Forced = 2 }

	[Flags]
	public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

	/// <summary>The soft keyboard: only whether it shows.</summary>
	public sealed class InputMethodManager : Java.Lang.Object
	{
		public static bool Shown { get; private set; }
		public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) => Shown = !Shown;
	}
}

// Stands in for Android.Widget of the Android platform: text, buttons, images, layouts, adapter views, toasts.
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.StandIn;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
	/// <summary>A text view: setting Text raises TextChanged every time, as on Android.</summary>
	public class TextView : View
	{
		string _text = "";

		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public string Text
		{
			get => _text;
			set => SetText(value, BufferType.Normal);
		}

		public virtual string Hint { get; set; }
		public virtual Color CurrentTextColor { get; private set; } = Color.Black;
		public virtual float TextSize { get; set; } = 14 * 2.625f;
		public virtual Typeface Typeface { get; set; } = Typeface.Default;
		public virtual GravityFlags Gravity { get; set; }
		public virtual TextUtils.TruncateAt Ellipsize { get; set; }
		public virtual int MinHeight { get; set; }
		public virtual int MaxLines { get; set; } = int.MaxValue;
		public virtual ImeAction ImeOptions { get; set; }
		public virtual Drawable TextCursorDrawable { get; set; }
		public virtual Drawable TextSelectHandle { get; set; }
		public virtual Drawable TextSelectHandleLeft { get; set; }
		public virtual Drawable TextSelectHandleRight { get; set; }

		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<EditorActionEventArgs> EditorAction;

		/// <summary>Sets the text and raises the text-change events synchronously.</summary>
		public virtual void SetText(string text, BufferType type)
		{
			text ??= "";
			var old = _text;
			_text = text;
			// Only TextChanged is raised here; there is no BeforeTextChanged or AfterTextChanged.
			// Android's setText notifies watchers before, during and after each change.
			TextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(text), 0, old.Length, text.Length));
			OnTextChangedInternal(text);
		}

		internal virtual void OnTextChangedInternal(string text) { }

		/// <summary>An IME action (Done, Next, ...), as the keyboard's action key sends it.</summary>
		public virtual void OnEditorAction(ImeAction actionCode)
		{
			var e = new EditorActionEventArgs(false, actionCode, null);
			// This only raises EditorAction, and Handled is never read afterwards. Android's
			// onEditorAction moves focus for Next and hides the keyboard for Done when no listener
			// handles the action.
			EditorAction?.Invoke(this, e);
		}

		public virtual void SetTextColor(Color color) => CurrentTextColor = color;
		/// <summary>
		/// Only the list's default color is kept, so state colors never apply. Android keeps the
		/// whole list and picks a color by the view's current state.
		/// </summary>
		public virtual void SetTextColor(ColorStateList colors) => CurrentTextColor = new Color(colors?.DefaultColor ?? 0);
		public virtual void SetTextSize(ComplexUnitType unit, float size) => TextSize = TypedValue.ApplyDimension(unit, size, Host.Metrics);
		public virtual void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = Typeface.Create(tf, style);
		public virtual void SetTypeface(Typeface tf) => Typeface = tf;
		public virtual void SetMaxLines(int maxLines) => MaxLines = maxLines;
		public virtual void SetMinHeight(int minPixels) => MinHeight = minPixels;
		/// <summary>
		/// The body is empty, so the gravity is dropped. On Android it positions the view's
		/// foreground drawable.
		/// </summary>
		public virtual void SetForegroundGravity(GravityFlags gravity) { }

		public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
			public bool Handled { get; set; }
			public ImeAction ActionId { get; }
			public KeyEvent Event { get; }
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	/// <summary>Runs its adapter's filter on typing and shows the results as a drop-down.</summary>
	public class AutoCompleteTextView : EditText
	{
		bool _completing;

		public AutoCompleteTextView(Context context) : base(context) { }
		public AutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public AutoCompleteTextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		ListView _popup;

		IListAdapter _adapter;
		public IListAdapter Adapter
		{
			get => _adapter;
			set
			{
				if (_adapter is BaseAdapter old) old.Changed -= AdapterChanged;
				_adapter = value;
				if (value is BaseAdapter b) b.Changed += AdapterChanged;
			}
		}
		/// <summary>
		/// Nothing clamps this value. Android's setThreshold turns any value of zero or less into
		/// 1, but here a Threshold of 0 filters even empty text.
		/// </summary>
		public virtual int Threshold { get; set; } = 2;
		public bool IsPopupShowing { get; private set; }
		public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;


		public virtual void ShowDropDown()
		{
			IsPopupShowing = true;
			_popup ??= new ListView(Context);
			if (_popup.Adapter != Adapter) _popup.Adapter = Adapter;
			else _popup.DataChanged();
		}

		public virtual void DismissDropDown()
		{
			IsPopupShowing = false;
			if (_popup != null) _popup.Adapter = null;
		}

		/// <summary>As Android's popup observer: data arriving while the box has focus and enough text shows the list; none hides it.</summary>
		void AdapterChanged() => Host.Post(() =>
		{
			if (_completing) return;
			if (Adapter?.Count > 0 && IsFocused && Text.Length >= Threshold) { if (!IsPopupShowing) ShowDropDown(); }
			else if (IsPopupShowing) DismissDropDown();
		});

		internal override void OnTextChangedInternal(string text)
		{
			if (_completing || Adapter is not IFilterable f) return;
			if (text.Length >= Threshold) f.Filter?.DoFilter(text, c => { if (c > 0 && IsFocused) ShowDropDown(); });
			else DismissDropDown();
		}

		/// <summary>Picks suggestion N: replaces the text with it, then raises ItemClick.</summary>
		public void PerformCompletion(int position)
		{
			var item = Adapter.GetItem(position);
			_completing = true;
			try { Text = (Adapter is IFilterable f && f.Filter != null ? f.Filter.ConvertResultToString(item) : item?.ToString()) ?? ""; }
			finally { _completing = false; }
			var row = _popup?.GetChildAt(position);
			DismissDropDown();
			ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(_popup, row, position, Adapter.GetItemId(position)));
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	/// <summary>A two-state button: setting Checked raises CheckedChange when the value changes.</summary>
	public abstract class CompoundButton : Button
	{
		bool _checked;

		protected CompoundButton(Context context) : base(context) { }
		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;
		public ColorStateList ButtonTintList { get; set; }

		public virtual bool Checked
		{
			get => _checked;
			set
			{
				if (_checked == value) return;
				_checked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, value));
				(Parent as RadioGroup)?.ChildChecked(this);
			}
		}

		public virtual void Toggle() => Checked = !Checked;

		/// <summary>A tap toggles, then clicks.</summary>
		public override bool PerformClick()
		{
			Toggle();
			base.PerformClick();
			// This always returns true. Android's performClick returns whether the base click was
			// handled by a listener.
			return true;
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(CompoundButton buttonView, bool isChecked) { ButtonView = buttonView; IsChecked = isChecked; }
			public CompoundButton ButtonView { get; }
			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context) : base(context) { }
		public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>A radio button only checks itself on a tap.</summary>
		public override void Toggle() { if (!Checked) Checked = true; }
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public virtual Drawable ThumbDrawable { get; set; } = new ColorDrawable(Color.White);
		public virtual Drawable TrackDrawable { get; set; } = new ColorDrawable(Color.Gray);
	}

	/// <summary>Keeps one of its radio buttons checked and reports which.</summary>
	public class RadioGroup : LinearLayout
	{
		int _checkedId = -1;

		public RadioGroup(Context context) : base(context) { }
		public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public override void AddView(View child, int index)
		{
			base.AddView(child, index);
			if (child is RadioButton { Checked: true } r) ChildChecked(r);
		}

		/// <summary>
		/// This only checks a button that FindViewById finds, and nothing here clears the
		/// selection. On Android, Check(-1) unchecks every button in the group.
		/// </summary>
		public void Check(int id) { if (FindViewById(id) is CompoundButton b) b.Checked = true; }

		internal void ChildChecked(CompoundButton button)
		{
			if (!button.Checked) return;
			foreach (var other in Children.OfType<RadioButton>()) if (other != button) other.Checked = false;
			SetChecked(button.Id);
		}

		void SetChecked(int id)
		{
			if (_checkedId == id) return;
			_checkedId = id;
			CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, id));
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			/// <summary>
			/// The group argument is dropped, so these args carry no Group property. The platform's
			/// RadioGroup change args expose the group as well as the checked id.
			/// </summary>
			public CheckedChangeEventArgs(RadioGroup group, int checkedId) { CheckedId = checkedId; }
			public int CheckedId { get; }
		}
	}

	/// <summary>An image view: keeps the drawable set on it.</summary>
	public class ImageView : View, Bumptech.Glide.Request.Target.ITarget
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual Drawable Drawable { get; private set; }
		public ColorFilter ColorFilter { get; private set; }

		public virtual void SetImageBitmap(Bitmap bm) => SetImageDrawable(bm == null ? null : new BitmapDrawable(bm));
		public virtual void SetImageDrawable(Drawable drawable) => Drawable = drawable;
		public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
		public void SetColorFilter(ColorFilter cf) => ColorFilter = cf;
		public void ClearColorFilter() => ColorFilter = null;
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>Progress within 0..Max; Progress is clamped.</summary>
	public class ProgressBar : View
	{
		int _max = 100, _progress;

		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public virtual int Max
		{
			get => _max;
			set { _max = System.Math.Max(0, value); if (_progress > _max) SetProgressInternal(_max, false); }
		}

		public virtual int Progress { get => _progress; set => SetProgressInternal(value, false); }
		/// <summary>
		/// The value is stored as given. Android clamps secondary progress to 0..Max, just as it
		/// clamps Progress.
		/// </summary>
		public virtual int SecondaryProgress { get; set; }
		public virtual bool Indeterminate { get; set; }
		public virtual Drawable ProgressDrawable { get; set; }
		public virtual ColorStateList ProgressTintList { get; set; }
		public virtual ColorStateList SecondaryProgressTintList { get; set; }
		/// <summary>
		/// The animate flag is ignored and the value is set at once. Android can animate the bar to
		/// the new value.
		/// </summary>
		public virtual void SetProgress(int progress, bool animate) => Progress = progress;

		internal void SetProgressInternal(int value, bool fromUser)
		{
			value = System.Math.Clamp(value, 0, _max);
			if (value == _progress) return;
			_progress = value;
			OnProgressChangedInternal(value, fromUser);
		}

		internal virtual void OnProgressChangedInternal(int progress, bool fromUser) { }
	}

	public abstract class AbsSeekBar : ProgressBar
	{
		protected AbsSeekBar(Context context) : base(context) { }
		protected AbsSeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public virtual ColorStateList ThumbTintList { get; set; }
		public virtual Drawable Thumb { get; set; }
	}

	/// <summary>A seek bar: ProgressChanged with FromUser false for code, true for the device's drags.</summary>
	public class SeekBar : AbsSeekBar
	{
		public SeekBar(Context context) : base(context) { }
		public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
		public event EventHandler<StartTrackingTouchEventArgs> StartTrackingTouch;
		public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

		internal override void OnProgressChangedInternal(int progress, bool fromUser) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, progress, fromUser));

		/// <summary>A user drag to the value: start tracking, change (from user), stop tracking.</summary>
		public void Drag(int progress)
		{
			StartTrackingTouch?.Invoke(this, new StartTrackingTouchEventArgs(this));
			SetProgressInternal(progress, true);
			StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
		}

		public class ProgressChangedEventArgs : EventArgs
		{
			public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
			public SeekBar SeekBar { get; }
			public int Progress { get; }
			public bool FromUser { get; }
		}

		public class StartTrackingTouchEventArgs : EventArgs { public StartTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; } public SeekBar SeekBar { get; } }
		public class StopTrackingTouchEventArgs : EventArgs { public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; } public SeekBar SeekBar { get; } }
	}

	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual Orientation Orientation { get; set; }
		/// <summary>
		/// Children always get wrap-content in both directions here. Android's LinearLayout gives
		/// children full width by default when it is vertical.
		/// </summary>
		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			public GravityFlags Gravity { get; set; } = GravityFlags.NoGravity;
			public float Weight { get; set; }
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			public GravityFlags Gravity { get; set; } = GravityFlags.NoGravity;
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int w, int h) : base(w, h) { }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			public Dictionary<LayoutRules, int> Rules { get; } = new();
			public virtual void AddRule(LayoutRules verb) => Rules[verb] = -1;
			public virtual void AddRule(LayoutRules verb, int subject) => Rules[verb] = subject;
		}
	}

	public enum LayoutRules { LeftOf = 0, RightOf = 1, Above = 2, Below = 3, AlignParentLeft = 9, AlignParentTop = 10, AlignParentRight = 11, AlignParentBottom = 12, CenterInParent = 13, CenterHorizontal = 14, CenterVertical = 15, AlignParentStart = 20, AlignParentEnd = 21 }

	public class AbsoluteLayout : ViewGroup
	{
		public AbsoluteLayout(Context context) : base(context) { }
		public AbsoluteLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public AbsoluteLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class HorizontalScrollView : FrameLayout
	{
		public HorizontalScrollView(Context context) : base(context) { }
		public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>A media control bar; shows and hides, nothing to draw.</summary>
	public class MediaController : FrameLayout
	{
		public MediaController(Context context) : base(context) { }
		public MediaController(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// useFastForward is ignored. On Android, false hides the fast-forward and rewind buttons.
		/// </summary>
		public MediaController(Context context, bool useFastForward) : base(context) { }
		public MediaController(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public bool IsShowing { get; private set; }
		public virtual void Show() => Show(3000);
		/// <summary>
		/// The timeout is ignored, so the bar stays showing until Hide. Android hides it after the
		/// timeout in milliseconds, where 0 means until Hide.
		/// </summary>
		public virtual void Show(int timeout) => IsShowing = true;
		public virtual void Hide() => IsShowing = false;
	}

	public interface IAdapter : IJavaObject
	{
		int Count { get; }
		Java.Lang.Object GetItem(int position);
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
		bool HasStableIds { get; }
		bool IsEmpty { get; }
	}

	public interface IListAdapter : IAdapter { }

	public interface ISpinnerAdapter : IAdapter
	{
		View GetDropDownView(int position, View convertView, ViewGroup parent);
	}

	public interface IFilterable : IJavaObject
	{
		Filter Filter { get; }
	}

	/// <summary>An adapter for list views and spinners; NotifyDataSetChanged makes its views rebuild.</summary>
	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		protected BaseAdapter() { }
		protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		internal event Action Changed;

		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
		public virtual bool HasStableIds => false;
		public virtual bool IsEmpty => Count == 0;
		public virtual void NotifyDataSetChanged() => Changed?.Invoke();
	}

	/// <summary>Items shown through a row layout whose text view gets each item's text.</summary>
	public class ArrayAdapter : BaseAdapter, IFilterable
	{
		readonly Context _context;
		readonly int _resource, _textViewId;
		internal List<object> Items = new();

		public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, 0) { }
		public ArrayAdapter(Context context, int resource, int textViewResourceId) { _context = context; _resource = resource; _textViewId = textViewResourceId; }
		public ArrayAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		protected Context Context => _context;
		public override int Count => Items.Count;
		public override Java.Lang.Object GetItem(int position) => Items[position] switch { Java.Lang.Object o => o, int i => i, var v => v?.ToString() };
		public override long GetItemId(int position) => position;
		/// <summary>
		/// This returns null, so AutoCompleteTextView never filters this adapter. Android's
		/// ArrayAdapter supplies a filter that matches items by text prefix.
		/// </summary>
		public virtual Filter Filter => null;

		public override View GetView(int position, View convertView, ViewGroup parent) => Row(_resource, position, convertView, parent);
		public override View GetDropDownView(int position, View convertView, ViewGroup parent) => Row(_resource, position, convertView, parent);

		View Row(int resource, int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? ResourceLoader.InflateLayout(_context ?? parent?.Context, resource, parent, false);
			var text = _textViewId == 0 ? view as TextView : view.FindViewById<TextView>(_textViewId);
			// A row with no matching text view is returned without text. Android throws when the
			// text view is missing or the row is not a TextView.
			if (text != null) text.Text = GetItem(position)?.ToString();
			return view;
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId) { Items = objects.Cast<object>().ToList(); }
		public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId) { Items = objects.Cast<object>().ToList(); }

		public new T GetItem(int position) => (T)Items[position];
		public int GetPosition(T item) => Items.IndexOf(item);
	}

	/// <summary>Filtering runs on a worker thread, publishing on the UI thread, as on Android.</summary>
	public abstract class Filter : Java.Lang.Object
	{
		protected Filter() { }
		protected Filter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		protected abstract FilterResults PerformFiltering(ICharSequence constraint);
		protected abstract void PublishResults(ICharSequence constraint, FilterResults results);
		public virtual string ConvertResultToString(Java.Lang.Object resultValue) => resultValue?.ToString() ?? "";

		internal void DoFilter(string constraint, Action<int> done)
		{
			var c = new Java.Lang.String(constraint ?? "");
			Host.Background(() =>
			{
				FilterResults r;
				// An exception drops the request: nothing is published and done never runs.
				// Android logs the exception, then publishes empty results.
				try { r = PerformFiltering(c); }
				catch (System.Exception e) { Host.ReportError(e); return; }
				Host.Post(() => { PublishResults(c, r); done?.Invoke(r?.Count ?? 0); });
			});
		}

		protected class FilterResults : Java.Lang.Object
		{
			public int Count;
			public Java.Lang.Object Values;
		}
	}

	/// <summary>A view showing an adapter's items.</summary>
	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		public virtual int SelectedItemPosition { get; protected set; } = -1;
		public abstract void SetSelection(int position);
		internal abstract IAdapter RawAdapter { get; }
		public int Count => RawAdapter?.Count ?? 0;

		/// <summary>A tap on item N: raises ItemClick.</summary>
		public virtual bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null) return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		internal void RaiseItemSelected(int position)
		{
			// A position below 0 raises nothing, and the view is always passed as null. Android
			// calls NothingSelected when nothing is selected and passes the selected item's view.
			if (position >= 0) ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, RawAdapter?.GetItemId(position) ?? position));
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemSelectedEventArgs : EventArgs
		{
			public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	/// <summary>Holds the adapter and rebuilds its item views on data changes.</summary>
	public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		T _adapter;
		bool _pending;

		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public virtual T Adapter
		{
			get => _adapter;
			set
			{
				if (_adapter is BaseAdapter old) old.Changed -= DataChanged;
				_adapter = value;
				if (_adapter is BaseAdapter b) b.Changed += DataChanged;
				OnAdapterSet();
				DataChanged();
			}
		}

		internal override IAdapter RawAdapter => _adapter;
		internal virtual void OnAdapterSet() { }

		/// <summary>How many items get views (a visible window).</summary>
		public static int Window { get; set; } = 30;

		/// <summary>Item views are rebuilt after the current UI message, as a layout pass would.</summary>
		internal void DataChanged()
		{
			if (_pending) return;
			_pending = true;
			Host.Post(() => { _pending = false; Populate(); });
		}

		internal virtual void Populate()
		{
			var old = Children.ToList();
			RemoveAllViews();
			if (_adapter == null) return;
			int n = System.Math.Min(_adapter.Count, Window);
			for (int i = 0; i < n; i++)
			{
				var v = _adapter.GetView(i, i < old.Count ? old[i] : null, this);
				if (v != null) { if (v.Parent is ViewGroup p) p.RemoveView(v); AddView(v); }
			}
		}
	}

	public abstract class AbsListView : AdapterView<IListAdapter>
	{
		protected AbsListView(Context context) : base(context) { }
		protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public override void SetSelection(int position) => SelectedItemPosition = position;

		public new class LayoutParams : ViewGroup.LayoutParams
		{
			public LayoutParams(int w, int h) : base(w, h) { }
		}
	}

	public class ListView : AbsListView
	{
		public ListView(Context context) : base(context) { }
		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public virtual int DividerHeight { get; set; } = 2;
	}

	/// <summary>A spinner: the selection changes raise ItemSelected after the current UI message, as on Android.</summary>
	public abstract class AbsSpinner : AdapterView<ISpinnerAdapter>
	{
		int _reported = -1;
		bool _pending;

		protected AbsSpinner(Context context) : base(context) { }
		protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public override ISpinnerAdapter Adapter { get => base.Adapter; set => base.Adapter = value; }

		internal override void OnAdapterSet()
		{
			SelectedItemPosition = Count > 0 ? 0 : -1;
			_reported = -1;
			ReportLater();
		}

		public override void SetSelection(int position)
		{
			SelectedItemPosition = position >= 0 && position < Count ? position : -1;
			ReportLater();
			DataChanged(); // the shown item follows the selection, as a layout pass would
		}

		void ReportLater()
		{
			if (_pending) return;
			_pending = true;
			Host.Post(() =>
			{
				_pending = false;
				if (SelectedItemPosition == _reported) return;
				_reported = SelectedItemPosition;
				RaiseItemSelected(_reported);
			});
		}

		/// <summary>Only the selected item shows; a selection past the data moves into it (and is reported).</summary>
		internal override void Populate()
		{
			int n = Count;
			if (SelectedItemPosition >= n || (SelectedItemPosition < 0 && n > 0))
			{
				SelectedItemPosition = n == 0 ? -1 : SelectedItemPosition < 0 ? 0 : n - 1;
				ReportLater();
			}
			var old = ChildCount > 0 ? GetChildAt(0) : null;
			RemoveAllViews();
			if (Adapter == null || SelectedItemPosition < 0 || SelectedItemPosition >= Adapter.Count) return;
			var v = Adapter.GetView(SelectedItemPosition, old, this);
			if (v != null) { if (v.Parent is ViewGroup p) p.RemoveView(v); AddView(v); }
		}
	}

	public class Spinner : AbsSpinner
	{
		public Spinner(Context context) : base(context) { }
		public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>A toast; shown toasts are listed on the host.</summary>
	public class Toast : Java.Lang.Object
	{
		public string Text { get; private set; }
		public ToastLength Duration { get; set; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { Text = text, Duration = duration };
		public virtual void SetText(string s) => Text = s;
		/// <summary>
		/// Only the text reaches the host, and Duration is not passed on. On Android, Duration sets
		/// how long the queued toast stays on screen.
		/// </summary>
		public virtual void Show() => Host.ShowToast(Text);
	}

	public enum ToastLength { Short = 0, Long = 1 }
}

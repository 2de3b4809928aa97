/*
 * Adapts an observable collection of tag references into the rows of a ListView, building each
 * row's views once and keeping them in per-tag Binding records. Bind subscribes to the collection
 * and replays its current contents as an Add, so bindings exist before the list asks for rows.
 * GetView then builds a row for any binding that still needs one and pushes every watched property
 * through TagReference_UpdateUI. Later property changes on a tag are handed to the activity and
 * applied only to that row's views. The blacklist and delete buttons, layout params and button
 * drawables are shared through static element caches, so one button pair moves from row to row as
 * each row's buttons become visible.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using Java.Interop;
using Android.Runtime;
using DalbeNia.Booru.Enums;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using static BooruNav.State;
using Android.Text;

namespace BooruNav.Android.Adapters
{
	[Register("com.dalbenia.BooruNav.Android.Adapters.SetTagsListAdapter")]
	internal class SetTagsListAdapter : BaseAdapter, IBindable
	{
		#region Private fields

		/// <summary>
		/// The adapter's handle on the shared blacklist button; non-null means this adapter took it
		/// from the cache or stored it there, which Dispose checks before clearing the cache entry.
		/// </summary>
		private Button? blacklistView;
		private Button? deleteView;
		private Activity activity;
		private Context context;
		private ListView listView;
		private SetTagsViewModel viewModel;
		private ObservableCollection<TagReference> items;
		/// <summary>
		/// Set by Dispose and checked by every UI path, so collection or property events that
		/// arrive after disposal change nothing, and GetView returns blank views.
		/// </summary>
		private bool disposing;
		/// <summary>
		/// One Binding per tag reference, kept in step with the collection by BindingHelper and
		/// searched by reference in GetView, the property handler and all three click listeners.
		/// </summary>
		private List<Binding> bindings = new();

		/// <summary>
		/// Properties replayed for a newly built row, so its text, button visibility, colours and
		/// border match the tag's state before the row is first shown.
		/// </summary>
		private static readonly string[] listeningTagReferenceProperties = new[] 
		{ 
			nameof(TagReference.CompositeText),
			nameof(TagReference.ButtonsAreVisible),
			nameof(TagReference.BlacklistBrush),
			nameof(TagReference.TextBrush),
			nameof(TagReference.DeleteBrush),
			nameof(TagReference.BorderBrush),
			nameof(TagReference.BorderThickness)
		};

		/// <summary>
		/// Receives clicks on the shared blacklist button; BindTo attaches it to an adapter, and
		/// BoundItem returns that adapter when a click arrives.
		/// </summary>
		[Register("com.dalbenia.BooruNav.Android.Adapters.SetTagsListAdapter_BlacklistClickListener")]
		public class BlacklistClickListener : JavaSimpleBinder<SetTagsListAdapter, BlacklistClickListener>, View.IOnClickListener
		{
			#region Public methods

			public BlacklistClickListener() { }

			public BlacklistClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

			#endregion

			#region Public interface implementations

			public void OnClick(View? v)
			{
				SetTagsListAdapter adapter = BoundItem;

				// The sender is matched back to its row by reference. Because the blacklist button
				// is shared, the binding whose layout currently shows it receives the click.
				if (adapter.bindings.Find(x => x.BlacklistView == v && x.Layout != null && x.Layout == v?.Parent) is Binding binding && binding.CanBeUsed() && adapter.viewModel.BlacklistTagCommand.CanExecute(binding.TagReference))
				{
					adapter.viewModel.BlacklistTagCommand.Execute(binding.TagReference);
				}
			}

			#endregion
		}
		[Register("com.dalbenia.BooruNav.Android.Adapters.SetTagsListAdapter_TextClickListener")]
		public class TextClickListener : JavaSimpleBinder<SetTagsListAdapter, TextClickListener>, View.IOnClickListener
		{
			#region Public methods

			public TextClickListener() { }

			public TextClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

			#endregion

			#region Public interface implementations

			public void OnClick(View? v)
			{
				SetTagsListAdapter adapter = BoundItem;

				// Each row has its own text button, so matching on TextView alone finds the row;
				// the shared buttons also need the parent check.
				if (adapter.bindings.Find(x => x.TextView == v) is Binding binding && binding.CanBeUsed() && adapter.viewModel.SelectTagCommand.CanExecute(binding.TagReference))
				{
					adapter.viewModel.SelectTagCommand.Execute(binding.TagReference);
				}
			}

			#endregion
		}
		[Register("com.dalbenia.BooruNav.Android.Adapters.SetTagsListAdapter_DeleteClickListener")]
		public class DeleteClickListener : JavaSimpleBinder<SetTagsListAdapter, DeleteClickListener>, View.IOnClickListener
		{
			#region Public methods

			public DeleteClickListener() { }

			public DeleteClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

			#endregion

			#region Public interface implementations

			public void OnClick(View? v)
			{
				SetTagsListAdapter adapter = BoundItem;

				if (adapter.bindings.Find(x => x.DeleteView == v && x.Layout != null && x.Layout == v?.Parent) is Binding binding && binding.CanBeUsed() && adapter.viewModel.RemoveTagCommand.CanExecute(binding.TagReference))
				{
					// The shared buttons are detached from the row before the remove command runs,
					// so they are not left inside the layout of a tag that is leaving the
					// collection.
					if (binding.BlacklistView?.Parent != null)
					{
						((LinearLayout)binding.BlacklistView.Parent).RemoveView(binding.BlacklistView);
					}
					if (binding.DeleteView?.Parent != null)
					{
						((LinearLayout)binding.DeleteView.Parent).RemoveView(binding.DeleteView);
					}

					adapter.viewModel.RemoveTagCommand.Execute(binding.TagReference);
				}
			}

			#endregion
		}

		/// <summary>
		/// Links one TagReference to its row views. Separator tags use Layout and PlaceholderView;
		/// other tags use Layout, TextView and TextDrawable. The blacklist and delete fields are
		/// set only while that row shows its buttons.
		/// </summary>
		private class Binding : IUIBinding
		{
			#region Public fields

			public TagReference TagReference;
			public Button BlacklistView;
			public Button DeleteView;
			public Button TextView;
			public TextView PlaceholderView;
			public LinearLayout Layout;
			public GradientDrawable BlacklistDrawable, TextDrawable, DeleteDrawable;

			#endregion

			#region Public interface implementations

			public ObservableObject BoundItem
			{
				get => TagReference;
				set => TagReference = (TagReference)value;
			}

			public bool IsBound => TagReference != null;

			/// <summary>
			/// Only the views and the text drawable owned by this row are disposed. The blacklist
			/// and delete buttons and their drawables are shared through caches, so they are only
			/// unreferenced here.
			/// </summary>
			public void Dispose()
			{
				GCHelper.DisposeAndSetNull(ref PlaceholderView);
				GCHelper.DisposeAndSetNull(ref TextView);
				GCHelper.DisposeAndSetNull(ref Layout);
				GCHelper.DisposeAndSetNull(ref TextDrawable);

				TagReference = null;
				BlacklistView = null;
				DeleteView = null;
				BlacklistDrawable = null;
				DeleteDrawable = null;
			}

			/// <summary>
			/// True when the views that the tag's kind requires exist. A null tag or a null
			/// highlight gives false; a separator needs only its placeholder, and any other tag
			/// needs both TextView and Layout.
			/// </summary>
			public bool CanBeUsed()
			{
				switch (TagReference?.TagHighlight)
				{
					case null:
						return false;

					case TagHighlight.Separator:
						return PlaceholderView != null;

					default:
						return TextView != null && Layout != null;
				}
			}

			/// <summary>
			/// True when the row has not been built yet. For a non-separator, both Layout and
			/// TextView must be null, so a binding holding either one is not rebuilt.
			/// </summary>
			public bool NeedsView()
			{
				switch (TagReference?.TagHighlight)
				{
					case null:
						return false;

					case TagHighlight.Separator:
						return PlaceholderView == null;

					default:
						return Layout == null && TextView == null;
				}
			}

			/// <summary>
			/// Compares by reference against the tag and the four views; Layout and the drawables
			/// are not checked.
			/// </summary>
			public bool OwnsObject(object obj)
			{
				return TagReference == obj
					|| BlacklistView == obj
					|| TextView == obj
					|| DeleteView == obj
					|| PlaceholderView == obj;
			}

			#endregion
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Set to true by Bind and to false by Unbind.
		/// </summary>
		public bool IsBound { get; set; }

		#endregion

		#region Public methods

		public SetTagsListAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public SetTagsListAdapter() : base()
		{
		}

		~SetTagsListAdapter()
		{
		}

		/// <summary>
		/// Must run before the list requests views, because GetView and Count read the items and
		/// view model stored here.
		/// </summary>
		public void Bind(Activity activity, Context context, ListView listView, ObservableCollection<TagReference> items, SetTagsViewModel viewModel)
		{
			IsBound = true;

			this.activity = activity;
			this.context = context;
			this.listView = listView;
			this.items = items;
			this.viewModel = viewModel;

			this.items.CollectionChanged += Items_CollectionChanged;
			// Replaying the whole collection as one Add lets BindingHelper create bindings for the
			// items already present and triggers the first refresh and height update.
			Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
		}

		/// <summary>
		/// The Reset goes through the same handler while items and listView are still set, so
		/// bindings are updated and the list is resized before the fields are nulled.
		/// </summary>
		public void Unbind()
		{
			IsBound = false;

			if (items != null)
			{
				items.CollectionChanged -= Items_CollectionChanged;
				Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}

			activity = null;
			context = null;
			listView = null;
			items = null;
			viewModel = null;
		}

		/// <summary>
		/// disposing is set before Unbind, so the Reset replay still updates the bindings but skips
		/// NotifyDataSetChanged and the height update; only after that is the binding list dropped.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			this.disposing = true;
			this.Unbind();

			bindings = null;
			if (blacklistView != null)
			{
				// The shared cache entry is cleared only when this adapter held the button. The
				// button is only unreferenced, because another adapter may still use it.
				ElementCacheDict<string, Button>.StoreSharedElement("blacklistView", null);
			}
			blacklistView = null;
			if (deleteView != null)
			{
				ElementCacheDict<string, Button>.StoreSharedElement("deleteView", null);
			}
			deleteView = null;
		}

		/// <summary>
		/// Returns this adapter's button if it has one, otherwise the cached shared button, and
		/// creates and caches a new one only if neither exists. A reused button is given a new
		/// listener bound to this adapter, so its clicks reach the adapter that is showing it.
		/// </summary>
		public Button GetBlacklistButton()
		{
			blacklistView = blacklistView ?? ElementCacheDict<string, Button>.GetSharedElement("blacklistView");

			if (blacklistView == null)
			{
				blacklistView = new Button(context);
				LinearLayout.LayoutParams layoutParams = GetTagButtonLayoutParams(blacklistView);
				blacklistView.LayoutParameters = layoutParams;
				blacklistView.SetPadding(0, 0, 0, 0);
				blacklistView.Background = GetTextDrawable(true);
				blacklistView.SetTextColor(Color.White);
				blacklistView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 15);
				blacklistView.Text = "-";
				// The first listener is stored in ElementCache and bound to the adapter that
				// creates the button.
				blacklistView.SetOnClickListener((ElementCache<BlacklistClickListener>.GetSharedElement() ?? ElementCache<BlacklistClickListener>.StoreSharedElement(new BlacklistClickListener()))?.BindTo(this));

				ElementCacheDict<string, Button>.StoreSharedElement("blacklistView", blacklistView);
			}
			else
			{
				blacklistView.SetOnClickListener(new BlacklistClickListener().BindTo(this));
			}
			return blacklistView;
		}
		/// <summary>
		/// Works the same way as GetBlacklistButton, with its own cache key, label and click
		/// listener.
		/// </summary>
		public Button GetDeleteButton()
		{
			deleteView = deleteView ?? ElementCacheDict<string, Button>.GetSharedElement("deleteView");

			if (deleteView == null)
			{
				deleteView = new Button(context);
				LinearLayout.LayoutParams layoutParams = GetTagButtonLayoutParams(deleteView);
				deleteView.LayoutParameters = layoutParams;
				deleteView.SetPadding(0, 0, 0, 0);
				deleteView.Background = GetTextDrawable(true);
				deleteView.SetTextColor(Color.White);
				deleteView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 15);
				deleteView.Text = "X";
				deleteView.SetOnClickListener((ElementCache<DeleteClickListener>.GetSharedElement() ?? ElementCache<DeleteClickListener>.StoreSharedElement(new DeleteClickListener()))?.BindTo(this));

				ElementCacheDict<string, Button>.StoreSharedElement("deleteView", deleteView);
			}
			else
			{
				deleteView.SetOnClickListener(new DeleteClickListener().BindTo(this));
			}
			return deleteView;
		}
		/// <summary>
		/// The params are cached under one key, so the MinHeight of the first button passed in sets
		/// the width for all later buttons. Height -1 is MATCH_PARENT, the weight is 1, and the
		/// left margin is -1.
		/// </summary>
		public LinearLayout.LayoutParams GetTagButtonLayoutParams(Button tagButton)
		{
			LinearLayout.LayoutParams result = ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("tagButtonLayoutParams");

			if (result == null)
			{
				result = new LinearLayout.LayoutParams(tagButton.MinHeight, -1);
				result.Gravity = GravityFlags.NoGravity;
				result.SetMargins(-1, 0, 0, 0);
				result.Weight = 1;

				ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("tagButtonLayoutParams", result);
			}

			return result;
		}
		/// <summary>
		/// Builds a GradientDrawable with the given fill and stroke. When isButton is true, the
		/// result is stored in the shared cache, keyed by the colours and thickness.
		/// </summary>
		public GradientDrawable GetDrawable(Color color, int borderThickness, Color borderColor, bool isButton = false)
		{
			GradientDrawable result = null;
			if (isButton)
			{
				ElementCacheDict<(string, Color, int, Color), GradientDrawable>.GetSharedElement(("TextDrawable", color, borderThickness, borderColor));
			}

			if (result == null)
			{
				result = new GradientDrawable();
				result.SetColor(color);
				result.SetStroke(borderThickness, borderColor);

				if (isButton)
				{
					ElementCacheDict<(string, Color, int, Color), GradientDrawable>.StoreSharedElement(("TextDrawable", color, borderThickness, borderColor), result);
				}
			}

			return result;
		}
		/// <summary>
		/// Transparent fill with a 2 px gray stroke; text rows call this without isButton and get
		/// their own drawable, which they later change in place.
		/// </summary>
		public GradientDrawable GetTextDrawable(bool isButton = false) => GetDrawable(Color.Argb(0, 0, 0, 0), 2, Color.Gray, isButton);

		#endregion

		#region Private methods

		/// <summary>
		/// Bindings are updated before the disposing check, so the Reset sent during Dispose still
		/// reaches BindingHelper. Any exception from NotifyDataSetChanged is ignored, and the list
		/// height is recomputed from its items anyway.
		/// </summary>
		private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			BindingHelper.UpdateBindingsFor(items, e, bindings, TagReference_PropertyChanged);

			if (disposing) return;

			try
			{
				NotifyDataSetChanged();
			}
			catch (Exception) { }

			UI.SetListViewHeightBasedOnItems(listView);
		}

		/// <summary>
		/// Only rows that are already built react; a tag whose row GetView has not created yet
		/// picks up its state from the replay when it is built. The update runs through Marshaller
		/// with the activity instead of inline.
		/// </summary>
		private void TagReference_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (disposing) return;

			Binding binding = bindings.Find(x => x.TagReference == sender);

			if (binding?.CanBeUsed() == true)
			{
				Marshaller.MarshalTask(() =>
				{
					TagReference_UpdateUI(binding, e.PropertyName);
				}, activity);
			}
		}

		/// <summary>
		/// Called from GetView for each watched property and from the property-change handler.
		/// Separator rows react only to CompositeText; other rows switch on the property name.
		/// </summary>
		private void TagReference_UpdateUI(Binding binding, string propertyName)
		{
			if (disposing) return;

			switch (binding?.TagReference?.TagHighlight)
			{
				case null:

					return;

				case TagHighlight.Separator:

					if (propertyName == nameof(TagReference.CompositeText))
					{
						binding.PlaceholderView.Text = binding.TagReference.CompositeText;
					}

					break;

				default:

					switch (propertyName)
					{
						case nameof(TagReference.CompositeText):
						// A FontWeight change has no other effect here; it only re-sets the text.
						case nameof(TagReference.FontWeight):

							binding.TextView.Text = binding.TagReference.CompositeText;
							break;

						// ! <! USER BUTTONS !> !

						case nameof(TagReference.Type):

							// A type change reruns separator insertion over the view model's
							// ViewingTags instead of changing this row directly.
							State.TagIdentifier.AddMissingSeparators(viewModel.ViewingTags, false);
							break;

						case nameof(TagReference.ButtonsAreVisible):

							// This row takes the shared button pair: each button gets a drawable
							// in this tag's colours, is detached from the row that held it, and is
							// added back here, blacklist at index 0 and delete at the end. For a
							// read-only tag the references and drawables are still set, but
							// neither button is added.
							if (binding.TagReference.ButtonsAreVisible)
							{
								binding.BlacklistView = GetBlacklistButton();
								binding.BlacklistDrawable = GetDrawable
								(
									binding.TagReference.BlacklistColor,
									binding.TagReference.BorderThickness,
									binding.TagReference.BorderColor,
									true
								);
								binding.BlacklistView.Background = binding.BlacklistDrawable;

								binding.DeleteView = GetDeleteButton();
								binding.DeleteDrawable = GetDrawable
								(
									binding.TagReference.DeleteColor,
									binding.TagReference.BorderThickness,
									binding.TagReference.BorderColor, 
									true
								);
								binding.DeleteView.Background = binding.DeleteDrawable;

								// An Android view can have only one parent, and AddView throws if
								// the child already has one, so the shared buttons are removed
								// from their current row first.
								if (binding.BlacklistView.Parent != null)
								{
									((LinearLayout)binding.BlacklistView.Parent).RemoveView(binding.BlacklistView);
								}
								if (binding.DeleteView.Parent != null)
								{
									((LinearLayout)binding.DeleteView.Parent).RemoveView(binding.DeleteView);
								}

								if (!binding.TagReference.IsReadOnly)
								{
									binding.Layout.AddView(binding.BlacklistView, 0);
									binding.Layout.AddView(binding.DeleteView);
								}
							}
							else
							{
								if (binding.BlacklistView != null) binding.Layout.RemoveView(binding.BlacklistView);
								if (binding.DeleteView != null) binding.Layout.RemoveView(binding.DeleteView);

								// With the references cleared, later brush and border changes for
								// this row skip the button branches.
								binding.BlacklistView = binding.DeleteView = null;
								binding.BlacklistDrawable = binding.DeleteDrawable = null;
							}

							break;

						case nameof(TagReference.BlacklistBrush):

							if (binding.BlacklistView == null) return;

							binding.BlacklistView.Background = GetDrawable
							(
								binding.TagReference.BlacklistColor,
								binding.TagReference.BorderThickness,
								binding.TagReference.BorderColor,
								true
							);
							break;

						// ! <!> TAG TEXT BUTTON <!> !

						case nameof(TagReference.TextBrush):

							// The text drawable belongs to this row alone, so it is changed in
							// place instead of being replaced.
							binding.TextDrawable.SetColor(binding.TagReference.TextColor);
							break;

						case nameof(TagReference.DeleteBrush):

							if (binding.DeleteView == null) return;

							binding.DeleteView.Background = GetDrawable
							(
								binding.TagReference.DeleteColor,
								binding.TagReference.BorderThickness,
								binding.TagReference.BorderColor,
								true
							);
							break;

						// Button backgrounds are replaced with new drawables built from the
						// current border, while the text drawable's stroke is updated in place.
						case nameof(TagReference.BorderBrush):
						case nameof(TagReference.BorderThickness):

							if (binding.BlacklistView != null)
							{
								binding.BlacklistView.Background = GetDrawable
								(
									binding.TagReference.BlacklistColor,
									binding.TagReference.BorderThickness,
									binding.TagReference.BorderColor,
									true
								);
							}

							binding.TextDrawable.SetStroke(binding.TagReference.BorderThickness, binding.TagReference.BorderColor);

							if (binding.DeleteView != null)
							{
								binding.DeleteView.Background = GetDrawable
								(
									binding.TagReference.DeleteColor,
									binding.TagReference.BorderThickness,
									binding.TagReference.BorderColor,
									true
								);
							}
							break;
					}

					break;
			}
		}

		#endregion

		#region Base class implementations

		/// <summary>
		/// Returns the position itself; rows are looked up through items and bindings, not through
		/// GetItem.
		/// </summary>
		public override Java.Lang.Object GetItem(int position)
		{
			return position;
		}
		public override long GetItemId(int position)
		{
			return position;
		}
		/// <summary>
		/// convertView is ignored. Each binding's layout is built once and returned again on later
		/// calls, so rows are not recycled. If no binding exists for the item, a blank view is
		/// returned.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			if (disposing) return UIHelper.GetBlankView(context);

			TagReference item = items[position];

			Binding binding = bindings.Find(x => x.TagReference == item);

			if (binding?.NeedsView() == true)
			{
				LinearLayout linearLayout = new LinearLayout(context);
				// Row params are WRAP_CONTENT in both directions (-2, -2) and shared by every row
				// through the cache.
				linearLayout.LayoutParameters = ElementCacheDict<string, AbsListView.LayoutParams>.GetSharedElement("tagLayout.LayoutParameters")
					?? ElementCacheDict<string, AbsListView.LayoutParams>.StoreSharedElement("tagLayout.LayoutParameters", new AbsListView.LayoutParams(-2, -2));
				linearLayout.SetPadding(0, 10, 0, 10);
				linearLayout.Orientation = Orientation.Horizontal;

				switch (binding.TagReference.TagHighlight)
				{
					// Separator rows show gray text and carry no buttons or click listener.
					case TagHighlight.Separator:

						TextView placeholderView = new TextView(context);
						placeholderView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 15);
						// This cache entry is shared with text rows; whichever kind of row is
						// built first creates it. Weight 1000 against the buttons' weight 1 gives
						// nearly all spare width to the text.
						LinearLayout.LayoutParams textLayoutParams = ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");

						if (textLayoutParams == null)
						{
							textLayoutParams = new LinearLayout.LayoutParams(-2, -2);
							textLayoutParams.Gravity = GravityFlags.NoGravity;
							textLayoutParams.SetMargins(-1, 0, -1, 0);
							textLayoutParams.Weight = 1000;

							ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textLayoutParams);
						}

						placeholderView.LayoutParameters = textLayoutParams;

						placeholderView.SetTextColor(Color.Gray);
						placeholderView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 15);

						linearLayout.AddView(placeholderView);

						binding.Layout = linearLayout;
						binding.PlaceholderView = placeholderView;

						foreach (string property in listeningTagReferenceProperties)
						{
							TagReference_UpdateUI(binding, property);
						}

						break;

					default:

						GradientDrawable textDrawable = GetTextDrawable();

						Button textView = new Button(context);
						// Unlimited lines and no ellipsis let long tag text wrap instead of being
						// cut off.
						textView.SetMaxLines(int.MaxValue);
						textView.Ellipsize = null;

						textLayoutParams = ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");

						if (textLayoutParams == null)
						{
							textLayoutParams = new LinearLayout.LayoutParams(-2, -2);
							textLayoutParams.Gravity = GravityFlags.NoGravity;
							textLayoutParams.SetMargins(-1, 0, -1, 0);
							textLayoutParams.Weight = 1000;

							ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textLayoutParams);
						}

						textView.LayoutParameters = textLayoutParams;

						// Horizontal padding is half the default minimum height on each side; for
						// example, a MinHeight of 96 gives 48 px left and right.
						textView.SetPadding(textView.MinHeight / 2, 0, textView.MinHeight / 2, 0);
						textView.SetMinHeight(textView.MinHeight);
						textView.Background = textDrawable;

						textView.SetTextColor(Color.White);
						textView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 15);

						linearLayout.AddView(textView);

						// Each text button gets its own listener bound to this adapter, unlike the
						// shared button listeners.
						textView.SetOnClickListener((new TextClickListener())?.BindTo(this));

						binding.Layout = linearLayout;
						binding.TextView = textView;
						binding.TextDrawable = textDrawable;

						// The replay happens after Layout, TextView and TextDrawable are assigned,
						// because the handlers read them.
						foreach (string property in listeningTagReferenceProperties)
						{
							TagReference_UpdateUI(binding, property);
						}

						break;
				}

				return linearLayout;
			}
			else
			{
				if (binding != null)
				{
					return binding.Layout;
				}
				else
				{
					return UIHelper.GetBlankView(context);
				}
			}
		}
		/// <summary>
		/// Reports zero after disposal or before Bind, so the list requests no rows when items is
		/// unavailable.
		/// </summary>
		public override int Count
		{
			get
			{
				if (disposing || items == null) return 0;

				return items.Count;
			}
		}

		#endregion
	}
}

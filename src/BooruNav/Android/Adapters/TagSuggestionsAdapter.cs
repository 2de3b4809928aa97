/*
 * Shows tag suggestions in an Android list or dropdown and keeps the rows in step with an
 * observable collection of TagReference items. Each row is a small colour swatch followed by the
 * tag's text. The nested CollectionBinder keeps one Binding per item as the collection changes.
 * Only when bindings and items have the same count does it publish that count to the adapter and
 * ask for a redraw. GetView builds or recycles a row and attaches its views to the item's Binding,
 * so later property changes reach TagReference_UpdateUI, which edits those views in place. BindTo
 * must run first; until then Count is zero.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BooruNav.Android.Binders;
using BooruNav.Android.Filters;
using BooruNav.ViewModels;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.CollectionBinders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using static BooruNav.Helpers.GCHelper;

namespace BooruNav.Android.Adapters
{
    /// <summary>
    /// Gives the Java-visible class name under which Android sees this adapter.
    /// </summary>
    [Register("com.dalbenia.BooruNav.Android.Adapters.TagSuggestionsAdapter")]
    internal class TagSuggestionsAdapter : ArrayAdapter, IBindable, ICollectionBinder<SetTagsViewModel, SetTagsViewModelBinder, TagReference>
    {
        /// <summary>
        /// Pairs one TagReference with the row views currently showing it, so a property change can
        /// update that row without rebuilding it.
        /// </summary>
        private class Binding : IUIBinding
        {
            public TagSuggestionsAdapter? Adapter;
            public TagReference TagReference { get; set; }
            public LinearLayout? Layout;
            public TextView? ColorPlaceholderView;
            public TextView? TextView;

            /// <summary>
            /// Static counter shared by every Binding, incremented at each construction so each
            /// instance gets its own id.
            /// </summary>
            private static int nextId = 0;
            private int id = 0;
            public Binding()
            {
                id = nextId++;
            }

            /// <summary>
            /// Use this to access TagReference
            /// </summary>
            public ObservableObject? BoundItem
            {
                get => TagReference;
                // Casts on assignment, so a value that is not a TagReference throws
                // InvalidCastException.
                set => TagReference = (TagReference)value!;
            }
            public bool IsBound => BoundItem is not null;

            /// <summary>
            /// True only when adapter, item and all three views are set, which is what
            /// TagReference_UpdateUI needs before it touches any view.
            /// </summary>
            public bool CanBeUsed()
            {
                return
                    this.Adapter is not null &&
                    this.TagReference is not null &&
                    this.Layout is not null &&
                    this.ColorPlaceholderView is not null &&
                    this.TextView is not null;
            }
            /// <summary>
            /// True when an item and adapter are attached but no views are, for example after
            /// GetView handed this binding's row to another binding.
            /// </summary>
            public bool NeedsView()
            {
                return 
                    this.Adapter is not null &&
                    this.TagReference is not null &&
                    this.Layout is null &&
                    this.ColorPlaceholderView is null &&
                    this.TextView is null;
            }

            /// <summary>
            /// Compares references against each object this binding holds.
            /// </summary>
            public bool OwnsObject(object obj)
            {
                return
                    this.Adapter == obj ||
                    this.TagReference == obj ||
                    this.Layout == obj ||
                    this.ColorPlaceholderView == obj ||
                    this.TextView == obj;
            }

            /// <summary>
            /// Because GetView moves views between bindings, the views passed to DisposeAndSetNull
            /// are only those this binding holds at that moment.
            /// </summary>
            public void Dispose()
            {
                this.Adapter = null;
                this.TagReference = null!;
                DisposeAndSetNull(ref this.Layout);
                DisposeAndSetNull(ref this.ColorPlaceholderView);
                DisposeAndSetNull(ref this.TextView);
            }
        }
        /// <summary>
        /// Reaches its adapter through the view model binder's TagSuggestionsAdapter property
        /// rather than through its own field.
        /// </summary>
        private class CollectionBinder : SimpleCollectionBinder<SetTagsViewModel, SetTagsViewModelBinder, TagReference, Binding>
        {
            public TagSuggestionsAdapter? adapter => ViewModelBinder.TagSuggestionsAdapter;

            protected override void Items_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                // Items is locked before Bindings, so the binding update and the count comparison
                // below see the same state of both lists.
                lock (Items)
                {
                    lock (Bindings)
                    {
                        BindingHelper.UpdateBindingsFor(
                            Items: Items,
                            e: e,
                            Bindings: Bindings,
                            PropertyChangedHandlerMethod: TagReference_PropertyChanged
                            );
                        // Bindings are updated before this check, so they follow the collection
                        // even while unbound; only the redraw is skipped.
                        if (!IsBound)
                            return;
                        // No adapter yet, or the adapter is being disposed: nothing is notified.
                        if (adapter is null || adapter.IsDisposing)
                            return;
                        // Any exception from publishing or notifying is caught here, so the
                        // collection change handler always returns normally.
                        try
                        {
                            // Example: if Items now has 5 entries but Bindings has 4, nothing is
                            // published; Count keeps its old value and GetView returns blank rows
                            // until a later change makes the counts equal.
                            if (Bindings.Count == Items.Count)
                            {
                                // Each adapter instance keeps its own synchronized count, read
                                // in Count and GetView.
                                adapter.SynchronizedItemsCount = Bindings.Count;
                                adapter.NotifyDataSetChanged();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            /// <summary>
            /// Passes item property changes to CheckIsBoundAndMarshallForItem, with
            /// TagReference_UpdateUI as the callback that receives the binding and item.
            /// </summary>
            private void TagReference_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                CheckIsBoundAndMarshallForItem(sender, e, TagReference_UpdateUI);
            }
        }

        private readonly CollectionBinder collectionBinder = new CollectionBinder();
        private List<Binding> bindings => this.collectionBinder.Bindings;
        private Activity? activity => this.collectionBinder.Activity;
        private Context? context => this.collectionBinder.Context;
        private SetTagsViewModel? viewModel => this.collectionBinder.ViewModel;
        private ObservableCollection<TagReference>? items => this.collectionBinder.Items;

        public bool IsBound => this.collectionBinder.IsBound;

        public bool IsDisposing { get; set; }

        /// <summary>
        /// Constructor the .NET Android runtime uses to wrap an existing Java instance.
        /// </summary>
        public TagSuggestionsAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        /// <summary>
        /// Resource id 0 because GetView builds every row in code.
        /// </summary>
        public TagSuggestionsAdapter(Context? context) : base(context, 0)
        {
        }

        public void BindTo(Activity activity, Context context, SetTagsViewModel viewModel, SetTagsViewModelBinder viewModelBinder, ObservableCollection<TagReference> items)
        {
            this.collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, items);
        }
        public void Unbind()
        {
            this.collectionBinder.Unbind();
        }
        /// <summary>
        /// IsDisposing is set first, so a re-entrant call returns at once and CollectionBinder
        /// stops notifying. Unbinding happens before the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposing)
                return;
            IsDisposing = true;
            if (IsBound)
                this.Unbind();
            base.Dispose(disposing);
        }

        /// <summary>
        /// A new TagReferencesFilter over this adapter and the current view model is created on
        /// every access.
        /// </summary>
        public override Filter Filter => new TagReferencesFilter(this, this.viewModel);

        /// <summary>
        /// Property names EnforceUpdateUI replays. Type is handled by TagReference_UpdateUI but is
        /// not listed here.
        /// </summary>
        private static readonly string[] listeningTagReferenceProperties = new string[]
        {
            nameof(TagReference.CompositeText),
            nameof(TagReference.BorderBrush)
        };
        /// <summary>
        /// Skips the update if the binding was rebound to another item or has lost its views to a
        /// recycled row.
        /// </summary>
        private static void TagReference_UpdateUI(Binding binding, TagReference item, PropertyChangedEventArgs e)
        {
            if (!binding.IsBound || binding.BoundItem != item || !binding.CanBeUsed())
                return;
            switch (e.PropertyName)
            {
                case nameof(TagReference.CompositeText):
                    binding.TextView!.Text = item.CompositeText;
                    break;
                case nameof(TagReference.Type):
                case nameof(TagReference.BorderBrush):
                    // Text and background share one colour, so the placeholder's dash is invisible
                    // and the view shows as a solid swatch.
                    binding.ColorPlaceholderView!.SetTextColor(item.BackgroundColor);
                    binding.ColorPlaceholderView.SetBackgroundColor(item.BackgroundColor);
                    break;
            }
        }

        /// <summary>
        /// Last count at which bindings matched items. Only CollectionBinder writes it, and GetView
        /// refuses rows when the live counts differ from it.
        /// </summary>
        private int SynchronizedItemsCount = 0;
        public override int Count
        {
            get
            {
                if (!IsBound)
                    return 0;
                if (this.items is null || this.bindings is null)
                    return 0;
                return SynchronizedItemsCount;
            }
        }

        /// <summary>
        /// Returns the item's CompositeText as a Java object. When unbound, disposing or out of
        /// range, it returns the position itself.
        /// </summary>
        public override Java.Lang.Object? GetItem(int position)
        {
            if (!IsBound || this.IsDisposing)
                return position;
            if (position >= 0 && position < this.items!.Count)
                return this.items[position].CompositeText;
            else
                return position;
        }
        /// <summary>
        /// Ids are plain positions, so they do not follow an item when the collection reorders.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }
        public override View? GetView(int position, View? convertView, ViewGroup? parent)
        {
            // Example: items and bindings both hold 4 but SynchronizedItemsCount is still 3, so
            // every position gets a blank view until the change is published.
            if (this.IsDisposing || !IsBound || this.items!.Count <= position || this.bindings.Count <= position || this.items.Count != this.bindings.Count || this.bindings.Count != SynchronizedItemsCount)
                return GetBlankView();
            try
            {
                Binding binding = this.bindings[position];
                TagReference item = binding.TagReference;
                LinearLayout? layout = null;
                TextView? colorPlaceholderView = null;
                TextView? textView = null;
                // A recycled view is reused only if it is a LinearLayout, and its children at 0
                // and 1 are taken to be the two TextViews built below.
                if (convertView is not null)
                {
                    if (convertView is LinearLayout linearLayout)
                    {
                        layout = linearLayout;
                        colorPlaceholderView = (TextView)layout.GetChildAt(0)!;
                        textView = (TextView)layout.GetChildAt(1)!;
                    }
                }
                if (layout is null)
                {
                    // The row fills its parent; SetPadding and SetMargins take raw pixels.
                    layout = new LinearLayout(this.context!);
                    layout.LayoutParameters = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, AbsListView.LayoutParams.MatchParent);
                    layout.SetPadding(left: 0, top: 10, right: 0, bottom: 10);
                    layout.Orientation = Orientation.Horizontal;

                    colorPlaceholderView = new TextView(this.context!);
                    LinearLayout.LayoutParams colorPlaceholderView_LayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                    colorPlaceholderView_LayoutParams.SetMargins(left: 8, top: 0, right: 8, bottom: 0);
                    colorPlaceholderView.LayoutParameters = colorPlaceholderView_LayoutParams;
                    colorPlaceholderView.SetPadding(left: 0, top: 0, right: 0, bottom: 0);
                    // The dash gives the swatch the width of one bold character.
                    colorPlaceholderView.Text = "-";
                    colorPlaceholderView.SetTypeface(colorPlaceholderView.Typeface, TypefaceStyle.Bold);
                    layout.AddView(colorPlaceholderView);

                    textView = new TextView(this.context!);
                    textView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 18);
                    layout.AddView(textView);
                }
                colorPlaceholderView!.SetTextColor(item.BackgroundColor);
                colorPlaceholderView.SetBackgroundColor(item.BackgroundColor);

                // The text colour depends on the highlight. The highlight is not in
                // listeningTagReferenceProperties, so it is only refreshed when GetView runs
                // again.
                switch (item.TagHighlight)
                {
                    case TagHighlight.Favorite:
                        textView!.SetTextColor(ColorHelper.BlendColors(Color.White, Color.Argb(255, 255, 200, 30), 0.7d));
                        break;
                    case TagHighlight.OptimalSuggestion:
                        textView!.SetTextColor(ColorHelper.BlendColors(Color.White, Color.Argb(180, 255, 255, 255), 0.5d));
                        break;
                    // Suggestion and OptimalSuggestion use the same blend and so look identical;
                    // History and any other value fall through to plain white.
                    case TagHighlight.Suggestion:
                        textView!.SetTextColor(ColorHelper.BlendColors(Color.White, Color.Argb(180, 255, 255, 255), 0.5d));
                        break;
                    case TagHighlight.History:
                    default:
                        textView!.SetTextColor(Color.White);
                        break;
                }
                textView.Text = item.CompositeText;
                // Attaching the views to the binding lets property-change updates reach this row;
                // a recycled row's views are first taken from any other binding still holding them.
                lock (this.bindings)
                {
                    foreach (Binding other in this.bindings)
                    {
                        if (other != binding && other.Layout == layout)
                        {
                            other.Layout = null;
                            other.ColorPlaceholderView = null;
                            other.TextView = null;
                        }
                    }
                }
                // From here on, property changes on this item reach these views through
                // TagReference_UpdateUI.
                binding.Adapter = this;
                binding.Layout = layout;
                binding.ColorPlaceholderView = colorPlaceholderView;
                binding.TextView = textView;
                return layout;
            }
            catch (Exception)
            {

            }
            // Reached only after an exception in the row building above.
            return GetBlankView();
        }
        public View GetBlankView()
        {
            // A Gone view takes no space, so a row that cannot be shown collapses instead of
            // showing stale content.
            return new TextView(this.context!) { Visibility = ViewStates.Gone };
        }

        /// <summary>
        /// Dropdown rows are built exactly like list rows.
        /// </summary>
        public override View? GetDropDownView(int position, View? convertView, ViewGroup? parent)
        {
            return GetView(position, convertView, parent);
        }

        /// <summary>
        /// Pushes the item's current text and swatch colour into the binding's views by replaying a
        /// change event for each listed property.
        /// </summary>
        private void EnforceUpdateUI(Binding binding)
        {
            foreach (string propertyName in listeningTagReferenceProperties)
            {
                TagReference_UpdateUI(
                    binding,
                    binding.TagReference,
                    new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

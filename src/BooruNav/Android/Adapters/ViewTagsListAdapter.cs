/*
 * Feeds a ListView of tag references from an observable collection, building one horizontal row
 * per tag and keeping each row in step with that tag's property changes. Bind stores the activity,
 * context, list, collection and view model, subscribes to collection changes and replays the whole
 * collection as one Add, so the shared binding helper receives every existing tag together with
 * the bindings list and the property handler. GetView builds a row only while a binding still
 * needs one, then pushes every initial value through the same update method that change events use
 * on the UI thread. Clicks on the text, blacklist and delete buttons find their binding by view
 * and run the matching view model command. Blacklist and delete buttons, button layout parameters
 * and button drawables are kept in process-wide element caches shared between adapter instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Exceptions;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;
using DalbeNia.Emvvm.ViewModels;

namespace BooruNav.Android.Adapters;

using Object = Java.Lang.Object;

/// <summary>
/// The Register attribute gives the class a fixed Java name, and the IntPtr constructor lets the
/// runtime wrap an existing Java instance of it.
/// </summary>
[Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapter")]
internal class ViewTagsListAdapter : BaseAdapter, IBindable
{
    /// <summary>
    /// Property names that GetView replays in this order on a freshly built row, so its first state
    /// comes from the same switch that handles live changes. FontWeight is not listed here; its
    /// live changes are handled together with CompositeText.
    /// </summary>
    private static readonly string[] listeningTagReferenceProperties = {
        nameof(TagReference.CompositeText),
        nameof(TagReference.ButtonsAreVisible),
        nameof(TagReference.BlacklistBrush),
        nameof(TagReference.TextBrush),
        nameof(TagReference.DeleteBrush),
        nameof(TagReference.BorderBrush),
        nameof(TagReference.BorderThickness),
    };
    
    /// <summary>
    /// Binding records that link each tag to its row views. TagReference_PropertyChanged, GetView
    /// and the click listeners search this list by tag or by view, and Dispose sets it to null.
    /// </summary>
    private List<Binding> bindings = new();

    /// <summary>
    /// This adapter's handle on the blacklist button shared through the element cache. A non-null
    /// value means this adapter created or loaded the button, which Dispose uses to decide whether
    /// to clear the cache entry.
    /// </summary>
    private Button? blacklistView;
    private Button? deleteView;
    private Activity activity;
    private Context context;
    private ListView listView;
    private ViewTagsViewModel viewModel;
    private ObservableCollection<TagReference> items;
    /// <summary>
    /// Raised by Dispose before Unbind runs. The Reset replayed by Unbind still updates the
    /// bindings, but it skips NotifyDataSetChanged and the height update, and any queued UI updates
    /// return early.
    /// </summary>
    private bool disposing;

    public ViewTagsListAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    public ViewTagsListAdapter() {}

    ~ViewTagsListAdapter()
    {
    }

    public bool IsBound { get; set; }
    /// <summary>
    /// Must run before the list shows rows, because GetView and Count read items and the click
    /// listeners read viewModel. Subscribing alone would miss tags already in the collection, so
    /// the existing items are replayed as one Add after the handler is attached.
    /// </summary>
    public void Bind(Activity activity, Context context, ListView listView, ObservableCollection<TagReference> items, ViewTagsViewModel viewModel)
    {
        // Set basic (non-event) values
        IsBound = true;
        this.activity = activity;
        this.context = context;
        this.listView = listView;
        this.items = items;
        this.viewModel = viewModel;
        
        // Subscribe to events
        this.items.CollectionChanged += Items_CollectionChanged;
        
        // Set the item values using the new source
        Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
    }

    /// <summary>
    /// The handler is detached before Reset is replayed, so the helper can release the bindings
    /// while no further collection events arrive. Fields are cleared only afterwards, because the
    /// replay still needs items and, when not disposing, listView for the height update. When Bind
    /// never ran, items is null and only the fields are cleared.
    /// </summary>
    public void Unbind()
    {
        IsBound = false;
        if (items is not null)
        {
            // Unsubscribe from events
            items.CollectionChanged -= Items_CollectionChanged;

            // Reset collection dependency
            Items_CollectionChanged(this, new(NotifyCollectionChangedAction.Reset));
        }

        // Remove all items (which may unsubscribe from final events)
        activity = null;
        context = null;
        listView = null;
        items = null;
        viewModel = null;
    }

    /// <summary>
    /// Base disposal runs first, then the flag is raised before Unbind so the Reset replay leaves
    /// the list untouched. The bindings list is dropped only after that replay has used it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        this.disposing = true;
        Unbind();
        bindings = null;

        // The cache entry is cleared only when this adapter created or loaded a button, so the
        // next adapter builds a fresh button with its own context. The button is only
        // unreferenced, because another adapter may still use it.
        if (blacklistView is not null)
            ElementCacheDict<string, Button>.StoreSharedElement(nameof(blacklistView), null);
        blacklistView = null;
        
        if (deleteView is not null)
            ElementCacheDict<string, Button>.StoreSharedElement(nameof(deleteView), null);
        deleteView = null;
    }

    /// <summary>
    /// Order matters: the binding helper sees every change even while disposing, and only then is
    /// the UI refreshed. A failure in NotifyDataSetChanged is swallowed, so the list height is
    /// still recalculated for the new item count.
    /// </summary>
    private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Handle collection changed logic shared with other adapters earlier
        BindingHelper.UpdateBindingsFor(items, e, bindings, TagReference_PropertyChanged);
        
        // Return if object is disposing
        if (disposing) return;
        
        // Update UI impacts
        try
        {
            // This can break on emulators/tablets
            NotifyDataSetChanged();
        }
        catch (Exception) { }
        // Runs after every collection change, including the Add replay from Bind and the Reset
        // replay from Unbind.
        UI.SetListViewHeightBasedOnItems(listView);
    }

    /// <summary>
    /// Bindings are matched to the sending tag by reference. If GetView has not yet built the row,
    /// CanBeUsed fails and the change is dropped; GetView later replays all listened properties
    /// when it builds that row.
    /// </summary>
    private void TagReference_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Return if object is disposing
        if (disposing) return;
        
        // Find the updated binding and attach safety re-checks explicitly to this method
        var binding = bindings.Find(x => x.TagReference == (TagReference)sender);
        if (binding?.CanBeUsed() == true)
        {
            // Note: Emvvm exceptions logic is not thread-safe; as this method is an event handler,
            //       it may be called from any thread; it is a necessary pre-processing step
            //       to handle child control post-processing logic for every add, update, and remove action
            Marshaller.MarshalTask(() => TagReference_UpdateUI(binding, e.PropertyName), activity);
        }
    }

    /// <summary>
    /// Sends one property change to the row views. Separators react only to CompositeText, while
    /// other tags react to text, button visibility, colors and borders. It runs marshalled to the
    /// activity when reached from the event handler, and directly from GetView when a row is built.
    /// </summary>
    private void TagReference_UpdateUI(Binding binding, string propertyName)
    {
        // Return if object is disposing, or does not meet preliminary checks
        if (disposing) return;
        // A null binding, a null tag or a null highlight ends here without touching any view.
        switch (binding?.TagReference?.TagHighlight)
        {
            case null:
                return;

            // Special condition for regular behavior
            case TagHighlight.Separator:
                switch (propertyName)
                {
                    default:
                        return;
                    
                    case nameof(TagReference.CompositeText):
                        // Separator rows have only the placeholder text view, so other properties
                        // have nothing to update.
                        binding.PlaceholderView.Text = binding.TagReference.CompositeText;
                        return;
                }
            
            // Proceed below for non-separators
            default:
                switch (propertyName)
                {
                    default:
                        return;
                    
                    case nameof(TagReference.CompositeText):
                    // A FontWeight change only reapplies the composite text; no typeface is
                    // changed here.
                    case nameof(TagReference.FontWeight):
                        binding.TextView.Text = binding.TagReference.CompositeText;
                        return;
                    
                    case nameof(TagReference.ButtonsAreVisible):
                        // Both buttons are the adapter's single shared pair, so showing them on
                        // one row moves them off whichever row held them before. At any moment at
                        // most one tag row displays the blacklist and delete buttons.
                        if (binding.TagReference.ButtonsAreVisible)
                        {
                            binding.BlacklistView = GetBlacklistButton();
                            // Each button background is built from the tag's own fill color and
                            // its border values, and is kept on the binding.
                            binding.BlacklistDrawable = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                            binding.BlacklistView.Background = binding.BlacklistDrawable;
                            
                            binding.DeleteView = GetDeleteButton();
                            binding.DeleteDrawable = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                            binding.DeleteView.Background = binding.DeleteDrawable;
                            
                            // An Android view can have only one parent, so the shared button is
                            // detached from its previous row before it is added again. The cast
                            // expects that parent to be a row LinearLayout.
                            if (binding.BlacklistView.Parent is not null)
                            {
                                var blacklistParent = ((LinearLayout)binding.BlacklistView.Parent);
                                blacklistParent.RemoveView(binding.BlacklistView);
                            }
                            
                            if (binding.DeleteView.Parent is not null)
                            {
                                var deleteParent = (LinearLayout)binding.DeleteView.Parent;
                                deleteParent.RemoveView(binding.DeleteView);
                            }

                            // Read-only tags still take and detach the buttons, but the buttons
                            // are not added to this row, so the pair ends up shown nowhere.
                            if (!binding.TagReference.IsReadOnly)
                            {
                                // Index 0 puts the blacklist button to the left of the text, and
                                // the delete button is appended on the right.
                                binding.Layout.AddView(binding.BlacklistView, 0);
                                binding.Layout.AddView(binding.DeleteView);
                            }
                        }
                        else
                        {
                            // The buttons are removed from this row's layout, and the binding
                            // forgets them and their drawables. The shared buttons themselves stay
                            // in the cache for the next row that shows them.
                            if (binding.BlacklistView is not null)
                                binding.Layout.RemoveView(binding.BlacklistView);
                            
                            if (binding.DeleteView is not null)
                                binding.Layout.RemoveView(binding.DeleteView);
                            
                            binding.BlacklistView = binding.DeleteView = null;
                            binding.BlacklistDrawable = binding.DeleteDrawable = null;
                        }
                        return;
                    
                    case nameof(TagReference.BlacklistBrush):
                        // With no button on this row there is nothing to recolor. The color is
                        // applied again when the buttons are shown.
                        if (binding.BlacklistView is null) return;
                        binding.BlacklistView.Background = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                        return;
                    
                    case nameof(TagReference.TextBrush):
                        // The text drawable belongs to this row alone, because GetTextDrawable
                        // creates it with isButton false, so recoloring it changes only this row.
                        binding.TextDrawable.SetColor(binding.TagReference.TextColor);
                        return;
                    
                    case nameof(TagReference.DeleteBrush):
                        if (binding.DeleteView is null) return;
                        binding.DeleteView.Background = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                        return;
                    
                    case nameof(TagReference.BorderBrush):
                    case nameof(TagReference.BorderThickness):
                        // Border changes reach all three backgrounds: the buttons get new
                        // drawables, while the row's own text drawable is restroked in place.
                        if (binding.BlacklistView is not null) binding.BlacklistView.Background = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                        binding.TextDrawable.SetStroke(binding.TagReference.BorderThickness, binding.TagReference.BorderColor);
                        if (binding.DeleteView is not null) binding.DeleteView.Background = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                        return;
                }
        }
    }


    /// <summary>
    /// Returns the position itself rather than the tag; the adapter's own code reads tags directly
    /// from items.
    /// </summary>
    public override Object GetItem(int position)
    {
        return position;
    }

    /// <summary>
    /// Ids equal positions, so an item's id shifts when items are inserted or removed before it.
    /// </summary>
    public override long GetItemId(int position)
    {
        return position;
    }

    /// <summary>
    /// Uses the button already in this adapter's field, then the process-wide cache, and builds a
    /// new one from the adapter's context only when both are empty. A newly built button is stored
    /// for later adapters, so context must already be set by Bind.
    /// </summary>
    public Button GetBlacklistButton()
    {
        // Try to load the shared layout first
        blacklistView ??= ElementCacheDict<string, Button>.GetSharedElement(nameof(blacklistView));
        if (blacklistView is null)
        {
            blacklistView = new Button(context);
            var layoutParams = GetTagButtonLayoutParams(blacklistView);
            blacklistView.LayoutParameters = layoutParams;
            blacklistView.SetPadding(0, 0, 0, 0);
            blacklistView.Background = GetTextDrawable(true);
            blacklistView.SetTextColor(Color.White);
            blacklistView.SetTextSize(ComplexUnitType.Sp, 15);
            // The minus label marks blacklisting, while the delete button uses X.
            blacklistView.Text = "-";
            ElementCacheDict<string, Button>.StoreSharedElement(nameof(blacklistView), blacklistView);
        }
        // One click listener is shared process-wide and re-bound to the current adapter, so a
        // click always reaches the adapter that asked for the button last.
        blacklistView.SetOnClickListener(((BlacklistClickListener?)ElementCache<BlacklistClickListener>.GetSharedElement() ?? ElementCache<BlacklistClickListener>.StoreSharedElement(new()))?.BindTo(this));

        return blacklistView;
    }

    /// <summary>
    /// Mirrors GetBlacklistButton for the delete button, with its own cache key and a shared
    /// DeleteClickListener.
    /// </summary>
    public Button GetDeleteButton()
    {
        // Try to load the shared layout first
        deleteView ??= ElementCacheDict<string, Button>.GetSharedElement(nameof(deleteView));
        if (deleteView is null)
        {
            deleteView = new Button(context);
            var layoutParams = GetTagButtonLayoutParams(deleteView);
            deleteView.LayoutParameters = layoutParams;
            deleteView.SetPadding(0, 0, 0, 0);
            deleteView.Background = GetTextDrawable(true);
            deleteView.SetTextColor(Color.White);
            deleteView.SetTextSize(ComplexUnitType.Sp, 15);
            deleteView.Text = "X";
            ElementCacheDict<string, Button>.StoreSharedElement(nameof(deleteView), deleteView);
        }
        deleteView.SetOnClickListener(((DeleteClickListener?)ElementCache<DeleteClickListener>.GetSharedElement() ?? ElementCache<DeleteClickListener>.StoreSharedElement(new()))?.BindTo(this));

        return deleteView;
    }
    
    /// <summary>
    /// Built once from the first button passed in and then shared by every button, so later calls
    /// ignore the argument. Width is that button's minimum height, height fills the row, and the
    /// left margin of -1 pixel pulls each button one pixel toward its neighbor.
    /// </summary>
    public LinearLayout.LayoutParams GetTagButtonLayoutParams(Button tagButton)
    {
        // Try to load the shared layout first
        if (ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("tagButtonLayoutParams") is { } layoutParams) return layoutParams;

        // Construct and store the layout parameters
        layoutParams = new(tagButton.MinHeight, ViewGroup.LayoutParams.MatchParent);
        layoutParams.Gravity = GravityFlags.NoGravity;
        layoutParams.SetMargins(-1, 0, 0, 0);
        layoutParams.Weight = 1;
        ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("tagButtonLayoutParams", layoutParams);

        return layoutParams;
    }

    [Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapter_BlacklistClickListener")]
    public class BlacklistClickListener : JavaSimpleBinder<ViewTagsListAdapter, BlacklistClickListener>, View.IOnClickListener
    {
        public BlacklistClickListener() { }
        public BlacklistClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// A shared button can move between rows, so the click is matched to the binding whose
        /// BlacklistView it is and whose layout currently holds it. The command runs only when that
        /// binding is usable and the view model accepts the tag.
        /// </summary>
        public void OnClick(View v)
        {
            // Get all needed binding IDs
            var adapter = BoundItem;
            var binding = adapter.bindings.Find(x => x.BlacklistView == v && x.Layout == v?.Parent);
            if (binding?.CanBeUsed() == true && adapter.viewModel.BlacklistTagCommand.CanExecute(binding.TagReference))
                adapter.viewModel.BlacklistTagCommand.Execute(binding.TagReference);
        }
    }
    [Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapter_TextClickListener")]
    public class TextClickListener : JavaSimpleBinder<ViewTagsListAdapter, TextClickListener>, View.IOnClickListener
    {
        public TextClickListener() { }
        public TextClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Unlike the button listeners, GetView creates a new instance of this listener for every
        /// text button. Each row owns its text view, so a match on the text view alone is enough.
        /// </summary>
        public void OnClick(View v)
        {
            // Get all needed binding IDs
            var adapter = BoundItem;
            var binding = adapter.bindings.Find(x => x.TextView == v);
            if (binding?.CanBeUsed() == true && adapter.viewModel.SelectTagCommand.CanExecute(binding.TagReference))
                adapter.viewModel.SelectTagCommand.Execute(binding.TagReference);
        }
    }
    [Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapter_DeleteClickListener")]
    public class DeleteClickListener : JavaSimpleBinder<ViewTagsListAdapter, DeleteClickListener>, View.IOnClickListener
    {
        public DeleteClickListener() { }
        public DeleteClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Uses the same matching as the blacklist listener, but runs RemoveTagCommand.
        /// </summary>
        public void OnClick(View v)
        {
            // Get all needed binding IDs
            var adapter = BoundItem;
            var binding = adapter.bindings.Find(x => x.DeleteView == v && x.Layout == v?.Parent);
            if (binding?.CanBeUsed() == true && adapter.viewModel.RemoveTagCommand.CanExecute(binding.TagReference))
                adapter.viewModel.RemoveTagCommand.Execute(binding.TagReference);
        }
    }

    /// <summary>
    /// Builds a GradientDrawable filled with color and stroked with borderThickness pixels of
    /// borderColor. With isButton true, the new drawable is also stored in the shared dictionary
    /// under the fixed id plus these three values, so equal inputs map to the same entry.
    /// </summary>
    public GradientDrawable GetDrawable(Color color, int borderThickness, Color borderColor, bool isButton = false)
    {
        // Look up the shared element if applicable
        GradientDrawable drawable = null;
        if (isButton)
            ElementCacheDict<(string id, Color color, int borderThickness, Color borderColor), GradientDrawable>
                .GetSharedElement(("TextDrawable", color, borderThickness, borderColor));
        
        // Exit early if found
        if (drawable is not null) return drawable;
        
        // Create a special-cased drawable
        drawable = new();
        drawable.SetColor(color);
        drawable.SetStroke(borderThickness, borderColor);
        
        // Resource cache
        if (isButton)
            ElementCacheDict<(string id, Color color, int borderThickness, Color borderColor), GradientDrawable>.StoreSharedElement(("TextDrawable", color, borderThickness, borderColor), drawable);
        
        // Return value
        return drawable;
    }

    public GradientDrawable GetTextDrawable(bool isButton = false)
    {
        // A fully transparent fill with a 2 pixel gray stroke gives an outlined background. It is
        // the starting look for tag text and new buttons until the tag colors are applied.
        return GetDrawable(Color.Argb(0, 0, 0, 0), 2, Color.Gray, isButton);
    }
    
    /// <summary>
    /// Android calls this for each visible position. convertView is ignored because each tag's row
    /// is built once and then returned from its binding. A position with no binding gets a blank
    /// view.
    /// </summary>
    public override View GetView(int position, View convertView, ViewGroup parent)
    {
        // Handle initial case
        if (disposing) return UIHelper.GetBlankView(context);
        
        // Pulling initial data
        var tag = items[position];
        
        // Find the view for this element
        var binding = bindings.Find(x => x.TagReference == tag);
        // Rows are built only while the binding still lacks its views. After that, the stored
        // layout is returned, so recycled rows are never used.
        if (binding?.NeedsView() == true)
        {
            // Construct the parent view
            var layout = new LinearLayout(context);

            // Setup the custom layout parameters
            layout.LayoutParameters = ElementCacheDict<string, AbsListView.LayoutParams>.GetSharedElement("tagLayout.LayoutParameters") ?? ElementCacheDict<string, AbsListView.LayoutParams>.StoreSharedElement("tagLayout.LayoutParameters", new(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));
            // Ten pixels of top and bottom padding space the rows apart, and the row layout
            // parameters are shared through the cache by every row.
            layout.SetPadding(0, 10, 0, 10);

            // Update static values
            layout.Orientation = Orientation.Horizontal;
            
            // Determine if this is a special-case (ex. separators)
            // ReSharper disable once ConvertIfToSwitch
            if (binding.TagReference.TagHighlight == TagHighlight.Separator)
            {
                // Construct custom text view
                TextView textView = new(context);
                textView.SetTextSize(ComplexUnitType.Sp, 15);
                
                // Declare custom layout parameters
                if (ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams") is not { } textViewLayoutParams)
                {
                    // Width and height wrap their content, but a weight of 1000 against the
                    // buttons' weight of 1 gives the text almost all spare width. For example,
                    // 1002 spare pixels split as 1000 to the text and 1 to each button.
                    textViewLayoutParams = new(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                    textViewLayoutParams.Gravity = GravityFlags.NoGravity;
                    textViewLayoutParams.SetMargins(-1, 0, -1, 0);
                    textViewLayoutParams.Weight = 1000;
                    ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textViewLayoutParams);
                }
                textView.LayoutParameters = textViewLayoutParams;
                
                // Declare custom styling
                textView.SetTextColor(Color.Gray);

                // Update font size values
                textView.SetTextSize(ComplexUnitType.Sp, 15);
                
                // Update parent-child relationships
                layout.AddView(textView);
                
                // Update binding object
                binding.Layout = layout;
                // Separator bindings set only Layout and PlaceholderView, which is exactly what
                // CanBeUsed and NeedsView check for this highlight.
                binding.PlaceholderView = textView;
                
                // Update view with initial values
                // Note: This logic follows the methodology that all
                //       properties need to be updated via their setter events;
                //       it is a best practice to not update view values manually
                //       in all non-collection adapter view getters
                foreach (var propertyName in listeningTagReferenceProperties)
                    TagReference_UpdateUI(binding, propertyName);
            }
            else
            {
                // Construct the text associated with the item
                var textDrawable = GetTextDrawable();
                Button textView = new(context);
                // Unlimited lines with no ellipsis let long tag text wrap instead of being cut.
                textView.SetMaxLines(int.MaxValue);
                textView.Ellipsize = null;
                if (ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams") is not { } textViewLayoutParams)
                {
                    textViewLayoutParams = new(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                    textViewLayoutParams.Gravity = GravityFlags.NoGravity;
                    textViewLayoutParams.SetMargins(-1, 0, -1, 0);
                    textViewLayoutParams.Weight = 1000;
                    ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textViewLayoutParams);
                }
                textView.LayoutParameters = textViewLayoutParams;
                // Horizontal padding on each side is half the button's default minimum height.
                textView.SetPadding(textView.MinHeight/2, 0, textView.MinHeight/2, 0);
                textView.SetMinHeight(textView.MinHeight);
                textView.Background = textDrawable;
                textView.SetTextColor(Color.White);
                
                // Update font size values
                textView.SetTextSize(ComplexUnitType.Sp, 15);
                
                // Update parent-child relationships
                layout.AddView(textView);
                
                // Update view logic for this subobject
                textView.SetOnClickListener(((TextClickListener?)new TextClickListener().BindTo(this)));

                // Update binding object
                binding.Layout = layout;
                // Layout, TextView and TextDrawable are all set before the property replay,
                // because the TextBrush and BorderBrush branches write to TextDrawable. Later
                // events pass CanBeUsed only once TextView and Layout exist.
                binding.TextView = textView;
                binding.TextDrawable = textDrawable;
                
                // Update view with initial values
                // Note: This logic follows the methodology that all
                //       properties need to be updated via their setter events;
                //       it is a best practice to not update view values manually
                //       in all non-collection adapter view getters
                foreach (var propertyName in listeningTagReferenceProperties)
                    TagReference_UpdateUI(binding, propertyName);
            }
            
            // Return new view
            return layout;
        }
        
        // Return existing layout if applicable
        if (binding is not null)
            return binding.Layout;

        // Return a blank layout, as we were waiting for the Binding.View to be created
        return UIHelper.GetBlankView(context);
    }

    /// <summary>
    /// Returns zero while disposing or unbound, so the list shows no rows instead of reading a
    /// cleared collection.
    /// </summary>
    public override int Count
    {
        get
        {
            // Handle null values
            if (disposing || items is null)
                return 0;

            return items.Count;
        }
    }

    #region Child Classes

    /// <summary>
    /// Holds one tag and the views built for it. The shared binding helper works with it through
    /// IUIBinding, and BoundItem maps straight to the tag.
    /// </summary>
    private class Binding :
        IUIBinding
    {
        public TagReference TagReference;
        /// <summary>
        /// The blacklist and delete buttons are the adapter's shared instances, set only while this
        /// row shows them.
        /// </summary>
        public Button BlacklistView;
        public Button? DeleteView;
        public Button TextView;
        public TextView PlaceholderView;
        public LinearLayout Layout;
        public GradientDrawable BlacklistDrawable;
        public GradientDrawable TextDrawable;
        public GradientDrawable DeleteDrawable;
        public ObservableObject BoundItem
        {
            get => TagReference;
            set => TagReference = (TagReference)value;
        }
        public bool IsBound => BoundItem is not null;
            
        /// <summary>
        /// Disposes only the views and text drawable this row created. The shared buttons and their
        /// drawables are only unreferenced, since other rows and adapters may still use them.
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
        /// True once GetView has built the views that a click or update needs: the placeholder for
        /// separators, and both the text button and the layout for other tags.
        /// </summary>
        public bool CanBeUsed()
        {
            return TagReference?.TagHighlight switch
            {
                null => false,
                TagHighlight.Separator => PlaceholderView is not null,
                _ => TextView is not null && Layout is not null
            };
        }

        /// <summary>
        /// This is not just the negation of CanBeUsed. For a normal tag with only one of Layout and
        /// TextView set, NeedsView is false and CanBeUsed is also false, so GetView returns the
        /// stored layout.
        /// </summary>
        public bool NeedsView()
        {
            return TagReference?.TagHighlight switch
            {
                null => false,
                TagHighlight.Separator => PlaceholderView is null,
                _ => Layout is null && TextView is null
            };
        }

        /// <summary>
        /// Matches the tag or any of the row's text and button views by reference; the layout and
        /// drawables are not checked.
        /// </summary>
        public bool OwnsObject(object obj)
        {
            return TagReference == obj
                || BlacklistView == obj
                || TextView == obj
                || DeleteView == obj
                || PlaceholderView == obj;
        }
    }

    #endregion
}

/*
 * Feeds an observable list of TagReference items to a RecyclerView, with one horizontal row per
 * tag. Each row has a text button, and the row can be flanked by blacklist and delete buttons.
 * Bind subscribes to the collection and replays its contents as an Add, so existing and later
 * items both go through Items_CollectionChanged. That handler hands PropertyChanged wiring to
 * BindingHelper and refreshes the list. Tag property changes reach TagReference_UpdateUI through
 * Marshaller, and OnBindViewHolder also calls that method for every listened property. The
 * blacklist and delete buttons exist once per adapter and move into whichever row shows them, and
 * clicks are mapped back to a row by searching bindings; Bind must run before the list is used.
 */
namespace BooruNav.Android.Adapters;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;
using global::Android.App;
using global::Android.Content;
using global::Android.Graphics;
using global::Android.Graphics.Drawables;
using global::Android.Text;
using global::Android.Util;
using global::Android.Views;
using global::Android.Widget;
using global::AndroidX.RecyclerView.Widget;
using Java.Lang;
using CollectionChanges = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using Object = Java.Lang.Object;

using static global::Android.Views.ViewGroup;

[global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapterV2")]
internal class ViewTagsListAdapterV2 : global::AndroidX.RecyclerView.Widget.RecyclerView.Adapter
{
    /// <summary>
    /// Handles clicks on the shared blacklist button; BoundItem is the adapter this listener was
    /// bound to through BindTo.
    /// </summary>
    [global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapterV2_BlacklistClickListener")]
    public class BlacklistClickListener : JavaSimpleBinder<ViewTagsListAdapterV2, BlacklistClickListener>, View.IOnClickListener
    {
        public BlacklistClickListener() { }
        public BlacklistClickListener(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public void OnClick(View? v)
        {
            var host = BoundItem!;
            // Several rows can still reference the one shared blacklist button, so the row is
            // chosen by also requiring that its Layout is the button's current parent.
            var binding = host.bindings.Find(x => x.BlacklistView == v && x.Layout == v?.Parent);

            if (binding is null)
                return;

            // CanExecute is checked first, so a command that refuses the tag is never executed.
            if (host.viewModel.BlacklistTagCommand.CanExecute(binding.TagReference))
                host.viewModel.BlacklistTagCommand.Execute(binding.TagReference);
        }
    }

    /// <summary>
    /// Each row gets its own instance from OnCreateViewHolder, and each text button belongs to one
    /// row only, so matching TextView alone finds the binding.
    /// </summary>
    [global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapterV2_TextClickListener")]
    public class TextClickListener : JavaSimpleBinder<ViewTagsListAdapterV2, TextClickListener>, View.IOnClickListener
    {
        public TextClickListener() { }
        public TextClickListener(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public void OnClick(View? v)
        {
            var host = BoundItem!;
            var binding = host.bindings.Find(x => x.TextView == v);

            if (binding is null)
                return;

            if (host.viewModel.SelectTagCommand.CanExecute(binding.TagReference))
                host.viewModel.SelectTagCommand.Execute(binding.TagReference);
        }
    }

    /// <summary>
    /// Same lookup as the blacklist listener, applied to the shared delete button and
    /// RemoveTagCommand.
    /// </summary>
    [global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapterV2_DeleteClickListener")]
    public class DeleteClickListener : JavaSimpleBinder<ViewTagsListAdapterV2, DeleteClickListener>, View.IOnClickListener
    {
        public DeleteClickListener() { }
        public DeleteClickListener(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public void OnClick(View? v)
        {
            var host = BoundItem!;
            var binding = host.bindings.Find(x => x.DeleteView == v && x.Layout == v?.Parent);

            if (binding is null)
                return;

            if (host.viewModel.RemoveTagCommand.CanExecute(binding.TagReference))
                host.viewModel.RemoveTagCommand.Execute(binding.TagReference);
        }
    }

    /// <summary>
    /// Row holder that keeps the row's own layout, text button and text drawable, plus references
    /// to the shared buttons and drawables while this row shows them.
    /// </summary>
    [global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Adapters.ViewTagsListAdapterV2_Binding")]
    public class Binding : global::AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder, IBinding
    {
        public DalbeNia.Booru.Models.TagReference? TagReference;
        /// <summary>
        /// Setting an object that is not a TagReference throws InvalidCastException from the
        /// explicit cast, and setting null unbinds the row.
        /// </summary>
        public ObservableObject? BoundItem { get => TagReference; set => TagReference = (TagReference?)value; }
        public bool IsBound => BoundItem is not null;

        public GradientDrawable? BlacklistDrawable { get; set; }
        public GradientDrawable TextDrawable { get; set; }
        public GradientDrawable? DeleteDrawable { get; set; }

        public Button? BlacklistView { get; set; }
        public Button? DeleteView { get; set; }
        public Button? TextView { get; set; }
        public LinearLayout? Layout { get; set; }

        public Binding(LinearLayout layout, Button TextView, GradientDrawable TextDrawable)
            : base(layout)
        { Layout = layout; this.TextView = TextView; this.TextDrawable = TextDrawable; }

        /// <summary>
        /// Only the row's own text button, layout and text drawable are disposed; the blacklist and
        /// delete buttons and their drawables are shared with other rows and caches, so they are
        /// only released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            TextView?.Dispose();
            Layout?.Dispose();
            TextDrawable?.Dispose();

            TagReference = null;
            BlacklistView = null;
            DeleteView = null;
            TextView = null;
            Layout = null;

            BlacklistDrawable = null;
            TextDrawable = null;
            DeleteDrawable = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Compares by reference against the bound tag, either shared button and the row layout.
        /// </summary>
        public bool OwnsObject(object obj) =>
            BoundItem == obj || BlacklistView == obj || DeleteView == obj || Layout == obj;
    }



    /// <summary>
    /// Needed by TagReference_PropertyChanged to marshal UI updates; it is set only between Bind
    /// and Unbind.
    /// </summary>
    Activity? activity;
    /// <summary>
    /// Used to construct every view the adapter creates.
    /// </summary>
    Context? context;
    RecyclerView? recyclerView;
    ViewTagsViewModel? viewModel;
    ObservableCollection<TagReference>? items;
    /// <summary>
    /// The single blacklist button this adapter moves between rows, also held in a shared cache
    /// under the 'blacklistView' key.
    /// </summary>
    Button? blacklistView;
    Button? deleteView;

    /// <summary>
    /// Every holder from OnCreateViewHolder, searched linearly by the click listeners and by
    /// TagReference_PropertyChanged to map a view or tag back to its row.
    /// </summary>
    List<Binding> bindings = new();

    public ViewTagsListAdapterV2(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer)
        : base(javaReference, transfer) { }

    public ViewTagsListAdapterV2()
        : base() { }

    /// <summary>
    /// Must run before the RecyclerView queries ItemCount, since ItemCount dereferences items.
    /// </summary>
    public void Bind(Activity activity, Context context, RecyclerView recyclerView, ObservableCollection<TagReference> items, ViewTagsViewModel viewModel)
    {
        this.activity = activity;
        this.context = context;
        this.recyclerView = recyclerView;
        this.items = items;
        this.viewModel = viewModel;

        items.CollectionChanged += Items_CollectionChanged;
        // Replaying the existing items as one Add event lets the handler that serves later changes
        // also process items already in the collection, and it triggers the first refresh.
        Items_CollectionChanged(null, new CollectionChanges(System.Collections.Specialized.NotifyCollectionChangedAction.Add, (System.Collections.IList)items));
    }

    public void Unbind()
    {
        // Skipped when the adapter was never bound, so a second Unbind, such as the one from
        // Dispose after an explicit Unbind, only clears the fields.
        if (items is not null)
        {
            foreach (var b in bindings)
                b.Dispose();

            // The handler is detached first, and then every current item is passed through the
            // same handler as a Remove event before the references are dropped.
            items.CollectionChanged -= Items_CollectionChanged;
            Items_CollectionChanged(null, new CollectionChanges(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, (System.Collections.IList)items));
        }

        this.activity = null;
        this.context = null;
        this.recyclerView = null;
        this.items = null;
        this.viewModel = null;
    }

    protected override void Dispose(bool disposing)
    {
        Unbind();

        // The shared 'blacklistView' entry is overwritten with null before the button it held is
        // disposed, so the cache lookup in GetBlacklistButton is not handed this button.
        if (this.blacklistView != null)
            ElementCacheDict<string, Button>.StoreSharedElement("blacklistView", null);

        this.blacklistView?.Dispose();

        if (this.deleteView != null)
            ElementCacheDict<string, Button>.StoreSharedElement("deleteView", null);

        this.deleteView?.Dispose();

        base.Dispose(disposing);
    }

    /// <summary>
    /// Handles real collection changes as well as the synthetic Add and Remove events from Bind and
    /// Unbind.
    /// </summary>
    void Items_CollectionChanged(object? sender, CollectionChanges e)
    {
        BindingHelper.AddPropertyChangedEventHandlersFor<DalbeNia.Booru.Models.TagReference>(e, TagReference_PropertyChanged);

        try
        {
            // Any exception from the refresh is caught and discarded, so the collection change
            // still completes for whoever raised it.
            NotifyDataSetChanged();
        }
        catch (System.Exception) { }
    }

    void TagReference_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The sender is cast to TagReference, and rows whose holder reports NoPosition are
        // skipped; Find returns the first match, so only one row is updated.
        var binding = bindings.Find(x => x.TagReference == (TagReference)sender! && x.AdapterPosition != RecyclerView.NoPosition);

        if (binding is not null)
        {
            // The view change is queued through Marshaller together with the activity rather than
            // applied inside this handler.
            Marshaller.MarshalTask(
                () => TagReference_UpdateUI(binding, e.PropertyName),
                this.activity!);
        }
    }

    void TagReference_UpdateUI(Binding binding, string? propertyName)
    {
        // Property names outside these cases are ignored; OnBindViewHolder passes every entry of
        // listeningTagReferenceProperties through here.
        switch (propertyName)
        {
            case nameof(TagReference.CompositeText):
                binding.TextView!.Text = binding.TagReference!.CompositeText;
                break;
            case nameof(TagReference.FontWeight):
                // A weight of 1 selects normal and 2 selects bold; any other value leaves the
                // current typeface style.
                if (binding.TagReference!.FontWeight == 1)
                    binding.TextView!.SetTypeface(binding.TextView!.Typeface, TypefaceStyle.Normal);
                else if (binding.TagReference!.FontWeight == 2)
                    binding.TextView!.SetTypeface(binding.TextView!.Typeface, TypefaceStyle.Bold);
                break;
            case nameof(TagReference.ButtonsAreVisible):
                if (binding.TagReference!.ButtonsAreVisible)
                {
                    // GetBlacklistButton and GetDeleteButton return the same instances every time,
                    // so showing the buttons on this row takes them away from any row that held
                    // them.
                    binding.BlacklistView = GetBlacklistButton();
                    // Button drawables come from a cache keyed by color, thickness and border
                    // color, so rows with equal values share one drawable instance.
                    binding.BlacklistDrawable = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, isButton: true);
                    binding.BlacklistView.Background = binding.BlacklistDrawable;

                    binding.DeleteView = GetDeleteButton();
                    binding.DeleteDrawable = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, isButton: true);
                    binding.DeleteView.Background = binding.DeleteDrawable;

                    // A view can have only one parent, so each shared button is detached from its
                    // previous row before being added here; that parent is cast to LinearLayout.
                    if (binding.BlacklistView.Parent is not null)
                        ((LinearLayout)binding.BlacklistView.Parent!).RemoveView(binding.BlacklistView);
                    if (binding.DeleteView.Parent is not null)
                        ((LinearLayout)binding.DeleteView.Parent!).RemoveView(binding.DeleteView);

                    // Index 0 puts the blacklist button before the text button, and the unindexed
                    // add puts delete after it, giving the order blacklist, text, delete.
                    binding.Layout!.AddView(binding.BlacklistView, 0);
                    binding.Layout!.AddView(binding.DeleteView);
                }
                else
                {
                    // A button is removed only if it is still in this row; if another row has
                    // since taken the shared button, it stays there.
                    if (binding.BlacklistView?.Parent is not null && binding.BlacklistView.Parent == binding.Layout)
                        ((LinearLayout)binding.BlacklistView.Parent!).RemoveView(binding.BlacklistView);
                    if (binding.DeleteView?.Parent is not null && binding.DeleteView.Parent == binding.Layout)
                        ((LinearLayout)binding.DeleteView.Parent!).RemoveView(binding.DeleteView);

                    // Clearing the references keeps this row out of OwnsObject and other reference
                    // lookups for the shared buttons.
                    binding.BlacklistView = binding.DeleteView = null;
                    binding.BlacklistDrawable = binding.DeleteDrawable = null;
                }
                break;
            // The background is replaced with a fresh lookup rather than recolored, because the
            // cached drawable may be shared by other rows.
            case nameof(TagReference.BlacklistBrush):
                if (binding.BlacklistView != null)
                    binding.BlacklistView!.Background = GetDrawable(binding.TagReference!.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, isButton: true);
                break;
            case nameof(TagReference.TextBrush):
                // The text drawable belongs to this row alone (created with isButton false), so
                // mutating it in place affects no other row.
                binding.TextDrawable.SetColor(binding.TagReference!.TextColor);
                break;
            case nameof(TagReference.DeleteBrush):
                if (binding.DeleteView != null)
                    binding.DeleteView.Background = GetDrawable(binding.TagReference!.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, isButton: true);
                break;
            // Both border properties rebuild the button backgrounds and restroke the row's own
            // text drawable with the current thickness and color.
            case nameof(TagReference.BorderBrush):
            case nameof(TagReference.BorderThickness):
                if (binding.BlacklistView != null)
                    binding.BlacklistView!.Background = GetDrawable(binding.TagReference!.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, isButton: true);
                binding.TextDrawable.SetStroke(binding.TagReference!.BorderThickness, binding.TagReference.BorderColor);
                if (binding.DeleteView != null)
                    binding.DeleteView.Background = GetDrawable(binding.TagReference!.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, isButton: true);
                break;
        }
    }

    /// <summary>
    /// Valid only while the adapter is bound, because items is null before Bind and after Unbind.
    /// </summary>
    public override int ItemCount => items!.Count;

    public override void OnBindViewHolder(global::AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
    {
        var binding = (Binding)holder;
        // Recycled holders receive the new tag here, and replaying every listened property
        // overwrites what the previous tag left on the row, including button visibility.
        binding.BoundItem = items![position];

        foreach (var p in listeningTagReferenceProperties)
            TagReference_UpdateUI(binding, p);
    }

    /// <summary>
    /// Lazily resolves the adapter's blacklist button by checking its own field first, then the
    /// shared cache, and builds a new button only if both are empty.
    /// </summary>
    public Button GetBlacklistButton()
    {
        this.blacklistView = this.blacklistView ?? ElementCacheDict<string, Button>.GetSharedElement("blacklistView");
        if (this.blacklistView is null)
        {
            this.blacklistView = new Button(this.context!);
            var layoutParams = GetTagButtonLayoutParams(this.blacklistView);
            this.blacklistView!.LayoutParameters = layoutParams;
            this.blacklistView!.SetPadding(0, 0, 0, 0);
            // Transparent fill with a 2-pixel gray stroke from GetTextDrawable;
            // TagReference_UpdateUI later replaces it with a color drawable.
            this.blacklistView!.Background = GetTextDrawable(isButton: true);
            this.blacklistView!.SetTextColor(Color.White);
            this.blacklistView!.SetTextSize(ComplexUnitType.Sp, 15);
            this.blacklistView!.Text = "-";

            // One shared BlacklistClickListener is kept in ElementCache and bound to this adapter;
            // the handler resolves the row from the clicked view.
            this.blacklistView!.SetOnClickListener((ElementCache<BlacklistClickListener>.GetSharedElement() ?? ElementCache<BlacklistClickListener>.StoreSharedElement(new BlacklistClickListener()))?.BindTo(this));
            // Stored under 'blacklistView', where the lookup at the top of this method finds it.
            ElementCacheDict<string, Button>.StoreSharedElement("blacklistView", this.blacklistView);
        }
        return this.blacklistView!;
    }

    /// <summary>
    /// Same lazy scheme as GetBlacklistButton, for the 'X' delete button and the 'deleteView' cache
    /// key.
    /// </summary>
    public Button GetDeleteButton()
    {
        this.deleteView = this.deleteView ?? ElementCacheDict<string, Button>.GetSharedElement("deleteView");
        if (this.deleteView is null)
        {
            this.deleteView = new Button(this.context!);
            var layoutParams = GetTagButtonLayoutParams(this.deleteView);
            this.deleteView!.LayoutParameters = layoutParams;
            this.deleteView!.SetPadding(0, 0, 0, 0);
            this.deleteView!.Background = GetTextDrawable(isButton: true);
            this.deleteView!.SetTextColor(Color.White);
            this.deleteView!.SetTextSize(ComplexUnitType.Sp, 15);
            this.deleteView!.Text = "X";

            this.deleteView!.SetOnClickListener((ElementCache<DeleteClickListener>.GetSharedElement() ?? ElementCache<DeleteClickListener>.StoreSharedElement(new DeleteClickListener()))?.BindTo(this));
            ElementCacheDict<string, Button>.StoreSharedElement("deleteView", this.deleteView);
        }
        return this.deleteView!;
    }

    /// <summary>
    /// Layout params are built once and cached, so every button shares the instance created from
    /// the first button's MinHeight.
    /// </summary>
    public LinearLayout.LayoutParams GetTagButtonLayoutParams(Button tagButton)
    {
        var tagButtonLayoutParameters = ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("tagButtonLayoutParams");
        if (tagButtonLayoutParameters is null)
        {
            // Width equals the button's MinHeight in pixels, and a height of -1 is MATCH_PARENT,
            // so the button fills the row's height.
            tagButtonLayoutParameters = new(tagButton.MinHeight, -1)
            {
                Gravity = global::Android.Views.GravityFlags.NoGravity,
                Weight = 1f
            };
            // A -1 left margin pulls the button one pixel over its left neighbour.
            tagButtonLayoutParameters.SetMargins(-1, 0, 0, 0);

            ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("tagButtonLayoutParams", tagButtonLayoutParameters);
        }

        return tagButtonLayoutParameters;
    }

    public GradientDrawable GetDrawable(Color color, int borderThickness, Color borderColor, bool isButton = false)
    {
        GradientDrawable? drawable = null;

        // Only button drawables are cached, one shared instance per key tuple:
        // GetTextDrawable(true) called twice returns the same object, while GetTextDrawable(false)
        // builds a new one on each call.
        if (isButton)
            drawable = ElementCacheDict<(string Key, Color Color, int BorderThickness, Color BorderColor), GradientDrawable>.GetSharedElement(("TextDrawable", color, borderThickness, borderColor));

        if (drawable is null)
        {
            drawable = new GradientDrawable();
            drawable.SetColor(color);
            drawable.SetStroke(borderThickness, borderColor);

            if (isButton)
                ElementCacheDict<(string Key, Color Color, int BorderThickness, Color BorderColor), GradientDrawable>.StoreSharedElement(("TextDrawable", color, borderThickness, borderColor), drawable);
        }

        return drawable;
    }

    public GradientDrawable GetTextDrawable(bool isButton = false)
    {
        // Argb(0, 0, 0, 0) is a fully transparent fill, and the stroke is 2 pixels of gray.
        return GetDrawable(Color.Argb(0, 0, 0, 0), 2, Color.Gray, isButton);
    }

    /// <summary>
    /// Properties replayed on bind. FontWeight is in the list too, so a recycled row takes the new
    /// tag's weight.
    /// </summary>
    static readonly string[] listeningTagReferenceProperties = new[] { nameof(TagReference.CompositeText), nameof(TagReference.FontWeight), nameof(TagReference.ButtonsAreVisible), nameof(TagReference.BlacklistBrush), nameof(TagReference.TextBrush), nameof(TagReference.DeleteBrush), nameof(TagReference.BorderBrush), nameof(TagReference.BorderThickness) };

    public override global::AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(global::Android.Views.ViewGroup parent, int viewType)
    {
        // Row container whose WrapContent layout params are one cached instance shared by all
        // rows.
        var cellLayout = new LinearLayout(context!)
        {
            LayoutParameters = ElementCacheDict<string, AbsListView.LayoutParams>.GetSharedElement("tagLayout.LayoutParameters") ??
            ElementCacheDict<string, AbsListView.LayoutParams>.StoreSharedElement("tagLayout.LayoutParameters", new AbsListView.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)),
        };
        // Adds 10 pixels of padding above and below, and the horizontal orientation lines the
        // buttons up beside the text.
        cellLayout.SetPadding(0, 10, 0, 10);
        cellLayout.Orientation = global::Android.Widget.Orientation.Horizontal;

        var TextDrawable = GetTextDrawable(isButton: false);

        var TextView = new Button(context!);
        // Unlimited lines and no ellipsizing let long tag text wrap instead of being cut off.
        TextView.SetMaxLines(int.MaxValue);
        TextView.Ellipsize = null;
        var textLayoutParameters = ElementCacheDict<string, LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");
        if (textLayoutParameters is null)
        {
            // A weight of 1000 against the buttons' weight of 1 gives the text nearly all spare
            // width: with 1002 spare pixels, the text gets 1000 and each button gets 1.
            textLayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
            {
                Gravity = global::Android.Views.GravityFlags.NoGravity,
                Weight = 1000f
            };

            // Negative side margins overlap the text button by one pixel with each neighbour.
            textLayoutParameters.SetMargins(-1, 0, -1, 0);

            ElementCacheDict<string, LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textLayoutParameters);
        }
        TextView.LayoutParameters = textLayoutParameters;

        // Horizontal padding is half the button's minimum height on each side.
        TextView.SetPadding(TextView.MinHeight / 2, 0, TextView.MinHeight / 2, 0);
        TextView.SetMinHeight(TextView.MinHeight);
        TextView.Background = TextDrawable;
        TextView.SetTextColor(Color.White);
        TextView.SetTextSize(ComplexUnitType.Sp, 15);
        cellLayout.AddView(TextView);
        // Unlike the listeners for the shared buttons, each text button gets its own
        // TextClickListener bound to this adapter.
        TextView.SetOnClickListener(new TextClickListener()?.BindTo(this));

        Binding binding = new(cellLayout, TextView, TextDrawable);

        // Registered here so the click and property handlers can find this row later.
        bindings.Add(binding);
        return binding;
    }
}

/*
 * Shows the news list in a RecyclerView whose rows are built entirely in code instead of being
 * inflated from a layout. BindTo hands the view model's item collection to a collection binder,
 * which keeps the adapter in step with the collection. Each row holder subscribes to its item and
 * fills its views from property-change events. Binding a holder replays a fixed set of property
 * names, so a new or recycled row is filled completely before any real change arrives. Unbinding
 * or disposing clears every reference; after that the adapter reports no items and builds only
 * empty rows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;

using Bumptech.Glide;

using DalbeNia.Emvvm.Bindings;
using DalbeNia.Emvvm.CollectionBinders;

using Microsoft.Maui.ApplicationModel;

using BooruNav.Android.Binders;
using BooruNav.Android.Views;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;

namespace BooruNav.Android.Adapters
{
    /// <summary>
    /// The news list: one row per news item (title, date, text, an optional picture and an
    /// optional sign-off with its author's picture), tinted while unread. Rows are built in code.
    /// A tap on a row with a link opens it in the browser.
    /// </summary>
    internal class NewsItemAdapter : RecyclerView.Adapter, IDisposable
    {
        /// <summary>
        /// The tracked collection, null while unbound; that makes ItemCount zero and makes
        /// GetItemId fall back to positions.
        /// </summary>
        private ObservableCollection<NewsItem> items;
        private Context context;
        private Activity activity;
        private NewsViewModel viewModel;
        private NewsViewModelBinder viewModelBinder;
        /// <summary>
        /// Created with the adapter and reused across every BindTo/Unbind cycle; only Dispose
        /// releases it.
        /// </summary>
        private CollectionBinder collectionBinder = new CollectionBinder();

        public bool IsBound { get; private set; }
        /// <summary>
        /// Set at the start of Dispose, so rows requested during teardown are built empty.
        /// </summary>
        public bool IsDisposing { get; set; }
        public override int ItemCount => items?.Count ?? 0;

        ~NewsItemAdapter()
        {
            // Clears the references and detaches the collection binder when the adapter is
            // finalized.
            Unbind();
        }

        public void BindTo(Activity activity, Context context, NewsViewModel viewModel, NewsViewModelBinder viewModelBinder)
        {
            // A different collection replaces the tracked one; the same one only refreshes the
            // references.
            if (IsBound && items != viewModel.Items) Unbind();

            this.activity = activity;
            this.context = context;
            this.viewModel = viewModel;
            this.viewModelBinder = viewModelBinder;

            // Only the first bind, or the first one after Unbind, takes the collection and hooks
            // up the collection binder; later calls with the same collection just keep the new
            // references.
            if (!IsBound)
            {
                IsBound = true;
                items = viewModel.Items;
                collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, this, items);
            }
        }

        public void Unbind()
        {
            IsBound = false;
            activity = null;
            context = null;
            viewModel = null;
            viewModelBinder = null;
            items = null;
            // The null-conditional lets Unbind run again after Dispose has released and nulled the
            // binder.
            collectionBinder?.Unbind();
        }

        protected override void Dispose(bool disposing)
        {
            IsDisposing = true;
            // Order matters: the base dispose runs first, then the references are cleared, then
            // the binder is released.
            base.Dispose(disposing);
            Unbind();
            GCHelper.DisposeAndSetNull(ref collectionBinder);
        }

        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            var binding = (NewsItemBinding)holder;
            // Holders that are not bound to an item are left as they are, and the base call is
            // skipped for them.
            if (binding.BoundItem != null)
            {
                binding.Unbind(true);
                base.OnViewRecycled(holder);
            }
        }

        /// <summary>
        /// Stable ids come from the item's Id; with no collection, or a position past its end, the
        /// position itself is used, so position 5 with three items gives 5.
        /// </summary>
        public override long GetItemId(int position) => items?.ElementAtOrDefault(position)?.Id ?? position;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var binding = (NewsItemBinding)holder;
            // A holder still attached to an earlier item is detached first, so it stops listening
            // to that item before it takes the new one.
            if (binding.BoundItem != null) OnViewRecycled(holder);
            // Past the end of the collection ElementAtOrDefault gives null, so the holder is bound
            // to no item.
            binding.BindTo(items?.ElementAtOrDefault(position));
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var context = this.context ?? parent.Context;
            var root = new LinearLayout(context) { Orientation = Orientation.Vertical };
            // While disposing or unbound, the row is a vertical layout with no child views;
            // DoItem_PropertyChanged returns early for such rows because tvTitle is null.
            if (IsDisposing || !IsBound)
                return new NewsItemBinding(activity, context, viewModel, viewModelBinder, collectionBinder, root);

            root.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            // Padding is in pixels: 24 at each side, 16 on top and none at the bottom, where the
            // separator ends the row.
            root.SetPadding(24, 16, 24, 0);
            // AddText appends as it goes, so the title, date and text come first in that order;
            // the picture, sign-off row and separator are added below them.
            var binding = new NewsItemBinding(activity, context, viewModel, viewModelBinder, collectionBinder, root)
            {
                tvTitle = AddText(root, 18),
                tvDate = AddText(root, 12),
                tvText = AddText(root, 14),
                tsivPicture = new ThreadSafeImageView(context),
                llUser = new LinearLayout(context) { Orientation = Orientation.Horizontal },
                tsivProfilePicture = new ThreadSafeImageView(context),
                vSeparator = new View(context),
            };
            binding.tsivPicture.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            root.AddView(binding.tsivPicture);
            // The author picture is a fixed 64 by 64 pixel square at the start of the horizontal
            // sign-off row, with the regards text after it.
            binding.tsivProfilePicture.LayoutParameters = new LinearLayout.LayoutParams(64, 64);
            binding.llUser.AddView(binding.tsivProfilePicture);
            binding.tvRegards = AddText(binding.llUser, 14);
            root.AddView(binding.llUser);
            // The separator is a full-width line two pixels high; its colour is set per item.
            binding.vSeparator.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 2);
            root.AddView(binding.vSeparator);
            return binding;
        }

        private static TextView AddText(LinearLayout parent, float size)
        {
            // The text view takes the parent's context, the given size in scaled pixels and the
            // theme's text colour, and becomes the parent's last child.
            var textView = new TextView(parent.Context);
            textView.TextSize = size;
            textView.SetTextColor(ThemeManager.CurrentTheme.LoadingTextColor);
            parent.AddView(textView);
            return textView;
        }

        /// <summary>
        /// Built once and shared by all rows; DoBind raises these names so each view is filled from
        /// the newly bound item, and the Id entry sets the row colours.
        /// </summary>
        private static readonly PropertyChangedEventArgs[] listeningNewsItemProperties = new string[]
        {
            nameof(NewsItem.Title),
            nameof(NewsItem.Text),
            nameof(NewsItem.Date),
            nameof(NewsItem.ImagePictureUrl),
            nameof(NewsItem.Regards),
            nameof(NewsItem.Id),
        }.Select(x => new PropertyChangedEventArgs(x)).ToArray();

        /// <summary>
        /// Fixes the type arguments of the generic collection binder for this adapter and adds no
        /// behaviour.
        /// </summary>
        private class CollectionBinder : RecyclerViewCollectionBinder<NewsViewModel, NewsViewModelBinder, NewsItem, NewsItemBinding>
        {
        }

        private class NewsItemBinding : RecyclerViewItemBinding<NewsViewModel, NewsViewModelBinder, CollectionBinder, NewsItem, LinearLayout>
        {
            /// <summary>
            /// These are set only by OnCreateViewHolder and stay null in empty rows.
            /// </summary>
            internal TextView tvTitle;
            internal TextView tvDate;
            internal TextView tvText;
            internal ThreadSafeImageView tsivPicture;
            internal LinearLayout llUser;
            internal ThreadSafeImageView tsivProfilePicture;
            internal TextView tvRegards;
            internal View vSeparator;

            internal NewsItemBinding(Activity activity, Context context, NewsViewModel viewModel, NewsViewModelBinder viewModelBinder, CollectionBinder collectionBinder, LinearLayout rootLayout)
                : base(activity, context, viewModel, viewModelBinder, collectionBinder, rootLayout)
            {
            }

            protected override void Dispose(bool isDisposing)
            {
                // The base binding is disposed first; then each child view is disposed and its
                // field set to null.
                base.Dispose(isDisposing);
                GCHelper.DisposeAndSetNull(ref tvTitle);
                GCHelper.DisposeAndSetNull(ref tvDate);
                GCHelper.DisposeAndSetNull(ref tvText);
                GCHelper.DisposeAndSetNull(ref tsivPicture);
                GCHelper.DisposeAndSetNull(ref llUser);
                GCHelper.DisposeAndSetNull(ref tsivProfilePicture);
                GCHelper.DisposeAndSetNull(ref tvRegards);
                GCHelper.DisposeAndSetNull(ref vSeparator);
            }

            protected override void DoBind(bool wasAlreadyBound)
            {
                // Every listened property goes through DoItem_PropertyChanged, so a recycled row
                // keeps nothing from its previous item.
                ForcePropertyChanged(listeningNewsItemProperties, false);
                // The click handler is attached only on a first bind, so rebinding never adds a
                // second handler.
                if (!wasAlreadyBound) RootLayout.Click += RootLayout_Click;
            }

            protected override void DoUnbind(bool willRebind)
            {
                // When the holder will be rebound, the handler stays attached, which matches
                // DoBind skipping it in that case.
                if (!willRebind) RootLayout.Click -= RootLayout_Click;
                // Clearing cancels pending Glide loads, so a late picture for the old item cannot
                // land in a reused row.
                if (tsivPicture != null) Glide.With(tsivPicture).Clear(tsivPicture);
                if (tsivProfilePicture != null) Glide.With(tsivProfilePicture).Clear(tsivProfilePicture);
            }

            protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (tvTitle == null) return;
                switch (e.PropertyName)
                {
                    case nameof(NewsItem.Title):
                        tvTitle.Text = BoundItem.Title;
                        break;
                    case nameof(NewsItem.Text):
                        tvText.Text = BoundItem.Text;
                        break;
                    case nameof(NewsItem.Date):
                        // The date is shown in local time with invariant-culture formatting: the
                        // day without a leading zero, the full English month name and a four-digit
                        // year.
                        tvDate.Text = BoundItem.Date.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case nameof(NewsItem.ImagePictureUrl):
                        // Gone instead of invisible, so a row without a picture takes no space for
                        // it; the view loads the thumbnail URL, not the full picture.
                        tsivPicture.Visibility = BoundItem.HasPicture ? ViewStates.Visible : ViewStates.Gone;
                        if (BoundItem.HasPicture) Glide.With(tsivPicture).Load(BoundItem.ThumbnailPictureUrl).Into(tsivPicture);
                        break;
                    case nameof(NewsItem.Regards):
                        llUser.Visibility = BoundItem.HasUser ? ViewStates.Visible : ViewStates.Gone;
                        // The regards text is set even when the row is hidden, but the author
                        // picture is loaded only when HasUser is true.
                        tvRegards.Text = BoundItem.Regards;
                        if (BoundItem.HasUser) Glide.With(tsivProfilePicture).Load(BoundItem.ProfilePictureUrl).Into(tsivProfilePicture);
                        break;
                    case nameof(NewsItem.Id):
                        // Unread rows are tinted; the colours follow the read position.
                        RootLayout.SetBackgroundColor(BoundItem.BackgroundColor);
                        vSeparator.SetBackgroundColor(BoundItem.SeparatorColor);
                        break;
                }
            }

            private void RootLayout_Click(object sender, EventArgs e)
            {
                var link = BoundItem?.LinkURL;
                // Nothing happens when there is no bound item or the link is blank; the browser
                // call is not awaited, so the handler returns at once.
                if (!string.IsNullOrWhiteSpace(link))
                    Browser.OpenAsync(link).ConfigureAwait(false);
            }
        }
    }
}

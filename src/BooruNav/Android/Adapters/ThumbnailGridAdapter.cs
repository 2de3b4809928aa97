using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;

using Bumptech.Glide;

using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Services;

using BooruNav.Android.Views;
using BooruNav.Enums;
using BooruNav.Services;
using BooruNav.ViewModels;

namespace BooruNav.Android.Adapters;

/// <summary>
/// The thumbnail grid of a gallery: one cell per post (the thumbnail, the checkered backing and
/// the batch-mode shadow), and, while the gallery groups by date, a full-width header before each
/// group. A tap opens the post, or toggles its selection in batch mode.
/// </summary>
internal class ThumbnailGridAdapter<TViewModel> : RecyclerView.Adapter where TViewModel : GalleryViewModel
{
    private const int ThumbnailViewType = 0;
    private const int HeaderViewType = 1;

    private Activity activity;
    private Context context;
    private TViewModel viewModel;
    private GridLayoutManager gridLayoutManager;
    private IList source;
    /// <summary>
    /// The UI thread's copy of the source. The source changes on other threads, so the grid reads
    /// only this copy and learns each change when it is applied here, keeping count and
    /// notifications in step.
    /// </summary>
    private readonly List<object> items = new List<object>();
    private bool sizesRequireCalculation = true;

    public bool IsBound { get; private set; }
    public override int ItemCount => items.Count;

    /// <summary>
    /// Shows the view model's items, or its ungrouped list of items and group headers while it
    /// groups.
    /// </summary>
    public void BindTo(Activity activity, Context context, TViewModel viewModel, GridLayoutManager gridLayoutManager)
    {
        if (IsBound) Unbind();

        this.activity = activity;
        this.context = context;
        this.viewModel = viewModel;
        this.gridLayoutManager = gridLayoutManager;
        source = viewModel.IsGrouping ? viewModel.UngroupedItems : viewModel.Items;
        ((INotifyCollectionChanged)source).CollectionChanged += Source_CollectionChanged;
        lock (source)
            items.AddRange(source.Cast<object>());
        if (viewModel.IsGrouping)
            gridLayoutManager.SetSpanSizeLookup(new HeaderSpanSizeLookup(this));
        IsBound = true;
        NotifyDataSetChanged();
    }

    public void Unbind()
    {
        IsBound = false;
        if (source != null)
            ((INotifyCollectionChanged)source).CollectionChanged -= Source_CollectionChanged;
        source = null;
        items.Clear();
        activity = null;
        context = null;
        viewModel = null;
        gridLayoutManager = null;
    }

    protected override void Dispose(bool disposing)
    {
        Unbind();
        base.Dispose(disposing);
    }

    private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        var changedSource = sender as IList;
        Marshaller.MarshalTask(() => ApplyChange(changedSource, e), activity);
    }

    /// <summary>
    /// Adds and removes at a known place are applied as ranges when they bring the copy to the
    /// source's count; otherwise (a reset, or changes that overtook this one) the copy is reloaded.
    /// </summary>
    private void ApplyChange(IList changedSource, NotifyCollectionChangedEventArgs e)
    {
        if (!IsBound || changedSource != source) return;

        int sourceCount;
        lock (source)
            sourceCount = source.Count;

        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null
            && items.Count + e.NewItems.Count == sourceCount)
        {
            int index = e.NewStartingIndex < 0 || e.NewStartingIndex > items.Count ? items.Count : e.NewStartingIndex;
            items.InsertRange(index, e.NewItems.Cast<object>());
            NotifyItemRangeInserted(index, e.NewItems.Count);
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null
            && e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= items.Count
            && items.Count - e.OldItems.Count == sourceCount)
        {
            items.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
            NotifyItemRangeRemoved(e.OldStartingIndex, e.OldItems.Count);
        }
        else
        {
            items.Clear();
            lock (source)
                items.AddRange(source.Cast<object>());
            NotifyDataSetChanged();
        }
        if (sizesRequireCalculation) EnsureSizesAreUpdated();
    }

    /// <summary>
    /// Marks the cell sizes stale, for a change of columns or of the grid's size.
    /// </summary>
    internal void RequestCalculatingNewSizes()
    {
        sizesRequireCalculation = true;
    }

    /// <summary>
    /// Recomputes the cell size once after it was marked stale: the first item pushes the shared
    /// thumbnail size, every item re-announces its layout, and the grid lays out again.
    /// </summary>
    internal void EnsureSizesAreUpdated()
    {
        if (!sizesRequireCalculation || !IsBound) return;
        var imageDataItems = items.OfType<ImageDataItem>().ToList();
        if (imageDataItems.Count == 0) return;

        sizesRequireCalculation = false;
        for (int i = 0; i < imageDataItems.Count; i++)
            imageDataItems[i].UpdateSizesToOrientation(i == 0);
        NotifyDataSetChanged();
    }

    public override int GetItemViewType(int position) => items.ElementAtOrDefault(position) is ImageDataItemGroup ? HeaderViewType : ThumbnailViewType;

    /// <summary>
    /// Posts keep their post id; headers take negative ids from their order, so ids stay unique.
    /// </summary>
    public override long GetItemId(int position)
    {
        switch (items.ElementAtOrDefault(position))
        {
            case ImageDataItem idi:
                return idi.PostId;
            case ImageDataItemGroup group:
                return -1 - group.Order;
            default:
                return long.MinValue;
        }
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        var context = this.context ?? parent.Context;
        if (viewType == HeaderViewType)
        {
            var header = new TextView(context);
            header.SetTextColor(ThemeManager.CurrentTheme.LoadingTextColor);
            header.Gravity = GravityFlags.CenterVertical;
            header.SetPadding(16, 0, 16, 0);
            return new HeaderHolder(header);
        }

        var root = new FrameLayout(context);
        var image = new ThreadSafeImageView(context);
        image.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        root.AddView(image);
        var shadow = new View(context);
        shadow.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        root.AddView(shadow);
        return new ThumbnailHolder(this, root, image, shadow);
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
    {
        var item = items.ElementAtOrDefault(position);
        switch (holder)
        {
            case HeaderHolder header when item is ImageDataItemGroup group:
                header.Text.Text = group.DateLabel;
                header.Text.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, group.HeaderHeight);
                break;
            case ThumbnailHolder thumbnail:
                thumbnail.BindTo(item as ImageDataItem);
                break;
        }
    }

    public override void OnViewRecycled(Java.Lang.Object holder)
    {
        (holder as ThumbnailHolder)?.Unbind();
        base.OnViewRecycled(holder);
    }

    /// <summary>
    /// In batch mode a tap toggles the post's selection; otherwise it opens the post on this
    /// gallery's items.
    /// </summary>
    private void OnThumbnailTapped(ImageDataItem item)
    {
        if (!IsBound || item == null) return;

        if (State.ApplicationEngine?.ApplicationMode == ApplicationMode.BatchDownloadMode)
        {
            viewModel.QueueToggleSelectionFor(item);
            return;
        }

        var navigationContext = viewModel.NavigationContext;
        var activity = this.activity;
        DalbeNia.Emvvm.State.TryActivateAndAddToStack<PostViewModel>(newViewModel =>
        {
            var intent = new Intent(activity, typeof(PostActivity));
            intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
            activity.StartActivity(intent);
            return true;
        }, null, (newViewModel, onSuccess, onFailure) =>
            newViewModel.Activate(navigationContext.Clone(selectedItem: item), onSuccess, onFailure));
    }

    /// <summary>
    /// Headers span the whole row; posts take one column each.
    /// </summary>
    private class HeaderSpanSizeLookup : GridLayoutManager.SpanSizeLookup
    {
        private readonly ThumbnailGridAdapter<TViewModel> adapter;

        internal HeaderSpanSizeLookup(ThumbnailGridAdapter<TViewModel> adapter)
        {
            this.adapter = adapter;
        }

        public override int GetSpanSize(int position) =>
            adapter.GetItemViewType(position) == HeaderViewType ? adapter.gridLayoutManager?.SpanCount ?? 1 : 1;
    }

    private class HeaderHolder : RecyclerView.ViewHolder
    {
        internal TextView Text { get; }

        internal HeaderHolder(TextView text) : base(text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// One cell. It follows its post's brushes and margins and its thumbnail's bitmap; those
    /// change on other threads, so every view update is marshalled and dropped if the cell was
    /// rebound meanwhile.
    /// </summary>
    private class ThumbnailHolder : RecyclerView.ViewHolder
    {
        private readonly ThumbnailGridAdapter<TViewModel> adapter;
        private readonly FrameLayout root;
        private readonly ThreadSafeImageView image;
        private readonly View shadow;
        private ImageDataItem item;
        private BasicImageData thumbnail;

        internal ThumbnailHolder(ThumbnailGridAdapter<TViewModel> adapter, FrameLayout root, ThreadSafeImageView image, View shadow) : base(root)
        {
            this.adapter = adapter;
            this.root = root;
            this.image = image;
            this.shadow = shadow;
            root.Click += Root_Click;
        }

        internal void BindTo(ImageDataItem newItem)
        {
            if (item != null) Unbind();
            item = newItem;
            if (item == null) return;

            thumbnail = item.Thumbnail;
            item.PropertyChanged += Item_PropertyChanged;
            if (thumbnail != null)
            {
                thumbnail.PropertyChanged += Thumbnail_PropertyChanged;
                // The first cell laid out before any size was pushed gives the shared size.
                if (BasicImageData.StaticBroadcastDisplayHeight == 0) thumbnail.UpdateSizes();
            }
            ApplyLayout();
            ApplyBrushes();
            ShowThumbnail(nameof(BasicImageData.BitmapEnabled));
            ShowThumbnail(nameof(BasicImageData.Bitmap));
        }

        internal void Unbind()
        {
            if (item == null) return;
            item.PropertyChanged -= Item_PropertyChanged;
            if (thumbnail != null)
            {
                thumbnail.PropertyChanged -= Thumbnail_PropertyChanged;
                if (thumbnail.DisplayHandler == DisplayHandler.Glide) Glide.With(image).Clear(image);
            }
            image.SetImageBitmap(null);
            item = null;
            thumbnail = null;
        }

        /// <summary>
        /// The cell takes the shared thumbnail height; its margin flags decide on which sides half
        /// of the spacing between items is left.
        /// </summary>
        private void ApplyLayout()
        {
            int height = (int)(thumbnail?.DisplayHeight ?? BasicImageData.StaticBroadcastDisplayHeight);
            root.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, Math.Max(1, height));
            int half = (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.MarginBetweenItems ?? 0) / 2;
            var flags = item.MarginFlags;
            root.SetPadding(flags.Left ? half : 0, flags.Up ? half : 0, flags.Right ? half : 0, flags.Down ? half : 0);
        }

        private void ApplyBrushes()
        {
            root.SetBackgroundColor(item.BackBrush);
            shadow.SetBackgroundColor(item.FrontBrush);
        }

        /// <summary>
        /// As in the downloads list: the app's own decoder delivers a bitmap, Glide loads into the
        /// view while the bitmap is enabled.
        /// </summary>
        private void ShowThumbnail(string propertyName)
        {
            if (thumbnail == null) return;
            switch (thumbnail.DisplayHandler)
            {
                case DisplayHandler.BooruNav when propertyName == nameof(BasicImageData.Bitmap):
                    image.SetImageBitmap(thumbnail.BitmapEnabled ? thumbnail.Bitmap : null);
                    break;
                case DisplayHandler.Glide when propertyName == nameof(BasicImageData.BitmapEnabled):
                    if (thumbnail.BitmapEnabled)
                        State.BooruAPIHandler?.GetGlideImageRequestTo(thumbnail, Glide.With(image)).Into(image);
                    else
                        Glide.With(image).Clear(image);
                    break;
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var boundItem = item;
            Marshaller.MarshalTask(() =>
            {
                if (item != boundItem || item == null) return;
                switch (e.PropertyName)
                {
                    case nameof(ImageDataItem.BackBrush):
                    case nameof(ImageDataItem.FrontBrush):
                        ApplyBrushes();
                        break;
                    case nameof(ImageDataItem.MarginFlags):
                    case nameof(ImageDataItem.BackHighlight):
                        ApplyLayout();
                        ApplyBrushes();
                        break;
                    case nameof(ImageDataItem.Thumbnail):
                        BindTo(boundItem);
                        break;
                }
            }, adapter.activity);
        }

        private void Thumbnail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(BasicImageData.Bitmap) && e.PropertyName != nameof(BasicImageData.BitmapEnabled)) return;
            var boundThumbnail = thumbnail;
            Marshaller.MarshalTask(() =>
            {
                if (thumbnail == boundThumbnail) ShowThumbnail(e.PropertyName);
            }, adapter.activity);
        }

        private void Root_Click(object sender, EventArgs e)
        {
            adapter.OnThumbnailTapped(item);
        }
    }
}

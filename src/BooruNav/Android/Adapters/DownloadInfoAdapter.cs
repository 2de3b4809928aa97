/*
 * A RecyclerView adapter that shows the download list from DownloadsViewModel.Items, with one row
 * holder per inflated layout, each bound to a DownloadInfo. BindTo must run before rows are
 * created: it stores the activity, context and view model, and hands the collection to a
 * CollectionBinder that every row holder also receives. Each row binding copies DownloadInfo
 * property changes onto its widgets and sends clicks to view-model commands or to navigation. A
 * nested ThumbnailBinding follows the row item's thumbnail image data and draws it either through
 * Glide or by setting a bitmap directly, depending on its display handler. Unbind and Dispose
 * clear these references so a later BindTo can switch to another collection.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Bumptech.Glide;
using DalbeNia.Booru.APIs;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Attributes;
using BooruNav.Android.Binders;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Bindings;
using BooruNav.Enums;
using DalbeNia.Emvvm.CollectionBinders;
using DalbeNia.Emvvm.Utils;
using BooruNav.Models;
using System.Collections.ObjectModel;
using BooruNav.Services;
using BooruNav.Helpers;

namespace BooruNav.Android.Adapters;

internal class DownloadInfoAdapter : RecyclerView.Adapter
{
    /// <summary>
    /// Same reference as viewModel.Items at bind time and null while unbound, so ItemCount reports
    /// 0 until BindTo runs.
    /// </summary>
    private ObservableCollection<DownloadInfo> items;
    private Context context;
    private Activity activity;
    private DownloadsViewModel viewModel;
    private DownloadsViewModelBinder viewModelBinder;

    public ObservableCollection<DownloadInfo> Items => items;
    public bool IsBound { get; private set; }
    public bool IsDisposing { get; set; }
    public override int ItemCount => items?.Count ?? 0;

    public DownloadInfoAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {}

    public DownloadInfoAdapter() {}

    /// <summary>
    /// The finalizer detaches the collection binder through Unbind even when Dispose is never
    /// called.
    /// </summary>
    ~DownloadInfoAdapter()
    {
        Unbind();
    }

    /// <summary>
    /// One instance is passed to every row holder that OnCreateViewHolder creates, and it is kept
    /// across unbind and rebind cycles.
    /// </summary>
    CollectionBinder collectionBinder = new();
    /// <summary>
    /// Activity, context and view-model references are refreshed on every call, but
    /// collectionBinder.BindTo runs only on the first bind after an unbind. For example, calling
    /// BindTo twice with the same view model only updates the references the second time. A view
    /// model whose Items is now a different collection fails the reference check, so the adapter
    /// unbinds and then binds the new collection.
    /// </summary>
    public void BindTo(Activity activity, Context context, DownloadsViewModel viewModel, DownloadsViewModelBinder viewModelBinder)
    {
        if (IsBound && items != viewModel.Items)
        {
            Unbind();
        }
        this.activity = activity;
        this.context = context;
        this.viewModel = viewModel;
        this.viewModelBinder = viewModelBinder;

        if (!IsBound)
        {
            IsBound = true;
            items = viewModel.Items;
            collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, this, items);
        }
    }

    /// <summary>
    /// After this, ItemCount is 0 and OnCreateViewHolder returns bare placeholder holders, because
    /// IsBound is false.
    /// </summary>
    public void Unbind()
    {
        IsBound = false;
        activity = null;
        context = null;
        viewModel = null;
        viewModelBinder = null;
        items = null;
        collectionBinder.Unbind();
    }

    /// <summary>
    /// IsDisposing is set first, so any OnCreateViewHolder call that arrives during teardown takes
    /// the placeholder path instead of inflating.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        IsDisposing = true;
        base.Dispose(disposing);
        Unbind();
        GCHelper.DisposeAndSetNull(ref collectionBinder);
        items = null;
    }

    /// <summary>
    /// Only holders that carry an item are unbound, and base.OnViewRecycled is called only in that
    /// case.
    /// </summary>
    public override void OnViewRecycled(Java.Lang.Object holder)
    {
        DownloadInfoBinding viewHolder = (DownloadInfoBinding)holder;
        if (viewHolder.BoundItem != null)
        {
            viewHolder.Unbind(true);
            base.OnViewRecycled(holder);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the position is out of range or the adapter is
    /// unbound.
    /// </summary>
    public DownloadInfo GetSourceItem(int position)
    {
        return items?.ElementAtOrDefault(position);
    }

    /// <summary>
    /// The ID is the position itself, so an item's ID changes when items are inserted or removed
    /// before it.
    /// </summary>
    public override long GetItemId(int position)
    {
        return position;
    }

    public override bool OnFailedToRecycleView(Java.Lang.Object holder)
    {
        return base.OnFailedToRecycleView(holder);
    }

    /// <summary>
    /// A holder that still carries an item is first passed through OnViewRecycled, so its old item
    /// is unbound before the new one is attached. When the adapter is unbound or the position is
    /// out of range, null is passed to BindTo.
    /// </summary>
    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
    {
        DownloadInfoBinding viewHolder = (DownloadInfoBinding)holder;
        
        if (viewHolder.BoundItem != null)
        {
            //Just to be safe
            OnViewRecycled(holder);
        }
        viewHolder.BindTo(items?.ElementAtOrDefault(position));
    }

    /// <summary>
    /// While disposing or unbound, this returns a holder around an empty RelativeLayout and leaves
    /// all of its widget fields null, skipping inflation and theming.
    /// </summary>
    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        if (IsDisposing || !IsBound)
        {
            return new DownloadInfoBinding(activity, context, viewModel, viewModelBinder, collectionBinder, new RelativeLayout(context));
        }
#pragma warning disable 252,618
        // attachToRoot is false because RecyclerView attaches the row view itself.
        RelativeLayout rootLayout = (RelativeLayout)((LayoutInflater)context.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.downloads_item_layout_mc_x_dl, parent, false);
        DownloadInfoBinding viewHolder = new(activity, context, viewModel, viewModelBinder, collectionBinder, rootLayout);
        viewHolder.ivCancelDownload = rootLayout.FindViewById<ImageView>(Resource.Id.ivCancelDownload);
        viewHolder.ivContentType = rootLayout.FindViewById<ImageView>(Resource.Id.ivContentType);
        viewHolder.ivDownloadStatusError = rootLayout.FindViewById<ImageView>(Resource.Id.ivDownloadStatusError);
        viewHolder.ivDownloadStatusInformation = rootLayout.FindViewById<ImageView>(Resource.Id.ivDownloadStatusInformation);
        viewHolder.ivPriority = rootLayout.FindViewById<ImageView>(Resource.Id.ivPriority);
        viewHolder.ivRetryDownload = rootLayout.FindViewById<ImageView>(Resource.Id.ivRetryDownload);
        viewHolder.pbDownloadProgress = rootLayout.FindViewById<ProgressBar>(Resource.Id.pbDownloadProgress);
        viewHolder.tsivThumbnail = rootLayout.FindViewById<Views.ThreadSafeImageView>(Resource.Id.tsivThumbnail);
        viewHolder.tvContentType = rootLayout.FindViewById<TextView>(Resource.Id.tvContentType);
        viewHolder.tvDownloadProgress = rootLayout.FindViewById<TextView>(Resource.Id.tvDownloadProgress);
        viewHolder.tvSizeProgress = rootLayout.FindViewById<TextView>(Resource.Id.tvSizeProgress);
        viewHolder.vDownloadSeparator = rootLayout.FindViewById<View>(Resource.Id.vDownloadSeparator);
#pragma warning restore 252,618
        // Only the progress bar is passed for theming. In this code, the row colours below are
        // read from the current theme only when the holder is created.
        ThemeHelper.ApplyThemeTo(activity, null, null, null, new ProgressBar[]{ viewHolder.pbDownloadProgress }, null, null, null, null, null, false);
        rootLayout.SetBackgroundColor(ThemeManager.CurrentTheme.DownloadItemBackgroundColor);
        viewHolder.tsivThumbnail.SetBackgroundColor(ThemeManager.CurrentTheme.DownloadItemSeparatorColor);
        viewHolder.vDownloadSeparator.SetBackgroundColor(ThemeManager.CurrentTheme.DownloadItemSeparatorColor);

        return viewHolder;
    }

    /// <summary>
    /// Event args for each DownloadInfo property that DoItem_PropertyChanged handles. DoBind
    /// replays them so a newly bound row fills every widget at once. A new case added to the switch
    /// also needs its name here, or that widget stays stale until the property next changes.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] listeningDownloadInfoProperties = new string[]
    {
        nameof(DownloadInfo.DownloadProgress),
        nameof(DownloadInfo.DownloadProgressText),
        nameof(DownloadInfo.CanCancel),
        nameof(DownloadInfo.CanRetry),
        nameof(DownloadInfo.HasError),
        nameof(DownloadInfo.HasInformation),
        nameof(DownloadInfo.ContentType),
        nameof(DownloadInfo.ContentTypeText),
        nameof(DownloadInfo.DownloadSizeProgressText),
        nameof(DownloadInfo.ImageDataItem)
    }.Select(x => new PropertyChangedEventArgs(x)).ToArray();

    /// <summary>
    /// The thumbnail properties replayed by ThumbnailBinding.DoBind, matching the cases in its
    /// property handler.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] listeningThumbnailProperties = new string[]
    {
        nameof(BasicImageData.BitmapEnabled),
        nameof(BasicImageData.Bitmap)
    }.Select(x => new PropertyChangedEventArgs(x)).ToArray();

    /// <summary>
    /// Closes the generic collection binder over this adapter's types and adds no members.
    /// </summary>
    private class CollectionBinder : RecyclerViewCollectionBinder<DownloadsViewModel, DownloadsViewModelBinder, DownloadInfo, DownloadInfoBinding>
    {
    }

    /// <summary>
    /// Row view holder. OnCreateViewHolder fills the widget fields below, except on the placeholder
    /// path.
    /// </summary>
    private class DownloadInfoBinding : RecyclerViewItemBinding<DownloadsViewModel, DownloadsViewModelBinder, CollectionBinder, DownloadInfo, RelativeLayout>
    {
        internal Views.ThreadSafeImageView tsivThumbnail;
        internal ProgressBar pbDownloadProgress;
        internal TextView tvDownloadProgress;
        internal ImageView ivRetryDownload;
        internal ImageView ivCancelDownload;
        internal TextView tvSizeProgress;
        internal ImageView ivContentType;
        internal TextView tvContentType;
        internal ImageView ivDownloadStatusError;
        internal ImageView ivDownloadStatusInformation;
        internal ImageView ivPriority;
        internal View vDownloadSeparator;

        /// <summary>
        /// Created once per holder and moved from thumbnail to thumbnail as the row is reused.
        /// </summary>
        ThumbnailBinding ThumbnailBinding;

        internal DownloadInfoBinding(Activity activity, Context context, DownloadsViewModel viewModel, DownloadsViewModelBinder viewModelBinder, CollectionBinder collectionBinder, RelativeLayout rootLayout) : base(activity, context, viewModel, viewModelBinder, collectionBinder, rootLayout)
        {
            ThumbnailBinding = new ThumbnailBinding(activity, context, viewModel, viewModelBinder, collectionBinder, this);
        }

        public DownloadInfoBinding(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);
            GCHelper.DisposeAndSetNull(ref ThumbnailBinding);
            GCHelper.DisposeAndSetNull(ref ivCancelDownload);
            GCHelper.DisposeAndSetNull(ref ivContentType);
            GCHelper.DisposeAndSetNull(ref ivDownloadStatusError);
            GCHelper.DisposeAndSetNull(ref ivDownloadStatusInformation);
            GCHelper.DisposeAndSetNull(ref ivPriority);
            GCHelper.DisposeAndSetNull(ref ivRetryDownload);
            GCHelper.DisposeAndSetNull(ref pbDownloadProgress);
            GCHelper.DisposeAndSetNull(ref tsivThumbnail);
            GCHelper.DisposeAndSetNull(ref tvContentType);
            GCHelper.DisposeAndSetNull(ref tvDownloadProgress);
            GCHelper.DisposeAndSetNull(ref tvSizeProgress);
            GCHelper.DisposeAndSetNull(ref vDownloadSeparator);
        }

        /// <summary>
        /// ImageDataItem must be non-null here, because its Thumbnail is bound right away. Click
        /// handlers are added only on a first bind, and DoUnbind removes them only when no rebind
        /// follows, so a view never gets two subscriptions. The handlers read BoundItem when
        /// clicked, so a rebound row acts on its new item.
        /// </summary>
        protected override void DoBind(bool wasAlreadyBound)
        {
            ForcePropertyChanged(listeningDownloadInfoProperties);
            ThumbnailBinding.BindTo(BoundItem.ImageDataItem.Thumbnail);
            if(!wasAlreadyBound)
            {
                RootLayout.Click += RootLayout_Click;
                ivCancelDownload.Click += ivCancelDownload_Click;
                ivRetryDownload.Click += ivRetryDownload_Click;
                ivDownloadStatusError.Click += IvDownloadStatusError_Click;
                ivDownloadStatusInformation.Click += IvDownloadStatusInformation_Click;
            }
        }

        protected override void DoUnbind(bool willRebind)
        {
            if(!willRebind)
            {
                RootLayout.Click -= RootLayout_Click;
                ivCancelDownload.Click -= ivCancelDownload_Click;
                ivRetryDownload.Click -= ivRetryDownload_Click;
                ivDownloadStatusError.Click -= IvDownloadStatusError_Click;
                ivDownloadStatusInformation.Click -= IvDownloadStatusInformation_Click;
            }
            // The thumbnail is unbound even when the row will rebind, because the next item may
            // have a different thumbnail.
            ThumbnailBinding.Unbind();
        }

        /// <summary>
        /// Visibility flags map to Gone rather than Invisible, so hidden buttons take no space in
        /// the row. Each visibility is written only when it differs from the current value.
        /// </summary>
        protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(DownloadInfo.DownloadProgress):
                    pbDownloadProgress.Progress = BoundItem.DownloadProgress;
                    break;
                case nameof(DownloadInfo.DownloadProgressText):
                    tvDownloadProgress.Text = BoundItem.DownloadProgressText;
                    break;
                case nameof(DownloadInfo.CanCancel):
                    var cancelVisibility = BoundItem.CanCancel ? ViewStates.Visible : ViewStates.Gone;
                    if(ivCancelDownload.Visibility != cancelVisibility)
                    {
                        ivCancelDownload.Visibility = cancelVisibility;
                    }
                    break;
                case nameof(DownloadInfo.CanRetry):
                    var retryVisibility = BoundItem.CanRetry ? ViewStates.Visible : ViewStates.Gone;
                    if(ivRetryDownload.Visibility != retryVisibility)
                    {
                        ivRetryDownload.Visibility = retryVisibility;
                    }
                    break;
                case nameof(DownloadInfo.HasError):
                    var errorVisibility = BoundItem.HasError ? ViewStates.Visible : ViewStates.Gone;
                    if(ivDownloadStatusError.Visibility != errorVisibility)
                    {
                        ivDownloadStatusError.Visibility = errorVisibility;
                    }
                    break;
                case nameof(DownloadInfo.HasInformation):
                    var informationVisibility = BoundItem.HasInformation ? ViewStates.Visible : ViewStates.Gone;
                    if(ivDownloadStatusInformation.Visibility != informationVisibility)
                    {
                        ivDownloadStatusInformation.Visibility = informationVisibility;
                    }
                    break;
                case nameof(DownloadInfo.ContentType):
                    // Unknown and any unlisted content type both get the default icon.
                    switch(BoundItem.ContentType)
                    {
                        case SimplifiedContentType.Video:
                            Glide.With(ivContentType).Load(Resource.Drawable.ic_page_icons_videos_type_text_light).Into(ivContentType);
                            break;
                        case SimplifiedContentType.Gif:
                            Glide.With(ivContentType).Load(Resource.Drawable.ic_page_icons_gif_type_text_light).Into(ivContentType);
                            break;
                        case SimplifiedContentType.Image:
                            Glide.With(ivContentType).Load(Resource.Drawable.ic_page_icons_picture_type_text_light).Into(ivContentType);
                            break;
                        case SimplifiedContentType.Unknown:
                        default:
                            Glide.With(ivContentType).Load(Resource.Drawable.ic_page_icons_text_default_light).Into(ivContentType);
                            break;
                    }
                    break;
                case nameof(DownloadInfo.ContentTypeText):
                    tvContentType.Text = BoundItem.ContentTypeText;
                    break;
                case nameof(DownloadInfo.DownloadSizeProgressText):
                    tvSizeProgress.Text = BoundItem.DownloadSizeProgressText;
                    break;
                case nameof(DownloadInfo.ImageDataItem):
                    // The thumbnail binding is moved to the new item's thumbnail; while this row is
                    // binding, DoBind attaches it instead.
                    if (ThumbnailBinding.BoundItem != null && ThumbnailBinding.BoundItem != BoundItem.ImageDataItem.Thumbnail)
                    {
                        ThumbnailBinding.Unbind();
                        ThumbnailBinding.BindTo(BoundItem.ImageDataItem.Thumbnail);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The image data item is captured when the click happens. The first callback opens
        /// PostActivity, passing an extra built from the new PostViewModel under the key "__vmr".
        /// The callback passed as onFailure activates that view model with a copy of the current
        /// navigation context whose selected item is this download's image data, and forwards the
        /// success and failure callbacks it receives.
        /// </summary>
        private void RootLayout_Click(object sender, EventArgs e)
        {
            var idi = BoundItem.ImageDataItem;
            State.TryActivateAndAddToStack<PostViewModel>((newViewModel) =>
            {
                var intent = new Intent(Context, typeof(PostActivity));
                intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                Activity.StartActivity(intent);
                return true;
            }, onSuccess: null, onFailure: (newViewModel, onSuccess, onFailure) =>
            {
                return newViewModel.Activate(ViewModel.NavigationContext.Clone(selectedItem: idi), onSuccess: onSuccess, onFailure: onFailure);
            });
        }

        /// <summary>
        /// CanExecute is checked first, so a click on an item the command does not accept does
        /// nothing.
        /// </summary>
        private void ivCancelDownload_Click(object sender, EventArgs e)
        {
            if (ViewModel.CancelDownloadCommand.CanExecute(BoundItem))
            {
                ViewModel.CancelDownloadCommand.Execute(BoundItem);
            }
        }

        private void ivRetryDownload_Click(object sender, EventArgs e)
        {
            if (ViewModel.RetryDownloadCommand.CanExecute(BoundItem))
            {
                ViewModel.RetryDownloadCommand.Execute(BoundItem);
            }
        }

        /// <summary>
        /// Both status icons show ErrorMessage in a long toast; only the error icon adds a prefix.
        /// </summary>
        private void IvDownloadStatusError_Click(object sender, EventArgs e)
        {
            Toast.MakeText(Context, "An error ocurred during download: " + BoundItem.ErrorMessage, ToastLength.Long).Show();
        }
        
        private void IvDownloadStatusInformation_Click(object sender, EventArgs e)
        {
            Toast.MakeText(Context, BoundItem.ErrorMessage, ToastLength.Long).Show();
        }
    }
    
    /// <summary>
    /// ivThumbnail is looked up through the owning row on every access, so it has no view once
    /// Dispose(bool) clears that reference.
    /// </summary>
    private class ThumbnailBinding : NestedItemBinding<DownloadsViewModel, DownloadsViewModelBinder, CollectionBinder, BasicImageData>
    {
        ImageView ivThumbnail => _downloadInfoBinding.tsivThumbnail;

        DownloadInfoBinding _downloadInfoBinding;

        internal ThumbnailBinding(Activity activity, Context context, DownloadsViewModel viewModel, DownloadsViewModelBinder viewModelBinder, CollectionBinder collectionBinder, DownloadInfoBinding downloadInfoBinding) : base(activity, context, viewModel, viewModelBinder, collectionBinder)
        {
            this._downloadInfoBinding = downloadInfoBinding;
        }

        ~ThumbnailBinding()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only drops the reference to the owning row; the public Dispose below hides the base
        /// method and calls this.
        /// </summary>
        void Dispose(bool disposing)
        {
            _downloadInfoBinding = null;
        }

        public new void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Replays BitmapEnabled and Bitmap so the view matches the new image data right away.
        /// </summary>
        protected override void DoBind()
        {
            ForcePropertyChanged(listeningThumbnailProperties);
        }

        /// <summary>
        /// Any pending operation for the image data is cancelled first. The view is then cleared
        /// the way it was filled: Glide requests are cleared through Glide, and directly set
        /// bitmaps are replaced with null.
        /// </summary>
        protected override void DoUnbind()
        {
            OperationsManager.CancelIfHasPendingOperation(BoundItem);
            if (BoundItem.DisplayHandler == DisplayHandler.Glide) 
            {
                Glide.With(ivThumbnail).Clear(ivThumbnail);
            } else {
                ivThumbnail.SetImageBitmap(null);
            }
        }

        /// <summary>
        /// Each display handler reacts to one property only. Glide reacts to BitmapEnabled by
        /// loading or clearing, and BooruNav reacts to Bitmap by setting it directly; each ignores
        /// the other property. Display handlers not listed here change nothing.
        /// </summary>
        protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(BasicImageData.BitmapEnabled):
                    switch(BoundItem.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            break;
                        case DisplayHandler.Glide:
                            if(BoundItem.BitmapEnabled)
                            {
                                // If BooruAPIHandler is null, the whole chain short-circuits and
                                // nothing is loaded into the view.
                                State.BooruAPIHandler?.GetGlideImageRequestTo(BoundItem, Glide.With(ivThumbnail)).Into(ivThumbnail);
                            } else {
                                Glide.With(Context).Clear(ivThumbnail);
                            }
                            break;
                    }
                    break;
                case nameof(BasicImageData.Bitmap):
                    switch(BoundItem.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            ivThumbnail.SetImageBitmap(BoundItem.Bitmap);
                            break;
                        case DisplayHandler.Glide:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }
    }
}

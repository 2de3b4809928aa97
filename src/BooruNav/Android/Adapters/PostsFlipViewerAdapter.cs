/*
 * A ViewPager adapter that shows one page per ImageDataItem, each page a FrameLayout with a
 * thumbnail at the bottom, a "Loading..." overlay, and the medium image on top. A list of Binding
 * objects is kept in step with the items collection, and each binding holds its page's views and,
 * once needed, a TextureView with an ExoPlayer. Property changes on an item, its thumbnail or its
 * medium image are looked up by name in static action tables, marshalled to the UI thread, and
 * applied only to bindings whose views exist. Touches go through one gesture detector: a single
 * tap toggles the menu overlays and a double tap starts a zoom at the tapped spot. Video moves
 * through ordered VideoPlaybackState values, and a shared generation counter stops stale
 * second-counter loops.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.ViewPager.Widget;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using BooruNav.Android.Binders;
using BooruNav.Android.Views;
using BooruNav.Enums;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Services.BooruAPIs;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AndroidX.AppCompat.Widget;
using Android.Media;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Analytics;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Upstream;
using AndroidX.AppCompat.App;
using AndroidX.Core.View;
using static Android.Provider.MediaStore;
using Debug = System.Diagnostics.Debug;
using Uri = Android.Net.Uri;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Android.App;
using DalbeNia.Common.Models;
using System.Runtime.InteropServices;
using Android.OS.Storage;

namespace BooruNav.Android.Adapters;


[Register("com.dalbenia.BooruNav.Android.Adapters.PostsFlipViewerAdapter")]
internal class PostsFlipViewerAdapter : PagerAdapter
{
    /// <summary>
    /// Maps an ImageDataItem property name to the action that refreshes a binding. It is static, so
    /// all adapter instances share it, and it is filled only when empty.
    /// </summary>
    private static Dictionary<string, Action<Binding>> listeningImageDataItemProperties = new Dictionary<string, Action<Binding>>();

    /// <summary>
    /// Maps thumbnail property names ("BitmapEnabled", "Bitmap") to actions that update a binding's
    /// ThumbnailView.
    /// </summary>
    private static Dictionary<string, Action<Binding>> listeningThumbnailProperties = new Dictionary<string, Action<Binding>>();

    /// <summary>
    /// Maps medium-image property names ("LocalUri", "BitmapEnabled", "Bitmap") to actions that
    /// update a binding's ImageView, overlay or video.
    /// </summary>
    private static Dictionary<string, Action<Binding>> listeningMediumImageProperties = new Dictionary<string, Action<Binding>>();

    /// <summary>
    /// Holds the local video URI the LocalUri action last restarted playback for. It is shared
    /// across all adapters, so the same URI does not trigger a restart again.
    /// </summary>
    private static Uri PlayingLocalVideo = null;

    private PostViewModelBinder binder;

    private global::Android.Views.GestureDetector gestureDetector;

    /// <summary>
    /// Pager positions are indexes into this collection, and the bindings list mirrors it.
    /// </summary>
    private ObservableCollection<ImageDataItem>? items;

    private PostViewModel? postViewModel;

    private Activity? activity;

    private ViewGroup? boundViewGroup;

    /// <summary>
    /// Each second-counter loop captures a value of this field and exits once it changes. It is
    /// bumped with Interlocked when a new loop starts and when video is unprepared.
    /// </summary>
    private int _videoGeneration = 0;

    /// <summary>
    /// Set once by DestroyAll, so the finalizer and any repeated call skip teardown.
    /// </summary>
    private bool destroyed = false;

    /// <summary>
    /// Holds one Binding per item, updated by Items_CollectionChanged. GetBinding indexes it by
    /// position, while InstantiateItem and the property handlers search it by the object they got.
    /// </summary>
    private List<Binding> bindings = new List<Binding>();

    /// <summary>
    /// Constructor used by the Android runtime to wrap an existing Java peer; it sets no fields, so
    /// the collection and binder stay null.
    /// </summary>
    public PostsFlipViewerAdapter(IntPtr javaReference, JniHandleOwnership transfer)
        : base(javaReference, transfer)
    {
    }

    public PostsFlipViewerAdapter(
        Activity? activity, Context? context,
        Toolbar? toolbar, ViewGroup? boundViewGroup,
        PostViewModel postViewModel,
        ObservableCollection<ImageDataItem> items, PostViewModelBinder binder)
    {
        this.binder = binder;
        // The detector gets a plain SimpleOnGestureListener; taps are handled through its C#
        // events.
        gestureDetector = new GestureDetector(context, new GestureDetector.SimpleOnGestureListener());
        gestureDetector.SingleTapConfirmed += GestureDetector_SingleTapConfirmed;
        gestureDetector.DoubleTap += GestureDetector_DoubleTap;

        this.activity = activity;
        this.context = context;
        this.toolbar = toolbar;
        this.boundViewGroup = boundViewGroup;
        this.postViewModel = postViewModel;
        this.items = items;
        // The collection is subscribed before the replay below, so later changes also reach
        // BindingHelper.
        this.items.CollectionChanged += Items_CollectionChanged;
        // Items already in the collection are replayed as one Add, so they get bindings before the
        // pager first calls InstantiateItem.
        Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));

        // The registration methods return at once when their table is already filled, so only the
        // first adapter adds the actions.
        RegisterThumbnailBindingsActions();
        RegisterMediumImageBindingsActions();
        RegisterImageDataItemBindingsActions();
    }


    private Context context;

    private Toolbar? toolbar;

    /// <summary>
    /// Returns null for a position outside the bindings list. For example, with 3 bindings,
    /// position 3 or -1 gives null.
    /// </summary>
    public Binding? GetBinding(int position)
    {
        if (position < 0 || position >= bindings.Count)
        {
            return null;
        }
        return bindings[position];
    }

    /// <summary>
    /// If DestroyAll was never called, the finalizer runs it against the stored boundViewGroup.
    /// </summary>
    ~PostsFlipViewerAdapter()
    {
        if (!destroyed)
        {
            DestroyAll(boundViewGroup);
        }
    }

    /// <summary>
    /// Removes each binding's layout from the container. It then replays the items as a Remove so
    /// BindingHelper drops their bindings and property handlers, and only after that unsubscribes
    /// from the collection. A second call does nothing.
    /// </summary>
    public void DestroyAll(ViewGroup container)
    {
        if (!destroyed)
        {
            foreach (Binding item in bindings)
            {
                container.RemoveView(item.Layout);
            }
            if (items != null)
            {
                Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items));
                items.CollectionChanged -= Items_CollectionChanged;
            }
            destroyed = true;
        }
    }

    /// <summary>
    /// Disposes the bindings list and gesture detector through GCHelper, then clears every
    /// reference. After this, Count returns 0 and the tap handlers find a null binder.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        GCHelper.DisposeAndSetNull(ref bindings, true);
        GCHelper.DisposeAndSetNull(ref gestureDetector);
        toolbar = null;
        activity = null;
        binder = null;
        boundViewGroup = null;
        context = null;
        items = null;
        postViewModel = null;
    }

    /// <summary>
    /// BindingHelper calls this for each new binding. The binding can then reach this adapter's
    /// context, binder, view model and generation counter.
    /// </summary>
    private Binding BindToAdapter(Binding binding)
    {
        binding.PostsFlipViewerAdapter = this;
        return binding;
    }

    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // For each item, BindingHelper subscribes three handlers: one on the item itself, one on
        // its Thumbnail and one on its MediumImage. It removes them again for removed items.
        BindingHelper.UpdateBindingsFor<ImageDataItem, Binding>(items, e, bindings,
            idi => new (ObservableObject, PropertyChangedEventHandler)[]
                {
                    (idi, Idi_PropertyChanged),
                    (idi.Thumbnail, Thumbnail_PropertyChanged),
                    (idi.MediumImage, MediumImage_PropertyChanged)
                },
            null, BindToAdapter);
        // Any exception from notifying the pager is swallowed, so the binding update above still
        // stands.
        try
        {
            NotifyDataSetChanged();
        }
        catch (Exception)
        {
        }
    }

    private static void RegisterMediumImageBindingsActions()
    {
        if (!listeningMediumImageProperties.Any())
        {
            // This only acts when the medium image is shown as a video the OS can play, it has a
            // LocalUri, and the binding is already past Unprepared.
            listeningMediumImageProperties.Add("LocalUri", binding =>
            {
                if (binding.MediumImage?.BitmapEnabled == true)
                {
                    if (binding.MediumImage?.IsOSCompatibleVideo == true && binding.MediumImage.LocalUri != null && binding.VideoPlaybackState > VideoPlaybackState.Unprepared)
                    {
                        if (PlayingLocalVideo == null || !binding.MediumImage.LocalUri.Equals(PlayingLocalVideo))
                        {
                            PlayingLocalVideo = binding.MediumImage.LocalUri; //This is done to avoid constant loops when video switching
                            // A restart happens only when the player reports it is not playing.
                            // With no MediaPlayer, IsPlaying is null, so this is skipped.
                            if (binding.MediaPlayer?.IsPlaying == false)
                            {
                                // Unpreparing first disposes the old player and view, so the
                                // following prepare builds a new player and media source before
                                // playback starts.
                                binding.UnprepareForVideoPlayback();
                                binding.PrepareForVideoPlayback();
                                binding.StartVideoPlayback();
                            }
                        }
                    }
                }
            });

            // For Glide-shown images: when enabled, the image is requested at DecodeWidth ×
            // DecodeHeight into ImageView. When disabled, the thumbnail and overlay show again and
            // the image view is cleared.
            listeningMediumImageProperties.Add("BitmapEnabled", binding =>
            {
                switch (binding.MediumImage?.DisplayHandler)
                {
                    case DisplayHandler.Glide:
                        if (binding.MediumImage.BitmapEnabled)
                        {
                            State.BooruAPIHandler?.GetGlideImageRequestTo(binding.MediumImage, Glide.With(binding.ImageView))
                                .Apply(RequestOptions.OverrideOf((int)binding.MediumImage.DecodeWidth, (int)binding.MediumImage.DecodeHeight))
                                .Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumImageLoadedListener>().BindTo(binding.PostsFlipViewerAdapter))
                                .Into(binding.ImageView);
                        }
                        else
                        {
                            binding.ThumbnailView.Visibility = ViewStates.Visible;
                            binding.Overlay.Visibility = ViewStates.Visible;
                            Glide.With(binding.ImageView).Clear(binding.ImageView);
                        }
                        break;
                    default:
                        break;
                }
            });
            // For images shown by BooruNav itself, the overlay stays visible while Bitmap is null
            // and hides once a bitmap arrives. A null bitmap also clears the view.
            listeningMediumImageProperties.Add("Bitmap", binding =>
            {
                switch (binding.MediumImage?.DisplayHandler)
                {
                    case DisplayHandler.BooruNav:
                        binding.Overlay.Visibility = binding.MediumImage.Bitmap == null ? ViewStates.Visible : ViewStates.Gone;
                        binding.ImageView.SetImageBitmap(binding.MediumImage.Bitmap);
                        break;
                    default:
                        break;
                }
            });
        }
    }

    /// <summary>
    /// Unknown property names are ignored. The binding is found by comparing its MediumImage to the
    /// sender. The action runs later on the UI thread, so CanBeUsed and IsBound are checked again
    /// there, because the binding may lose its views or item in between.
    /// </summary>
    private void MediumImage_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (listeningMediumImageProperties.TryGetValue(e.PropertyName, out Action<Binding>? action))
        {
            Binding? binding = bindings.Find(x => x.MediumImage == (BasicImageData?)sender);
            if (binding != null && binding.CanBeUsed())
            {
                Marshaller.MarshalTask(
                    () =>
                    {
                        if (binding != null && binding.CanBeUsed() && binding.IsBound)
                        {
                            action(binding);
                        }
                    }, activity, null);
            }
        }
    }

    private static void RegisterThumbnailBindingsActions()
    {
        if (!listeningThumbnailProperties.Any())
        {
            // For Glide thumbnails, enabling starts a request into ThumbnailView, and disabling
            // clears that view.
            listeningThumbnailProperties.Add("BitmapEnabled", binding =>
            {
                switch (binding.Thumbnail?.DisplayHandler)
                {
                    case DisplayHandler.Glide:
                        if (binding.Thumbnail.BitmapEnabled)
                        {
                            State.BooruAPIHandler?.GetGlideImageRequestTo(binding.Thumbnail, Glide.With(binding.ThumbnailView)).Into(binding.ThumbnailView);
                        }
                        else
                        {
                            Glide.With(binding.ImageView).Clear(binding.ThumbnailView);
                        }
                        break;
                    default:
                        break;
                }
            });
            // For BooruNav thumbnails, the bitmap, or null, is set directly on ThumbnailView.
            listeningThumbnailProperties.Add("Bitmap", binding =>
            {
                switch (binding.Thumbnail?.DisplayHandler)
                {
                    case DisplayHandler.BooruNav:
                        binding.ThumbnailView.SetImageBitmap(binding.Thumbnail.Bitmap);
                        break;
                    default:
                        break;
                }
            });
        }
    }

    /// <summary>
    /// This follows the same pattern as MediumImage_PropertyChanged, but matches the sender against
    /// each binding's Thumbnail.
    /// </summary>
    private void Thumbnail_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (listeningThumbnailProperties.TryGetValue(e.PropertyName, out Action<Binding>? action))
        {
            Binding? binding = bindings.Find(x => x.Thumbnail == (BasicImageData?)sender);
            if (binding != null && binding.CanBeUsed())
            {
                Marshaller.MarshalTask(
                    () =>
                    {
                        if (binding != null && binding.CanBeUsed() && binding.IsBound)
                        {
                            action(binding);
                        }
                    }, activity, null);
            }
        }
    }

    private static void RegisterImageDataItemBindingsActions()
    {
        if (!listeningImageDataItemProperties.Any())
        {
        }
    }

    /// <summary>
    /// This matches the sender against each binding's ImageDataItem and marshals the matching
    /// action to the UI thread through the activity.
    /// </summary>
    private void Idi_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (listeningImageDataItemProperties.TryGetValue(e.PropertyName, out Action<Binding>? action))
        {
            Binding? binding = bindings.Find(x => x.ImageDataItem == (ImageDataItem?)sender);
            if (binding != null && binding.CanBeUsed())
            {
                Marshaller.MarshalTask(() => { action(binding); }, activity);
            }
        }
    }

    /// <summary>
    /// There are three cases. A binding with no views yet gets its page built and returned. A
    /// binding with views gets its existing layout back. With no binding, a blank view is returned.
    /// </summary>
    public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
    {
        var p = items![position];
        Binding? b = bindings.Find(x => x.ImageDataItem == p);
        // NeedsView is true only when all four views are null. A binding with only some views is
        // handled by the branch below.
        if (b != null && b.NeedsView())
        {

            var layout = new FrameLayout(context);

            // The page takes the thumbnail's display size.
            layout.LayoutParameters = new AbsListView.LayoutParams((int)b.Thumbnail!.DisplayWidth, (int)b.Thumbnail.DisplayHeight);
            layout.SetPadding(0, 0, 0, 0);

            // The add order sets the stacking: thumbnail at the bottom, then the overlay, then the
            // medium image on top. AddVideoView later inserts the video view at index 0, below all
            // three.
            var thumbnailImageView = new ThreadSafeImageView(context);
            thumbnailImageView.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.NoGravity);
            thumbnailImageView.SetPadding(0, 0, 0, 0);
            layout.AddView(thumbnailImageView);

            var overlay = new TextView(context);
            // The overlay is one fifth of the longer and of the shorter screen side. For example,
            // a 1080×2400 screen gives 480×216.
            overlay.LayoutParameters = new FrameLayout.LayoutParams((int)Math.Max(State.Screen.Width, State.Screen.Height) / 5, (int)Math.Min(State.Screen.Width, State.Screen.Height) / 5, GravityFlags.Center);

            overlay.TextAlignment = TextAlignment.Gravity;
            overlay.Gravity = GravityFlags.Center;
            // SetForegroundGravity is only called on API 23 (M) and later.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                overlay.SetForegroundGravity(GravityFlags.Center);
            }

            overlay.SetPadding(0, 0, 0, 0);
            overlay.SetBackgroundColor(ThemeManager.CurrentTheme.LoadingBackgroundColor);
            overlay.Text = "Loading...";
            // The text color mixes the loading background color with white, using factor 0.65.
            overlay.SetTextColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.LoadingBackgroundColor, Color.White, 0.65));

            layout.AddView(overlay);

            var imageView = new ThreadSafeImageView(context);
            imageView.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.NoGravity);
            imageView.SetPadding(0, 0, 0, 0);
            layout.AddView(imageView);
            // Every touch on the page is passed to the shared gesture detector.
            layout.Touch += Layout_Touch;

            b.Layout = layout;
            b.ThumbnailView = thumbnailImageView;
            b.ImageView = imageView;
            b.Overlay = overlay;
            b.PostsFlipViewerAdapter = this;
            // Every registered action runs once against the new views. The page then shows the
            // current thumbnail and image state, and starts Glide loads, without waiting for a
            // property to change.
            foreach (var item in listeningImageDataItemProperties)
            {
                item.Value.Invoke(b);
            }
            foreach (var item in listeningThumbnailProperties)
            {
                item.Value.Invoke(b);
            }
            foreach (var item in listeningMediumImageProperties)
            {
                item.Value.Invoke(b);
            }
            container.JavaCast<ViewPager>()!.AddView(layout);
            // After the page is attached, the binder decides whether this binding's video should
            // start.
            binder.StartOrStopVideoPlayback(b, true);
            return layout;
        }
        else if (b != null)
        {
            // DestroyItem only detaches the layout and the binding keeps it, so the layout is
            // re-added only when it has no parent.
            if (b.Layout.Parent == null)
            {
                container.JavaCast<ViewPager>()!.AddView(b.Layout);
            }
            return b.Layout;
        }
        else
        {
            return UIHelper.GetBlankView(context!);
        }
    }

    /// <summary>
    /// Maps the tap to a relative position inside the image as fitted into the flip viewer, then
    /// runs the Zoom command with it.
    /// </summary>
    private void GestureDetector_DoubleTap(object? sender, GestureDetector.DoubleTapEventArgs? e)
    {
        if (postViewModel!.Items.Any())
        {
            Binding? selected = bindings.ElementAtOrDefault(postViewModel.SelectedIndex);
            if (selected == null)
            {
                return;
            }
            var item = postViewModel.Items.ElementAtOrDefault(postViewModel.SelectedIndex);
            if (item == null)
            {
                return;
            }
            double imgWidth = item.FullImage.Width;
            double imgHeight = item.FullImage.Height;

            // A zero dimension is replaced by 1 so the ratios below never divide by zero.
            imgWidth = imgWidth == 0 ? 1 : imgWidth;
            imgHeight = imgHeight == 0 ? 1 : imgHeight;

            // The fit scale is the smaller ratio. For example, with a 1080×1920 layout and a
            // 2000×1000 image, the ratios are 0.54 and 1.92, so the image is shown at 1080×540.
            double ratioImg2LayoutWidth = postViewModel.FlipViewerLayoutWidth / imgWidth;
            double ratioImg2LayoutHeight = postViewModel.FlipViewerLayoutHeight / imgHeight;
            double ratioImg2Layout = Math.Min(ratioImg2LayoutWidth, ratioImg2LayoutHeight);

            // The compound assignment also overwrites imgWidth and imgHeight with the scaled
            // sizes.
            double transformedImgWidth = imgWidth *= ratioImg2Layout;
            double transformedImgHeight = imgHeight *= ratioImg2Layout;

            // The centering margin is subtracted. Continuing the example, the top margin is (1920
            // − 540) / 2 = 690, so a tap at (540, 960) gives (540, 270), which is relative (0.5,
            // 0.5).
            double touchX = e!.Event!.GetX() - (postViewModel.FlipViewerLayoutWidth - transformedImgWidth) / 2;
            double touchY = e!.Event!.GetY() - (postViewModel.FlipViewerLayoutHeight - transformedImgHeight) / 2;

            // A tap in the empty margin gives a relative position below 0 or above 1.
            var zoomParameters = new PostViewModel.ZoomParametersDefinition()
            {
                SelectedIndex = postViewModel.SelectedIndex,
                RelativeHorizontalPosition = touchX / transformedImgWidth,
                RelativeVerticalPosition = touchY / transformedImgHeight,
                ActionBarHeight = toolbar!.Height
            };

            if (postViewModel.Zoom.CanExecute(zoomParameters))
            {
                // The selected binding's views are handed to the binder before the zoom command
                // executes.
                binder.ReceiveViewsFromItem(selected);
                postViewModel.Zoom.Execute(zoomParameters);
            }
        }
    }

    private void GestureDetector_SingleTapConfirmed(object? sender, GestureDetector.SingleTapConfirmedEventArgs? e)
    {
        // After Dispose clears binder, single taps do nothing.
        if (binder != null)
        {
            binder.postViewModel.DisplayMenuOverlays = !binder.postViewModel.DisplayMenuOverlays;
        }
    }

    private void Layout_Touch(object? sender, View.TouchEventArgs? e)
    {
        gestureDetector.OnTouchEvent(e!.Event);
    }

    /// <summary>
    /// Only the view is removed; the binding and its views stay for InstantiateItem to reuse.
    /// </summary>
    public override void DestroyItem(ViewGroup? container, int position, Java.Lang.Object view)
    {
        container.JavaCast<ViewPager>()!.RemoveView((view as View));
    }

    public override bool IsViewFromObject(View view, Java.Lang.Object? obj)
    {
        // InstantiateItem returns the page view itself as the key, so identity comparison is
        // enough.
        return view == obj;
    }

    public override int Count
    {
        get
        {
            if (items == null)
            {
                return 0;
            }
            return items.Count;
        }
    }

    /// <summary>
    /// A Glide listener bound to an adapter. When a medium image is ready, it finds the binding
    /// whose ImageView is the target, either directly or through a ViewTarget's View, and hides
    /// that binding's thumbnail and overlay.
    /// </summary>
    [Register("com.dalbenia.BooruNav.Android.Adapters.PostsFlipViewerAdapter_GlideMediumImageLoadedListener")]
    public class GlideMediumImageLoadedListener : JavaSimpleBinder<PostsFlipViewerAdapter, GlideMediumImageLoadedListener>, IRequestListener
    {
        public GlideMediumImageLoadedListener()
        {

        }

        public GlideMediumImageLoadedListener(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {

        }

        public bool OnLoadFailed(GlideException? p0, Java.Lang.Object? p1, ITarget? p2, bool p3)
        {
            // Returning false lets Glide carry on with its normal failure handling on the target.
            return false;
        }

        public bool OnResourceReady(Java.Lang.Object? p0, Java.Lang.Object? p1, ITarget? p2, Bumptech.Glide.Load.DataSource? p3, bool p4)
        {
            // Returning true tells Glide the event is consumed, so the resource is not set on the
            // target. This happens when no adapter, bindings list or matching binding with an
            // overlay is found.
            if (BoundItem == null)
            {
                return true;
            }
            List<Binding> bindings = BoundItem.bindings;
            if (bindings == null)
            {
                return true;
            }
            Binding? binding = bindings.Find(x => x.ImageView == p2 || (p2 is ViewTarget vt && x.ImageView == vt.View));
            if (binding?.Overlay == null)
            {
                return true;
            }
            if (binding != null)
            {
                binding.ThumbnailView.Visibility = ViewStates.Gone;
                binding.Overlay.Visibility = ViewStates.Gone;
            }
            // Returning false lets Glide place the image into the view after the thumbnail and
            // overlay are hidden.
            return false;
        }
    }

    /// <summary>
    /// A MediaController that, while bound to a PostViewModelBinder, sends the Back key to the
    /// activity's OnBackPressed. It also stays shown for video items while the menus are displayed.
    /// </summary>
    [Register("com.dalbenia.BooruNav.Android.Binders.PostsFlipViewerAdapter_BackFixedMediaController")]
    public class BackFixedMediaController : MediaController, IBinder<PostViewModelBinder, BackFixedMediaController>
    {
        private PostViewModelBinder? boundItem;

        public BackFixedMediaController(Context context) : base(context)
        {
        }

        public BackFixedMediaController(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public BackFixedMediaController(Context context, bool useFastForward) : base(context, useFastForward)
        {
        }

        public BackFixedMediaController(nint javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
        public bool IsBound => boundItem != null;

        /// <summary>
        /// UnhandledKeyEvent is only subscribed on API 28 (P) and later, matching the check in
        /// Unbind.
        /// </summary>
        public BackFixedMediaController BindTo(PostViewModelBinder bindTo)
        {
            boundItem = bindTo;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
            {
                UnhandledKeyEvent += UnhandledKeyEventHandler;
            }
            return this;
        }

        public void Unbind()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
            {
                UnhandledKeyEvent -= UnhandledKeyEventHandler;
            }
            boundItem = null;
        }

        protected override void Dispose(bool disposing)
        {
            Unbind();
            base.Dispose(disposing);
        }

        private void UnhandledKeyEventHandler(object? sender, View.UnhandledKeyEventEventArgs? e)
        {
            // Unhandled key events are run through DispatchKeyEvent, and are marked handled when
            // that returns true.
            e!.Handled = DispatchKeyEvent(e!.Event);
        }

        public override bool DispatchKeyEventPreIme(KeyEvent? e)
        {
            // Back is consumed here, before the input method sees it, whenever a binder is bound.
            if (e!.KeyCode == Keycode.Back && boundItem != null)
            {
                ((Activity?)boundItem.activity)?.OnBackPressed();
                return true;
            }
            return base.DispatchKeyEvent(e);
        }


        public override bool DispatchKeyShortcutEvent(KeyEvent? e)
        {
            if (e!.KeyCode == Keycode.Back && boundItem != null)
            {
                ((Activity?)boundItem.activity)?.OnBackPressed();
                return true;
            }
            return base.DispatchKeyEvent(e);
        }

        public override bool DispatchKeyEvent(KeyEvent? e)
        {
            if (e!.KeyCode == Keycode.Back && boundItem != null)
            {
                ((Activity?)boundItem.activity)?.OnBackPressed();
                return true;
            }
            return base.DispatchKeyEvent(e);
        }
        /// <summary>
        /// True after Show() or Show with a positive timeout. False after Show(0) or Hide.
        /// </summary>
        public bool HasTimeout { get; set; }

        /// <summary>
        /// Exceptions thrown while showing the controller are swallowed.
        /// </summary>
        public override void Show()
        {
            try
            {
                HasTimeout = true;
                base.Show();
            }
            catch (Exception)
            {
            }
        }

        public override void Show(int timeout)
        {
            try
            {
                // A timeout of 0 keeps the controller shown until it is hidden, so HasTimeout
                // becomes false.
                HasTimeout = timeout > 0;
                base.Show(timeout);
            }
            catch (Exception)
            {
            }
        }

        public override void Hide()
        {
            try
            {
                HasTimeout = false;
                // If the action bar and menu overlays are visible and the current item is a video,
                // the hide is turned into an untimed show. This keeps the controls on screen.
                if (boundItem!.postViewModel.ActionBarIsVisible && boundItem!.postViewModel.DisplayMenuOverlays && boundItem.CurrentIsVideoItem)
                {
                    base.Show(0);
                }
                else
                {
                    base.Hide();
                }
            }
            catch (Exception)
            {
            }
        }

    }

    /// <summary>
    /// Per-item record used by BindingHelper. It holds the item, the page views built by
    /// InstantiateItem, and the lazily created video view and player with their playback state.
    /// </summary>
    public class Binding : IUIBinding
    {
        /// <summary>
        /// Back-reference set by BindToAdapter. The video code reads context, binder, view model
        /// and the generation counter through it.
        /// </summary>
        public PostsFlipViewerAdapter? PostsFlipViewerAdapter;

        internal PostViewModel.ZoomParametersDefinition ZoomParameters;

        public ImageDataItem? ImageDataItem { get; set; }

        public BasicImageData? Thumbnail => ImageDataItem!.Thumbnail;

        public BasicImageData? MediumImage => ImageDataItem!.MediumImage;

        public FrameLayout? Layout;

        public ThreadSafeImageView? ThumbnailView;

        public View? Overlay;

        public ThreadSafeImageView? ImageView;

        /// <summary>
        /// Created by AddVideoView and released by DisposeVideoView; both stay null for items that
        /// never play video.
        /// </summary>
        public TextureView? VideoView;

        public SimpleExoPlayer? MediaPlayer;

        /// <summary>
        /// Read through the adapter's binder, so they are null once the adapter or binder reference
        /// is gone.
        /// </summary>
        public LinearLayout? llMediaPlayer { get => PostsFlipViewerAdapter?.binder?.llMediaPlayer; }

        public LinearLayout? llFiller { get => PostsFlipViewerAdapter?.binder?.llFiller; }

        private VideoPlaybackState videoPlaybackState = VideoPlaybackState.Unprepared;

        public VideoPlaybackState VideoPlaybackState
        {
            get
            {
                return videoPlaybackState;
            }
            set
            {
                videoPlaybackState = value;
            }
        }

        /// <summary>
        /// Setting BoundItem casts the value, so anything that is not an ImageDataItem throws
        /// InvalidCastException.
        /// </summary>
        public ObservableObject? BoundItem { get => ImageDataItem; set => ImageDataItem = (ImageDataItem?)value; }

        public bool IsBound => BoundItem != null;

        /// <summary>
        /// CanBeUsed needs every view built. Most video and property-handler paths return early
        /// without them.
        /// </summary>
        public bool CanBeUsed() => ImageDataItem != null && Layout != null && Overlay != null && ThumbnailView != null && ImageView != null;

        public bool NeedsView() => ImageDataItem != null && Layout == null && Overlay == null && ThumbnailView == null && ImageView == null;

        /// <summary>
        /// True when the object is the item, any of its views, or the player.
        /// </summary>
        public bool OwnsObject(object obj) => ImageDataItem == obj || Layout == obj || Overlay == obj || ThumbnailView == obj || ImageView == obj || VideoView == obj || MediaPlayer == obj;

        /// <summary>
        /// The video is torn down first, while Layout is still set, because DisposeVideoView
        /// removes the video view from it.
        /// </summary>
        public void Dispose()
        {
            DisposeVideoView();
            Layout?.Dispose();
            ThumbnailView?.Dispose();
            Overlay?.Dispose();
            ImageView?.Dispose();
            ImageDataItem = null;
            Layout = null;
            ThumbnailView = null;
            Overlay = null;
            ImageView = null;
            PostsFlipViewerAdapter = null;
        }

        /// <summary>
        /// Creates the TextureView, sized to fit the full image into the flip viewer, inserted
        /// hidden at the bottom of the page. It then builds an ExoPlayer whose autoplay and mute
        /// follow the device settings and hooks its first-frame event.
        /// </summary>
        public void AddVideoView()
        {
            if (VideoView == null)
            {
                TextureView? vw = new TextureView(PostsFlipViewerAdapter!.activity);

                (double width, double height) size = ScaleHelper.ScaleToFitDimensions((ImageDataItem!.FullImage.Width, ImageDataItem.FullImage.Height),
                    (PostsFlipViewerAdapter!.binder.flipViewer!.Width, PostsFlipViewerAdapter.binder.flipViewer.Height));

                vw.LayoutParameters = new FrameLayout.LayoutParams((int)size.width, (int)size.height, GravityFlags.Center);
                vw.SetPadding(0, 0, 0, 0);

                vw.Visibility = ViewStates.Gone;//We cannot set it to invisible

                // Index 0 keeps the video beneath the thumbnail, overlay and image until the first
                // frame brings it to the front.
                Layout!.AddView(vw, 0);

                VideoView = vw;

                MediaPlayer = new SimpleExoPlayer.Builder(PostsFlipViewerAdapter.context).Build();
                // Volume is 0 when muted in the device settings and 1 otherwise.
                MediaPlayer.PlayWhenReady = State.SettingsSet?.DeviceSettings?.AutoPlayVideos == true;

                MediaPlayer.Volume = State.SettingsSet?.DeviceSettings?.IsMuted == true ? 0f : 1f;
                MediaPlayer.RenderedFirstFrame += MediaPlayer_RenderedFirstFrame;
                MediaPlayer.SetVideoTextureView(vw);
            }
        }

        /// <summary>
        /// Runs on each first rendered frame. It brings the video forward and corrects the stored
        /// full-image size if the real video size differs, resizing the view and refreshing zoom
        /// factors when zoomed. It shows or hides the media bar to match the menu overlays, and
        /// starts the counter only on the first entry into Rendering.
        /// </summary>
        private void MediaPlayer_RenderedFirstFrame(object? sender, EventArgs e)
        {
            Binding? b = this;
            b.VideoView?.BringToFront();
            // The stored size can come from post metadata; the decoder's reported size is taken as
            // the real one.
            if (b.ImageDataItem!.FullImage.Height != b.MediaPlayer!.VideoFormat.Height || (b.ImageDataItem.FullImage.Width != b.MediaPlayer.VideoFormat.Width))
            {
                double oldHeight = b.ImageDataItem.FullImage.Height;
                double oldWidth = b.ImageDataItem.FullImage.Width;
                b.ImageDataItem.FullImage.Height = b.MediaPlayer.VideoFormat.Height;
                b.ImageDataItem.FullImage.Width = b.MediaPlayer.VideoFormat.Width;
                b.UpdateSizes((int)b.PostsFlipViewerAdapter!.postViewModel!.FlipViewerLayoutWidth, (int)b.PostsFlipViewerAdapter.postViewModel.FlipViewerLayoutHeight, (int)oldWidth, (int)oldHeight);
                if (b.PostsFlipViewerAdapter.postViewModel.ZoomImageDataItem != null)
                {
                    b.PostsFlipViewerAdapter.postViewModel.UpdateZoomFactors(b.PostsFlipViewerAdapter.postViewModel.ZoomParameters, b.PostsFlipViewerAdapter.postViewModel.ZoomImageDataItem, true, true);
                }
            }
            if (b.PostsFlipViewerAdapter.postViewModel!.DisplayMenuOverlays)
            {
                b.llMediaPlayer!.Visibility = ViewStates.Visible;
                b.llFiller!.Visibility = ViewStates.Visible;
            }
            else
            {
                b.llMediaPlayer!.Visibility = ViewStates.Gone;
                b.llFiller!.Visibility = ViewStates.Gone;
            }
            if (VideoPlaybackState < VideoPlaybackState.Rendering)
            {
                // The duration goes from milliseconds to whole seconds. For example, 12,500 ms
                // becomes 12.
                b.PostsFlipViewerAdapter.binder.SetPlaybackData(0, (int)(b.MediaPlayer!.Duration / 1000));
                if (b.MediaPlayer.Duration > 1000)
                {
                    // Videos of one second or less get no counter loop. Bumping the generation
                    // ends any loop still running for an earlier video.
                    _ = UpdateSecondCounter(b.MediaPlayer, Interlocked.Increment(ref b.PostsFlipViewerAdapter._videoGeneration));
                }
                VideoPlaybackState = VideoPlaybackState.Rendering;
            }
        }


        /// <summary>
        /// Polls the player and mirrors its state into the binder. It runs while the binding is
        /// bound and its captured generation still matches the adapter's.
        /// </summary>
        private async Task UpdateSecondCounter(SimpleExoPlayer mp, int currentGeneration)
        {
            Binding? boundItem = this;
            try
            {
                int currentSecond = (int)(mp.CurrentPosition / 1000);
                while (boundItem.IsBound && currentGeneration == boundItem?.PostsFlipViewerAdapter?._videoGeneration)
                {
                    // The end counts as reached only with repeat off and within 35 ms of the
                    // duration.
                    bool reachedEnd = mp.RepeatMode == Player.RepeatModeOff && mp.CurrentPosition + 35 > mp.Duration;
                    // The binder is switched to Idle when playback is off or at the end while the
                    // binder still thinks it is playing, and to Playing in the opposite case. The
                    // Muted flag is added from the device settings either way.
                    if ((!mp.PlayWhenReady || reachedEnd) && boundItem.PostsFlipViewerAdapter!.binder.IsPlaying)
                    {
                        boundItem.PostsFlipViewerAdapter.binder.SetPlaybackState(BooruNav.Enums.PlaybackState.Idle | (State.SettingsSet?.DeviceSettings?.IsMuted == true ? BooruNav.Enums.PlaybackState.Muted : 0));
                    }
                    else if (mp.PlayWhenReady && !reachedEnd && !boundItem.PostsFlipViewerAdapter!.binder.IsPlaying)
                    {
                        boundItem.PostsFlipViewerAdapter.binder.SetPlaybackState(BooruNav.Enums.PlaybackState.Playing | (State.SettingsSet?.DeviceSettings?.IsMuted == true ? BooruNav.Enums.PlaybackState.Muted : 0));
                    }
                    int nextSecond = (int)(mp.CurrentPosition / 1000);
                    int buffered = (int)(mp.BufferedPosition / 1000);

                    // The UI is updated only when the whole-second value changes, not on every
                    // poll.
                    if (currentSecond != nextSecond)
                    {
                        currentSecond = nextSecond;
                        Marshaller.MarshalTask(() =>
                        {
                            try
                            {
                                // The generation and IsBound are checked again on the UI thread,
                                // because a new video may have taken over before this action runs.
                                if (boundItem.IsBound && currentGeneration == boundItem?.PostsFlipViewerAdapter?._videoGeneration)
                                {
                                    boundItem.PostsFlipViewerAdapter.binder.SetPlaybackSecond(nextSecond, buffered);
                                }
                            }
                            catch (ObjectDisposedException)
                            //A rare crash would occur sometimes, otherwise
                            {
                            }
                        }, (Action?)null);
                    }
                    if (mp.IsPlaying)
                    {
                        // The delay sleeps until the next second boundary. For example, at
                        // position 3,400 ms it waits 600 ms. In the last second it is capped at
                        // the time left: a duration of 5,200 at position 5,050 gives min(150, 950)
                        // = 150.
                        int delta = 1000 - (int)(mp.CurrentPosition % 1000);
                        if (mp.Duration / 1000 == mp.CurrentPosition / 1000)
                        {
                            delta = (int)Math.Min(mp.Duration - mp.CurrentPosition, delta);
                        }
                        // The delay never drops below 15 ms. When the player is not playing, it
                        // polls every 30 ms instead.
                        delta = Math.Max(15, delta);
                        if (delta > 0)
                        {
                            await Task.Delay(delta);
                        }
                    }
                    else
                    {
                        await Task.Delay(30);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the texture view from the page, unhooks the first-frame handler, then releases
        /// and disposes the player. Any exception is swallowed, and an exception before the last
        /// two assignments leaves the fields set.
        /// </summary>
        public void DisposeVideoView()
        {
            if (VideoView != null)
            {
                try
                {
                    if (VideoView.Parent != null)
                    {
                        Layout!.RemoveView(VideoView);
                    }
                    VideoView?.Dispose();
                    if (MediaPlayer != null)
                    {
                        MediaPlayer.RenderedFirstFrame -= MediaPlayer_RenderedFirstFrame;
                    }
                    MediaPlayer?.Release();
                    MediaPlayer?.Dispose();
                    VideoView = null;
                    MediaPlayer = null;
                }
                catch (Exception)
                {
                }
            }
        }

        #region Video Handling
        /// <summary>
        /// Does nothing when already Prepared or further along, or when the views are missing. It
        /// creates the video view and player if needed. The source is the full image's LocalUri, or
        /// else its remote Uri fetched over HTTP with the app's user agent. Any failure unprepares
        /// again.
        /// </summary>
        public void PrepareForVideoPlayback()
        {
            if (VideoPlaybackState >= VideoPlaybackState.Prepared)
            {
                return;
            }
            if (!CanBeUsed())
            {
                return;
            }
            if (VideoView == null)
            {
                AddVideoView();
            }
            try
            {
                DefaultHttpDataSource.Factory? httpDataSourceFactory = new DefaultHttpDataSource.Factory()
                    .SetUserAgent(State.AppInfo!.UserAgent);

                IMediaSource? mediaSource = new ProgressiveMediaSource.Factory(
                        new DefaultDataSource.Factory(PostsFlipViewerAdapter!.context!, httpDataSourceFactory))
                    .CreateMediaSource(MediaItem.FromUri(ImageDataItem!.FullImage.LocalUri ?? Uri.Parse(ImageDataItem.FullImage.Uri.AbsoluteUri)!));

                // AutoLoopVideos in the cloud settings chooses between repeating one item and no
                // repeat.
                MediaPlayer!.RepeatMode = State.SettingsSet?.CloudSettings?.AutoLoopVideos == true ? Player.RepeatModeOne : Player.RepeatModeOff;

                MediaPlayer.SetMediaSource(mediaSource);
                MediaPlayer.Prepare();
                VideoPlaybackState = VideoPlaybackState.Prepared; //This doesn't necessarily mean video playback can be started,
                                                                  // rendering the first frame does
                VideoView!.Visibility = ViewStates.Visible;

                // The binder gets -1 for both values until the first frame supplies 0 and the real
                // duration.
                PostsFlipViewerAdapter.binder.SetPlaybackData(-1, -1);
            }
            catch (Exception)
            {
                UnprepareForVideoPlayback();
            }
        }

        /// <summary>
        /// Stops playback, bumps the generation so any counter loop ends, and disposes the player
        /// and view. It then returns to Unprepared and makes the overlay, thumbnail and image
        /// visible again. It returns early when the views are missing or no video view exists.
        /// </summary>
        public void UnprepareForVideoPlayback()
        {
            if (!CanBeUsed())
            {
                return;
            }
            if (VideoView == null)
            {
                return;
            }
            StopVideoPlayback();
            if (PostsFlipViewerAdapter != null)
            { //Kind of a "hack" - while it's racy, it's fairly safe, as the task checks multiple times if they match
                Interlocked.Increment(ref PostsFlipViewerAdapter._videoGeneration);
            }
            DisposeVideoView();
            VideoPlaybackState = VideoPlaybackState.Unprepared;
            Overlay!.Visibility = ViewStates.Visible;
            ThumbnailView!.Visibility = ViewStates.Visible;
            ImageView!.Visibility = ViewStates.Visible;
        }


        /// <summary>
        /// Prepares when Unprepared. Only from Prepared does it set PlayWhenReady from
        /// AutoPlayVideos, so playback may still wait for a user resume. It then marks the binding
        /// Active.
        /// </summary>
        public void StartVideoPlayback()
        {
            if (VideoPlaybackState >= VideoPlaybackState.Active)
            {
                return;
            }
            if (!CanBeUsed())
            {
                return;
            }
            if (VideoPlaybackState == VideoPlaybackState.Unprepared)
            {
                PrepareForVideoPlayback();
            }
            if (VideoPlaybackState == VideoPlaybackState.Prepared)
            {
                try
                {
                    MediaPlayer!.PlayWhenReady = State.SettingsSet?.DeviceSettings?.AutoPlayVideos == true;
                }
                catch (Exception)
                {
                }
            }
            VideoPlaybackState = VideoPlaybackState.Active;
        }

        public void StopVideoPlayback()
        {
            if (VideoPlaybackState < VideoPlaybackState.Active)
            {
                return;
            }
            if (!CanBeUsed())
            {
                return;
            }
            // Stopping drops to Unprepared once a frame has been shown, so the next start prepares
            // the stopped player again; otherwise it drops back to Prepared.
            if (VideoPlaybackState >= VideoPlaybackState.Rendering)
            {
                VideoPlaybackState = VideoPlaybackState.Unprepared;
            }
            else
            {
                VideoPlaybackState = VideoPlaybackState.Prepared;
            }
            try
            {
                // The player is stopped after the state change, and any exception from Stop is
                // ignored.
                MediaPlayer!.Stop();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pause and resume only act once the state is Active or later and the views exist. They
        /// flip PlayWhenReady, and the counter loop then reports the change to the binder.
        /// </summary>
        public void PauseVideoPlayback()
        {
            if (VideoPlaybackState < VideoPlaybackState.Active)
            {
                return;
            }
            if (!CanBeUsed())
            {
                return;
            }
            try
            {
                MediaPlayer!.PlayWhenReady = false;
            }
            catch (Exception)
            {
            }
        }

        public void ResumeVideoPlayback()
        {
            if (VideoPlaybackState < VideoPlaybackState.Active)
            {
                return;
            }
            if (!CanBeUsed())
            {
                return;
            }
            try
            {
                MediaPlayer!.PlayWhenReady = true;
            }
            catch (Exception)
            {
            }
        }

        public Binding()
        {
        }

        /// <summary>
        /// Reattaches the texture view to the player. If ImageView has a parent other than Layout,
        /// it is moved back.
        /// </summary>
        public void RecoverViews()
        {
            if (VideoView != null)
            {
                MediaPlayer!.SetVideoTextureView(VideoView);
            }
            if (ImageView != null && ImageView.Parent != Layout)
            {
                ((ViewGroup?)ImageView.Parent)!.RemoveView(ImageView);
                // Inserting just above the overlay restores the order: thumbnail, overlay, image.
                Layout!.AddView(ImageView, Layout.IndexOfChild(Overlay) + 1);
            }
        }

        public void UpdateSizes(int width, int height, int oldWidth, int oldHeight)
        {
            try
            {
                // The resize is posted to the video view's message queue, so nothing happens
                // without a video view. Inside, the full image is refitted to the new width and
                // height.
                VideoView?.Post(() =>
                {
                    try
                    {
                        if (VideoView != null)
                        {
                            (double width, double height) size = ScaleHelper.ScaleToFitDimensions((ImageDataItem!.FullImage.Width, ImageDataItem.FullImage.Height), (width, height));
                            ViewGroup.LayoutParams? lp = VideoView.LayoutParameters;
                            lp!.Width = (int)size.width;
                            lp.Height = (int)size.height;
                            VideoView.LayoutParameters = lp;
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}

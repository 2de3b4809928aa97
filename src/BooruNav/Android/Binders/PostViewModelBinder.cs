using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.ViewPager.Widget;
using BooruNav.Android.Adapters;
using BooruNav.Android.Views;
using BooruNav.Enums;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Manager;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Bumptech.Glide.Signature;
using Java.IO;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;
using Com.Google.Android.Exoplayer2;

namespace BooruNav.Android.Binders{

	/// <summary>
	/// Binds one PostViewModel to the post viewer screen: the flip viewer, the zoom scroll views,
	/// the video controls, the operation messages, the paginator and the toolbar items. The
	/// property-to-action tables are static and shared by every instance, while each action acts on
	/// the binder passed to it.
	/// </summary>
	internal class PostViewModelBinder : IDisposable, IUIBinding{

		/// <summary>
		/// Set of bindings for PostViewModels
		/// </summary>
		private static Dictionary<string, Action<PostViewModelBinder>> listeningPostViewModelProperties = new Dictionary<string, Action<PostViewModelBinder>>();

		/// <summary>
		/// Set of properties of the post List that the Menu can handle
		/// </summary>
		private static IEnumerable<string> listeningMenuProperties = new string[]{
			"ShortestSummaryText",
			"DownloadTextIsVisible",
			"DownloadButtonIsEnabled",
			"FavoriteButtonIsEnabled",
			"IsFavorited"
		};

		/// <summary>
		/// Set of bindings for the Thumbnail of the currently zoomed ImageEntry
		/// </summary>
		private static Dictionary<string, Action<PostViewModelBinder>> listeningZoomThumbnailDataProperties = new Dictionary<string, Action<PostViewModelBinder>>();

		/// <summary>
		/// Set of bindings for the MediumImage of the currently zoomed ImageEntry
		/// </summary>
		private static Dictionary<string, Action<PostViewModelBinder>> listeningZoomMediumImageDataProperties = new Dictionary<string, Action<PostViewModelBinder>>();

		/// <summary>
		/// Set of bindings for the ZoomImage of the currently zoomed ImageEntry
		/// </summary>
		private static Dictionary<string, Action<PostViewModelBinder>> listeningZoomZoomImageDataProperties = new Dictionary<string, Action<PostViewModelBinder>>();

		/// <summary>
		/// Root layout handling the background of the Image Viewer
		/// </summary>
		internal RelativeLayout rootLayout;

		/// <summary>
		/// A scale gestures detector for the ZoomHorizontalScrollView
		/// </summary>
		ScaleGestureDetector scaleGestureDetector;

		/// <summary>
		/// A gesture detector for the ZoomHorizontalScrollView
		/// </summary>
		GestureDetector gestureDetector;

		/// <summary>
		/// The thumbnail image data of the currently zoomed ImageDataItem
		/// </summary>
		BasicImageData ZoomThumbnailData;

		/// <summary>
		/// The medium image data of the currently zoomed ImageDataItem
		/// </summary>
		BasicImageData ZoomMediumImageData;

		/// <summary>
		/// The zoom image data of the currently zoomed ImageDataItem
		/// </summary>
		BasicImageData ZoomZoomImageData;

		/// <summary>
		/// The viewmodel this binder binds
		/// </summary>
		internal PostViewModel postViewModel;

		/// <summary>
		/// Item in the AppBar for checking current downloads
		/// </summary>
		private IMenuItem checkActiveDownloadsItem;

		/// <summary>
		/// Item in the AppBar for favoriting
		/// </summary>
		private IMenuItem favoriteItem;

		/// <summary>
		/// Item in the AppBar shown instead of FavoriteItem for favoriting
		/// </summary>
		private IMenuItem favoriteItemAlt;

		/// <summary>
		/// Item in the AppBar for unfavoriting
		/// </summary>
		private IMenuItem unfavoriteItem;

		/// <summary>
		/// Item in the AppBar shown instead of UnfavoriteItem for unfavoriting
		/// </summary>
		private IMenuItem unfavoriteItemAlt;

		/// <summary>
		/// Item in the AppBar for downloading
		/// </summary>
		private IMenuItem downloadItem;

		/// <summary>
		/// Item in the AppBar for viewing the tags of the current Image
		/// </summary>
		private IMenuItem viewTagsItem;

		/// <summary>
		/// Item in the AppBar for more options about the current Image (ie. source, etc); only shown instead of favoriteItem, unfavoriteItem, and downloadItem when the width of the screen is small
		/// </summary>
		private IMenuItem moreOptionsItem;

		/// <summary>
		/// Gets/Sets the item in the AppBar for checking current downloads
		/// </summary>
		internal IMenuItem CheckActiveDownloadsItem{

			get{
				return checkActiveDownloadsItem;
			}set{
				checkActiveDownloadsItem = value;

				//prevent icon from transitioning when used multiple times within the same instance, but
				// retain the old icon
				checkActiveDownloadsItem.Icon.Mutate();

				// Looks the action up in the static table, so the table must already hold it; the
				// first binder's constructor is what registers it. Running it here brings the new
				// item in line with the current download state at once.
				listeningPostViewModelProperties[nameof(postViewModel.DownloadButtonIsEnabled)](this);
			}
		}

		/// <summary>
		/// Gets/Sets the icon of the item in the AppBar for checking for checking current downloads
		/// </summary>
		internal Drawable CheckActiveDownloadsItemIcon{

			get{
				if(CheckActiveDownloadsItem.ActionView == null){
					return CheckActiveDownloadsItem.Icon;
				}else{
					// With an ActionView the visible icon is the imageViewIcon inside that custom
					// layout, not the menu item's own Icon.
					return CheckActiveDownloadsItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).Drawable;
				}
			}set{
				if(CheckActiveDownloadsItem.ActionView != null){
					CheckActiveDownloadsItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).SetImageDrawable(value);
				}else{
					CheckActiveDownloadsItem.SetIcon(value);
				}
			}
		}

		/// <summary>
		/// Gets the TextView within the ActionView of the CheckActiveDownloadsItem
		/// </summary>
		internal TextView CheckActiveDownloadsItemBadge{

			get{
				// Returns null when the item is unset or has no ActionView. The
				// ShortestSummaryText and DownloadTextIsVisible actions use this to skip their
				// work.
				return CheckActiveDownloadsItem?.ActionView?.FindViewById<TextView>(BooruNav.Android.Resource.Id.textViewBadge);
			}
		}

		/// <summary>
		/// Gets/Sets the item in the AppBar for favoriting
		/// </summary>
		internal IMenuItem FavoriteItem{

			get{
				return favoriteItem;
			}set{
				favoriteItem = value;

				//prevent icon from transitioning when used multiple times within the same instance, but
				// retain the old icon
				favoriteItem.Icon.Mutate();

				// FavoriteButtonIsEnabled is registered as a no-op, so this call only checks that
				// the table holds the key; the favourite icon itself follows IsFavorited.
				listeningPostViewModelProperties[nameof(postViewModel.FavoriteButtonIsEnabled)](this);
			}
		}

		/// <summary>
		/// Gets/Sets the item in the AppBar shown instead of FavoriteItem for favoriting
		/// </summary>
		internal IMenuItem FavoriteItemAlt{

			get{
				return favoriteItemAlt;
			}set{
				favoriteItemAlt = value;
			}
		}

		/// <summary>
		/// Gets/Sets the icon of the item in the AppBar for favoriting
		/// </summary>
		internal Drawable FavoriteItemIcon{

			get{
				if(FavoriteItem.ActionView == null){
					return FavoriteItem.Icon;
				}else{
					return FavoriteItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).Drawable;
				}
			}set{
				if(FavoriteItem.ActionView != null){
					FavoriteItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).SetImageDrawable(value);
				}else{
					FavoriteItem.SetIcon(value);
				}
			}
		}

		/// <summary>
		/// Gets/Sets the item in the AppBar shown instead of the unfavoriting item
		/// </summary>
		internal IMenuItem UnfavoriteItemAlt{

			get{
				return unfavoriteItemAlt;
			}set{
				unfavoriteItemAlt = value;
			}
		}

		/// <summary>
		/// Gets/Sets the item in the AppBar for downloading
		/// </summary>
		internal IMenuItem DownloadItem{

			get{
				return downloadItem;
			}set{
				downloadItem = value;

				//prevent icon from transitioning when used multiple times within the same instance, but
				// retain the old icon
				downloadItem.Icon.Mutate();

				// The same DownloadButtonIsEnabled action runs from both the
				// CheckActiveDownloadsItem setter and this one, since it reads DownloadItem.
				listeningPostViewModelProperties[nameof(postViewModel.DownloadButtonIsEnabled)](this);
			}
		}

		/// <summary>
		/// Gets/Sets the icon of the item in the AppBar for downloading
		/// </summary>
		internal Drawable DownloadItemIcon{

			get{
				if(DownloadItem.ActionView == null){
					return DownloadItem.Icon;
				}else{
					return DownloadItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).Drawable;
				}
			}set{
				if(DownloadItem.ActionView != null){
					DownloadItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).SetImageDrawable(value);
				}else{
					DownloadItem.SetIcon(value);
				}
			}
		}

		/// <summary>
		/// Gets/Sets the item in the AppBar for viewing the tags of the current Image
		/// </summary>
		internal IMenuItem ViewTagsItem{

			get{
				return viewTagsItem;
			}set{
				viewTagsItem = value;
			}
		}

		/// <summary>
		/// Gets/Sets the icon of the item in the AppBar for viewing the tags of the current Image
		/// </summary>
		internal Drawable ViewTagsItemIcon{

			get{
				if(ViewTagsItem.ActionView == null){
					return ViewTagsItem.Icon;
				}else{
					return ViewTagsItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).Drawable;
				}
			}set{
				if(ViewTagsItem.ActionView != null){
					ViewTagsItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).SetImageDrawable(value);
				}else{
					ViewTagsItem.SetIcon(value);
				}
			}
		}

		/// <summary>
		/// Gets/Sets the item in the AppBar for more options about the current Image (ie. source, etc); only shown instead of favoriteItem, unfavoriteItem, and downloadItem when the width of the screen is small
		/// </summary>
		internal IMenuItem MoreOptionsItem{

			get{
				return moreOptionsItem;
			}set{
				moreOptionsItem = value;
			}
		}

		/// <summary>
		/// Gets/Sets the icon of the item in the AppBar for more options about the current Image (ie. source, etc); only shown instead of favoriteItem, unfavoriteItem, and downloadItem when the width of the screen is small
		/// </summary>
		internal Drawable MoreOptionsItemIcon{

			get{
				if(MoreOptionsItem.ActionView == null){
					return MoreOptionsItem.Icon;
				}else{
					return MoreOptionsItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).Drawable;
				}
			}set{
				if(MoreOptionsItem.ActionView != null){
					MoreOptionsItem.ActionView.FindViewById<ImageView>(BooruNav.Android.Resource.Id.imageViewIcon).SetImageDrawable(value);
				}else{
					MoreOptionsItem.SetIcon(value);
				}
			}
		}

		/// <summary>
		/// Gets the icon shown next to download operation messages, tinted in the current operation message color
		/// </summary>
		private Drawable OperationDownloadIcon{
			get{
				return GetTintedOperationIcon(Resource.Drawable.DownloadIcon);
			}
		}

		/// <summary>
		/// Gets the icon shown next to favorite operation messages, tinted in the current operation message color
		/// </summary>
		private Drawable OperationFavoriteIcon{
			get{
				return GetTintedOperationIcon(Resource.Drawable.FavoriteIcon);
			}
		}

		/// <summary>
		/// Gets the icon shown next to failed operation messages, tinted in the current operation message color
		/// </summary>
		private Drawable OperationWarningIcon{
			get{
				return GetTintedOperationIcon(Resource.Drawable.WarningIcon);
			}
		}

		/// <summary>
		/// Loads a mutable copy of the given drawable and tints it in the color of the current operation message
		/// </summary>
		private Drawable GetTintedOperationIcon(int drawableId){
			// Mutate gives this drawable its own state, so the tint below does not change other
			// uses of the same resource. A new icon is built on every call because the tint
			// depends on the current message colour.
			Drawable icon = ResourcesCompat.GetDrawable(activity.Resources, drawableId, null).Mutate();
			Color tint = ThemeManager.CurrentTheme.WhiteColor;
			// Error and Confirmed both map to the danger colour, Warning maps to the warning
			// colour, and White and any other value keep white.
			switch(postViewModel.OperationMessageColor){
				case PostViewModel.OperationMessageColorOption.Warning:
					tint = ThemeManager.CurrentTheme.WarningColor;
					break;
				case PostViewModel.OperationMessageColorOption.Error:
				case PostViewModel.OperationMessageColorOption.Confirmed:
					tint = ThemeManager.CurrentTheme.DangerColor;
					break;
				case PostViewModel.OperationMessageColorOption.White:
					break;
			}
			DrawableCompat.SetTint(icon, tint.ToArgb());
			return icon;
		}

		/// <summary>
		/// The PostsFlipViewerAdapter for the "main" flipViewer, which is done so, so the menu can be applied to it
		/// </summary>
		private PostsFlipViewerAdapter postsFlipViewerAdapter;

		/// <summary>
		/// The toolbar of this binder
		/// </summary>
		internal AndroidX.AppCompat.Widget.Toolbar toolbar;

		/// <summary>
		/// The verticalScrollView of this binder for zooming
		/// </summary>
		private ScrollView zoomVerticalScrollView;

		/// <summary>
		/// The horizontalScrollView of this binder for zooming
		/// </summary>
		private HorizontalScrollView zoomHorizontalScrollView;

		/// <summary>
		/// The postFlipViewer of this binder
		/// </summary>
		internal PostFlipViewer flipViewer;

		/// <summary>
		/// Context of the binder
		/// </summary>
		private Context context;

		/// <summary>
		/// The activity to which the UI elements are attached
		/// </summary>
		internal AppCompatActivity activity;

		/// <summary>
		/// The imageView displaying the thumbnail of the zoomed image
		/// </summary>
		private ThreadSafeImageView zoomThumbnailDataView;

		/// <summary>
		/// The imageView displaying the medium image of the zoomed image
		/// </summary>
		private ThreadSafeImageView zoomMediumImageDataView;

		/// <summary>
		/// The imageView displaying the zoom image of the zoomed image
		/// </summary>
		private ThreadSafeImageView zoomZoomImageDataView;

		/// <summary>
		/// The layout containing all elements that are (potentially) stacked on top of each other (specifically the zoomThumbnailDataView, zoomMediumImageDataView, and zoomZoomImageDataView)
		/// </summary>
		private LinearLayout zoomLinearLayout;

		/// <summary>
		/// The child of the zoomLinearLayout containing the zoom image views and the overlay with a 'Loading' message
		/// </summary>
		private FrameLayout zoomFrameLayout;

		/// <summary>
		/// The FrameLayout between/around zoomThumbnailDataView, zoomMediumImageDataView, and zoomZoomImageDataView, between which it serves as a border placeholder, and which it underlays
		/// </summary>
		private FrameLayout zoomOverlay;

		/// <summary>
		/// A TextureView to display Video content in the FlipViewer
		/// </summary>
		private TextureView videoView;

		/// <summary>
		/// A LinearLayout containing the visible controls of the currently open mediaPlayer
		/// </summary>
		internal LinearLayout llMediaPlayer;

		/// <summary>
		/// A button to enable sound
		/// </summary>
		internal ImageButton btnSound;

		/// <summary>
		/// A button to mute
		/// </summary>
		internal ImageButton btnMute;

		/// <summary>
		/// A button to rewind the currently open video
		/// </summary>
		internal ImageButton btnBackward;

		/// <summary>
		/// A button to pause
		/// </summary>
		internal ImageButton btnPause;

		/// <summary>
		/// A button to play
		/// </summary>
		internal ImageButton btnPlay;

		/// <summary>
		/// A button to fast-forward the currently open video
		/// </summary>
		internal ImageButton btnForward;

		/// <summary>
		/// A TextView displaying the current time
		/// </summary>
		internal TextView tvCurrent;

		/// <summary>
		/// A SeekBar displaying the current time, along with tvCurrent and tvEnd
		/// </summary>
		internal SeekBar sbCurrent;

		/// <summary>
		/// A TextView displaying the total duration of the video
		/// </summary>
		internal TextView tvEnd;

		/// <summary>
		/// A LinearLayout containing status messages
		/// </summary>
		internal LinearLayout llMessages;

		/// <summary>
		/// A Downloading symbol
		/// </summary>
		private ImageView ivDownloading;

		/// <summary>
		/// A favoriting symbol
		/// </summary>
		private ImageView ivFavoriting;

		/// <summary>
		/// An error symbol
		/// </summary>
		private ImageView ivWarning;

		/// <summary>
		/// A TextView showing operation messages
		/// </summary>
		private TextView tvOperationMessage;

		/// <summary>
		/// A LinearLayout which empty, to be visualized during media playback (and thus displayed above lllvMediaPlayer)
		/// </summary>
		internal LinearLayout llFiller;

		/// <summary>
		/// A RelativeLayout containing info about the current paginator state
		/// </summary>
		internal RelativeLayout rlPaginator;

		/// <summary>
		/// A symbol displaying the type of the current item
		/// </summary>
		private ImageView ivContentType;

		/// <summary>
		/// A TextView displaying the type of the current item
		/// </summary>
		private TextView tvContentType;

		/// <summary>
		/// A View containing the 'progress' of the paginator
		/// </summary>
		private View vPaginatorProgress;

		/// <summary>
		/// A View containing the 'remaining' of the paginator
		/// </summary>
		private View vPaginatorRemaining;

		/// <summary>
		/// A TextView displaying the Paginator status
		/// </summary>
		private TextView tvPaginatorStatus;

		/// <summary>
		/// True when the client touches the progress bar
		/// </summary>
		private bool _touchMode = false;


		/// <summary>
		/// True when the progress is set silently
		/// </summary>
		private bool _silentPlaybackProgressChanged;

		/// <summary>
		/// Contains the new progress
		/// </summary>
		private int _setPlaybackProgress = -1;

		/// <summary>
		/// True if OnGestureDetector_DoubleTap was triggered, and OnGestureDetector_SingleTapConfirmed should thus be ignored
		/// </summary>
		private bool hadJustDoubleTapped = false;

		/// <summary>
		/// The current state of playback
		/// </summary>
		private PlaybackState _playbackState;

		/// <summary>
		/// The bindings that have been prepared for playback
		/// </summary>
		private List<PostsFlipViewerAdapter.Binding> preparedForPlayback = new List<PostsFlipViewerAdapter.Binding>();


		/// <summary>
		/// True if the instance has been destroyed
		/// </summary>
		private bool destroyed = false;

		/// <summary>
		/// The previously instanced MediaPlayer that has not yet been garbage-collected
		/// </summary>
		private ImageDataItem previousVideoItem;


		/// <summary>
		/// True while a viewmodel is bound
		/// </summary>
		public bool IsBound{

			get{
				return BoundItem != null;
			}
		}

		/// <summary>
		/// The bound viewmodel
		/// </summary>
		public ObservableObject BoundItem {
			get{
				return postViewModel;
			}
			set{
				postViewModel = (PostViewModel)value;
			}
		}

		/// <summary>
		/// Binding initializer
		/// </summary>
		/// <param name="activity">
		/// The Activity hosting the UI Elements being controlled
		/// </param>
		/// <param name="context">
		/// The Context of the Activity being controlled
		/// </param>
		/// <param name="zoomHorizontalScrollView">
		/// HorizontalScrollView used by this binder to zoom in on the displayed post
		/// </param>
		/// <param name="zoomVerticalScrollView">
		/// ScrollView used by this binder to zoom in on the displayed post
		/// </param>
		/// <param name="zoomLinearLayout">
		/// LinearLayout in which zoomed posts are displayed
		/// </param>
		/// <param name="viewModel">
		/// The ViewModel describing the UI body
		/// </param>
		public PostViewModelBinder(AppCompatActivity activity, Context context, HorizontalScrollView zoomHorizontalScrollView, ScrollView zoomVerticalScrollView, LinearLayout zoomLinearLayout, PostViewModel viewModel){
			
			//initiate the gestureDetector
			gestureDetector = new GestureDetector(context, new GestureDetector.SimpleOnGestureListener());

			//toggle the menu overlays on confirmed single taps
			gestureDetector.SingleTapConfirmed += GestureDetector_SingleTapConfirmed;

			//initiate the scaleGestureDetector
			scaleGestureDetector = new ScaleGestureDetector(context, new ZoomGestureListener(viewModel));

			//store params
			this.activity = activity;
			this.context = context;
			this.zoomHorizontalScrollView = zoomHorizontalScrollView;
			this.zoomVerticalScrollView = zoomVerticalScrollView;
			this.zoomLinearLayout = zoomLinearLayout;

			//initiate the nonstatic part of the UI
			rootLayout = activity.FindViewById<RelativeLayout>(Resource.Id.rlPostBase);

			//get the flipViewer
			flipViewer = activity.FindViewById<PostFlipViewer>(Resource.Id.vpImageFlipViewer);

			llMediaPlayer = activity.FindViewById<LinearLayout>(Resource.Id.llMediaPlayer);
			btnSound = activity.FindViewById<ImageButton>(Resource.Id.btnSound);
			btnMute = activity.FindViewById<ImageButton>(Resource.Id.btnMute);
			btnBackward = activity.FindViewById<ImageButton>(Resource.Id.btnBackward);
			btnPause = activity.FindViewById<ImageButton>(Resource.Id.btnPause);
			btnPlay = activity.FindViewById<ImageButton>(Resource.Id.btnPlay);
			btnForward = activity.FindViewById<ImageButton>(Resource.Id.btnForward);
			tvCurrent = activity.FindViewById<TextView>(Resource.Id.tvCurrentTime);
			sbCurrent = activity.FindViewById<SeekBar>(Resource.Id.sbCurrentTime);
			tvEnd = activity.FindViewById<TextView>(Resource.Id.tvToTime);
			llMessages = activity.FindViewById<LinearLayout>(Resource.Id.llMessages);
			ivDownloading = activity.FindViewById<ImageView>(Resource.Id.ivDownloadingSymbol);
			ivFavoriting = activity.FindViewById<ImageView>(Resource.Id.ivFavoritingSymbol);
			ivWarning = activity.FindViewById<ImageView>(Resource.Id.ivWarningSymbol);
			tvOperationMessage = activity.FindViewById<TextView>(Resource.Id.tvOperationMessage);
			llFiller = activity.FindViewById<LinearLayout>(Resource.Id.llFiller);
			rlPaginator = activity.FindViewById<RelativeLayout>(Resource.Id.rlPaginator);
			ivContentType = activity.FindViewById<ImageView>(Resource.Id.ivContentType);
			tvContentType = activity.FindViewById<TextView>(Resource.Id.tvContentType);
			vPaginatorProgress = activity.FindViewById<View>(Resource.Id.vPaginatorProgress);
			vPaginatorRemaining = activity.FindViewById<View>(Resource.Id.vPaginatorRemaining);
			tvPaginatorStatus = activity.FindViewById<TextView>(Resource.Id.tvPaginatorStatus);
			btnBackward.Click += BtnBackward_Click;
			btnPause.Click += BtnPause_Click;
			btnPlay.Click += BtnPlay_Click;
			btnForward.Click += BtnForward_Click;
			btnMute.Click += BtnMute_Click;
			btnSound.Click += BtnSound_Click;
			sbCurrent.ProgressChanged += SbCurrent_ProgressChanged;
			sbCurrent.StartTrackingTouch += SbCurrent_StartTrackingTouch;
			sbCurrent.StopTrackingTouch += SbCurrent_StopTrackingTouch;
			// Builds the start state from the device settings: Playing only when AutoPlayVideos is
			// true, Muted only when IsMuted is true, and neither when the settings are null.
			// SetPlaybackState writes IsMuted back through State.SettingsSet.DeviceSettings
			// without a null check, so those settings must exist by this point.
			SetPlaybackState((State.SettingsSet?.DeviceSettings?.AutoPlayVideos==true ? PlaybackState.Playing : 0) | (State.SettingsSet?.DeviceSettings?.IsMuted == true  ? PlaybackState.Muted : 0));

			OverrideTheme();

			toolbar = activity.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

			// save and set the ViewModel provided
			postViewModel = viewModel;
			//create new ZoomImageDataItemViews as needed, and generally reset them
			Instantiate();

			//apply the touchListeners to zoomVerticalScrollView and zoomHorizontalScrollView
			zoomVerticalScrollView.SetOnTouchListener(new VerticalScrollListener(zoomHorizontalScrollView, zoomVerticalScrollView, gestureDetector));
			zoomHorizontalScrollView.OverScrollMode = OverScrollMode.Never;
			zoomHorizontalScrollView.SetOnTouchListener(new HorizontalScrollListener(postViewModel, zoomHorizontalScrollView, zoomVerticalScrollView, gestureDetector, scaleGestureDetector).BindTo(this));

			//set up the flipViewer with its adapter
			postsFlipViewerAdapter = new PostsFlipViewerAdapter(activity, context, toolbar, (ViewGroup)flipViewer, viewModel, viewModel.Items, this);
			flipViewer.Adapter = postsFlipViewerAdapter;
			flipViewer.PageSelected += FlipViewer_PageSelected;
			// PageSelected is already subscribed here, so moving to the stored index can run
			// FlipViewer_PageSelected before the property bindings below are registered.
			flipViewer.CurrentItem = viewModel.SelectedIndex;
			// Keeps the viewmodel's layout size current and passes every resize to the bindings
			// prepared for playback, so their video surfaces can resize with it.
			flipViewer.SizeChanged += ((int width, int height, int oldWidth, int oldHeight) => {
				viewModel.FlipViewerLayoutHeight = height;
				viewModel.FlipViewerLayoutWidth = width;
				foreach(PostsFlipViewerAdapter.Binding binding in preparedForPlayback){
					binding.UpdateSizes(width, height, oldWidth, oldHeight);
				}
			});

			//subscribe to postViewModel's property changes
			postViewModel.PropertyChanged += PostViewModel_PropertyChanged;

			//register bindings to the postViewModel
			RegisterPostViewModelBindingsActions();

			//register bindings to the ZoomThumbnailData/Medium/Zoom
			RegisterZoomThumbnailDataBindingsActions();
			RegisterZoomMediumImageDataBindingsActions();
			RegisterZoomZoomImageDataBindingsActions();

			//explicity update all fields
			foreach(KeyValuePair<string, Action<PostViewModelBinder>> action in listeningPostViewModelProperties){
				action.Value(this);
			}
		}

		/// <summary>
		/// Updates the Theme of this UI; (interally called on setup)
		/// </summary>
		private void OverrideTheme(){
			ThemeHelper.ApplyThemeTo(
				activity: activity,
				seekBars: new SeekBar[]{
					sbCurrent
				}
			);
		}

		/// <summary>
		/// Performs an action when 'Enable Sound'-Button is clicked
		/// </summary>
		private void BtnSound_Click(object sender, EventArgs e){
			try{
				if(CurrentIsVideoItem){
					
					PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
						(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem==postViewModel.SelectedItem
					);

					if(info != null) {

						// btnSound is the button shown while sound is on (see SetPlaybackState),
						// so tapping it mutes: volume 0 and the Muted flag set.
						info.MediaPlayer.Volume = 0f;
						SetPlaybackState(_playbackState | PlaybackState.Muted);
					}
				}
			}catch(ObjectDisposedException){ }
		}

		/// <summary>
		/// Performs an action when the 'Disable Sound'-Button is clicked
		/// </summary>
		private void BtnMute_Click(object sender, EventArgs e){
			try{
				if(CurrentIsVideoItem){
					PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
						(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem==postViewModel.SelectedItem
					);

					if(info != null) {

						// btnMute is the button shown while muted, so tapping it restores full
						// volume and clears the Muted flag.
						info.MediaPlayer.Volume = 1f;
						SetPlaybackState(_playbackState & ~PlaybackState.Muted);
					}
				}
			}catch(ObjectDisposedException){ }
		}


		/// <summary>
		/// Performs an action when the media timer SeekBar's touch is started
		/// </summary>
		private void SbCurrent_StartTrackingTouch(object sender, SeekBar.StartTrackingTouchEventArgs e){
			_touchMode = true;
		}

		/// <summary>
		/// Performs an action when the media timer SeekBar's touch is stopped
		/// </summary>
		private void SbCurrent_StopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs e){
			
			_touchMode = false;

			// -1 means no position was picked while dragging. The value is reset before seeking,
			// so each drag seeks at most once.
			if(_setPlaybackProgress != -1){

				// save value before resetting as _setPlaybackProgress
				int setOldPlaybackProgress = _setPlaybackProgress;
				_setPlaybackProgress = -1;

				try{
					if(CurrentIsVideoItem){

						PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
							(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem==postViewModel.SelectedItem
						);

						// SeekBar progress is in seconds and the player works in milliseconds. For
						// example, progress 12 seeks to 12000 ms, and only when that is before the
						// duration. A position at or past the end is dropped.
						if(info != null && setOldPlaybackProgress*1000 < info.MediaPlayer.Duration) {
							SetSeekedPos(info.MediaPlayer, setOldPlaybackProgress*1000);
						}
					}
				}catch(ObjectDisposedException){ }
			}
		}

		/// <summary>
		/// Performs an action when the media timer SeekBar's progress is changed
		/// </summary>
		private void SbCurrent_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e){
			
			// Progress set by code (SetPlaybackData and SetPlaybackSecond) is not from the user
			// and must not turn into a seek.
			if(!e.FromUser){
				return;
			}
			
			// While a finger is on the bar, only the latest position is stored; StopTrackingTouch
			// then seeks once.
			if(_touchMode){ // don't set PlaybackProgress while user is setting it through touch to avoid sending many requests
				_setPlaybackProgress = e.Progress;
			}else{

				try{
					if(CurrentIsVideoItem){

						PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
							(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem == postViewModel.SelectedItem
						);

						if(info != null && e.Progress*1000 < info.MediaPlayer.Duration) {
							SetSeekedPos(info.MediaPlayer, e.Progress * 1000);
						}
					}
				}catch(ObjectDisposedException){ }
			}
		}

		/// <summary>
		/// Performs an action when the RewindButton is clicked
		/// </summary>
		private void BtnBackward_Click(object sender, EventArgs e){
			try{
				if(CurrentIsVideoItem){

					PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
						(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem==postViewModel.SelectedItem
					);

					if(info != null){
						// Clips shorter than 40000 ms step back 5000 ms, longer ones 10000 ms. For
						// example, a 30 s clip at 3000 ms passes -2000 to SetSeekedPos; no
						// clamping is done here.
						SetSeekedPos(info.MediaPlayer, info.MediaPlayer.CurrentPosition - (
							(info.MediaPlayer.Duration < 40000) ? 
							/* time is short -> jump only 5s */ 5000 : 
							/* time is longer ->  use usual jumps of 10s */ 10000
						));	
					}
				}
			}catch(ObjectDisposedException){ }
		}

		/// <summary>
		/// Performs an action when the FastForwardButton is clicked
		/// </summary>
		private void BtnForward_Click(object sender, EventArgs e){
			try{
				if(CurrentIsVideoItem){

					PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
						(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem==postViewModel.SelectedItem
					);

					if(info != null){
						// The same step sizes apply forward. For example, a 60 s clip at 55000 ms
						// asks for 65000 ms, which is past the duration.
						SetSeekedPos(info.MediaPlayer, info.MediaPlayer.CurrentPosition + (
							(info.MediaPlayer.Duration < 40000) ? 
							/* time is short -> jump only 5s */ 5000 : 
							/* time is longer ->  use usual jumps of 10s */ 10000
						));
					}
				}
			}catch(ObjectDisposedException){ }
		}

		/// <summary>
		/// Performs an action when the ResumeButton is clicked
		/// </summary>
		private void BtnPlay_Click(object sender, EventArgs e){
			try{
				if(CurrentIsVideoItem){

					PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
						(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem == postViewModel.SelectedItem
					);

					if(info != null){
						info.MediaPlayer.PlayWhenReady = true;
						SetPlaybackState(_playbackState | PlaybackState.Playing);

						// When playback stands within 35 ms of the end, pressing play restarts
						// from 0 instead of resuming at the end.
						if(info.MediaPlayer.CurrentPosition + 35 > info.MediaPlayer.Duration){
							SetSeekedPos(info.MediaPlayer, 0);
						}
					}
				}
			}catch(ObjectDisposedException){ }
		}

		/// <summary>
		/// Performs an action when the PauseButton is clicked
		/// </summary>
		private void BtnPause_Click(object sender, EventArgs e){
			try{
				if(CurrentIsVideoItem){

					PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
						(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem == postViewModel.SelectedItem
					);

					if(info != null){
						info.MediaPlayer.PlayWhenReady = false;
						// Pausing also clears Seeking, which makes SetPlaybackState reset
						// SeekedPos to -1.
						SetPlaybackState(_playbackState & ~PlaybackState.Playing & ~PlaybackState.Seeking);
					}
				}
			}catch(ObjectDisposedException){ }
		}

		/// <summary>
		/// Updates all Menu Buttons to the current values
		/// </summary>
		internal void UpdateMenuButtons(){
			foreach(string prop in listeningMenuProperties){
				// Sends synthetic change events, so the menu updates go through the same
				// marshalled path as real viewmodel changes.
				PostViewModel_PropertyChanged(this, new PropertyChangedEventArgs(prop));
			}
		}

		/// <summary>
		/// Called when a single tap on the zoom view is confirmed
		/// </summary>
		private void GestureDetector_SingleTapConfirmed(object sender, GestureDetector.SingleTapConfirmedEventArgs e){

			// remember if the item had just been doubletapped, so the singleTapConfirmedMethod skips one call
			if(hadJustDoubleTapped){
				hadJustDoubleTapped = false;
				// A double tap is followed by a confirmed single tap. Skipping exactly one keeps a
				// zoom double tap from also toggling the overlays.
				return; //only one of the two are applied
			}

			postViewModel.DisplayMenuOverlays = !postViewModel.DisplayMenuOverlays;
		}

		/// <summary>
		/// Creates the UI Elements or recreates them as needed
		/// </summary>
		private void Instantiate(){

			// Builds the zoom views only when one of them is missing. Because the views are
			// attached to zoomLinearLayout, running this again with all of them present would add
			// a second frame.
			if(NeedsView()){
				//initiate zoomFrameLayout
				var fLayout = new FrameLayout(context);
				fLayout.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
				fLayout.SetPadding(0, 0, 0, 0);

				//initiate zoomThumbnailDataView
				ThreadSafeImageView tdView = new ThreadSafeImageView(context);
				// The three image views fill the same FrameLayout and stack in the order they are
				// added: thumbnail, loading overlay, medium image, zoom image. Later children draw
				// on top.
				tdView.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.NoGravity);
				tdView.SetPadding(0, 0, 0, 0);

				fLayout.AddView(tdView);

				//initiate zoomOverlay
				FrameLayout overlay = new FrameLayout(context);
				// The loading overlay takes a fifth of the long and short screen sides. For
				// example, a 1080x1920 screen gives 384x216.
				overlay.LayoutParameters = new FrameLayout.LayoutParams((int)Math.Max(State.Screen.Width, State.Screen.Height) / 5, (int)Math.Min(State.Screen.Width, State.Screen.Height) / 5, GravityFlags.Center);
				overlay.SetPadding(0, 0, 0, 0);
				overlay.SetBackgroundColor(ThemeManager.CurrentTheme.LoadingBackgroundColor);

				TextView overlayText = new TextView(context);
				overlayText.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, GravityFlags.Center);
				overlayText.TextAlignment = TextAlignment.Gravity;
				overlayText.Gravity = GravityFlags.Center;
				// SetForegroundGravity is only called from API 23 on.
				if((int)Build.VERSION.SdkInt >= 23)
					overlayText.SetForegroundGravity(GravityFlags.Center);
				
				overlayText.SetPadding(0, 0, 0, 0);
				overlayText.Text = "Loading...";
				// The loading text blends the loading background colour with white at a 0.65
				// ratio, so it stays readable on that background.
				overlayText.SetTextColor(DalbeNia.Common.Helpers.ColorHelper.BlendColors(ThemeManager.CurrentTheme.LoadingBackgroundColor, Color.White, 0.65));
				overlay.AddView(overlayText);

				fLayout.AddView(overlay);

				//initialize zoomMediumImageDataView
				ThreadSafeImageView miView = new ThreadSafeImageView(context);
				miView.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.NoGravity);
				miView.SetPadding(0, 0, 0, 0);

				fLayout.AddView(miView);

				//initiate zoomZoomImageDataView
				ThreadSafeImageView zView = new ThreadSafeImageView(context);
				zView.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.NoGravity);
				zView.SetPadding(0, 0, 0, 0);

				fLayout.AddView(zView);

				//store new objects
				zoomThumbnailDataView = tdView;
				zoomMediumImageDataView = miView;
				zoomZoomImageDataView = zView;

				zoomFrameLayout = fLayout;
				zoomOverlay = overlay;

				//show new ZoomImageEntryMediumView
				zoomLinearLayout.AddView(fLayout);
			}
		}

		private void InstantiateVideoView(){
			// An earlier video surface is removed before a new one is made. The zoom bitmaps are
			// cleared first so the new surface does not show old frames behind it.
			if(videoView != null){
				//clear images required by  videoView
				zoomThumbnailDataView.SetImageBitmap(null);
				zoomMediumImageDataView.SetImageBitmap(null);
				zoomZoomImageDataView.SetImageBitmap(null);

				//reset video view
				DisposeVideoView();
			}

			//initiate the videoView
			TextureView newView = new TextureView(activity);
			newView.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.NoGravity);
			newView.SetPadding(0, 0, 0, 0);

			//add videoview below the other visible content, but above the bitmaps
			zoomFrameLayout.AddView(newView, 0);

			//store new objects
			videoView = newView;
		}

		public void DisposeVideoView(){
			if(videoView != null){
				//remove videoView from its Layout
				zoomFrameLayout?.RemoveView(videoView);

				GCHelper.DisposeAndSetNull(ref videoView);
			}
		}

		/// <summary>
		/// Called when a different post is selected in the flipViewer
		/// </summary>
		private void FlipViewer_PageSelected(object sender, ViewPager.PageSelectedEventArgs e){

			// The viewmodel's selection follows the pager, and everything below reads
			// postViewModel.SelectedItem.
			postViewModel.SelectedIndex = e.Position;

			if(postViewModel.SelectedItem != null){
				// restore images in case previously had been nulled to save memory
				postsFlipViewerAdapter.GetBinding(postViewModel.SelectedIndex)?.RecoverViews();

				//set correct image on zoomZoomImage unless the performance quality mode is active
				if(State.SettingsSet?.DeviceSettings?.ImageQualityMode != null &&
				   State.SettingsSet?.DeviceSettings?.ImageQualityMode != ImageQualityMode.Performance &&
				   postViewModel.SelectedItem.ZoomImage.DisplayHandler == DisplayHandler.Glide)
				{
					State.BooruAPIHandler?.GetGlideImageRequestTo(postViewModel.SelectedItem.ZoomImage, Glide.With(zoomZoomImageDataView))
						.Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumOrZoomImageLoadedListener>().BindTo(this))
						.Apply(RequestOptions.FormatOf(Bumptech.Glide.Load.DecodeFormat.PreferArgb8888))
						.Apply(RequestOptions.OverrideOf((int)postViewModel.SelectedItem.ZoomImage.DecodeWidth, (int)postViewModel.SelectedItem.ZoomImage.DecodeHeight))
						.Into(zoomZoomImageDataView);
				}

				//prepare for video playback
				PrepareForVideoPlayback();
			}
		}

		/// <summary>
		/// Converts an amount of seconds into a clock timestamp in the format "--:--"
		/// </summary>
		/// <returns>
		/// The resulting timestamp
		/// </returns>
		/// <param name="seconds">The amount of seconds</param>
		private string ToClockFormat(int seconds){
			// Minutes are not wrapped into hours. For example, 125 gives "02:05" and 6000 gives
			// "100:00".
			return $"{seconds / 60:D2}:{seconds % 60:D2}";
		}

		/// <summary>
		/// Sets the media timer values
		/// </summary>
		internal void SetPlaybackData(int currentTime, int duration){

			// Marks the progress changes below as set by code. The FromUser check in
			// SbCurrent_ProgressChanged already drops them.
			_silentPlaybackProgressChanged = true;

			// -1 means unknown: the bar is emptied and "--:--" is shown instead of a time.
			if(currentTime == -1){
				sbCurrent.Progress = 0;
				tvCurrent.Text = "--:--";
				sbCurrent.SecondaryProgress = 0;
			}else{
				sbCurrent.Max = duration;
				sbCurrent.Progress = currentTime;
				tvCurrent.Text = ToClockFormat(currentTime);
			}

			if(duration == -1){
				// Max becomes 1, not 0, when the duration is unknown.
				sbCurrent.Max = 1;
				tvEnd.Text = "--:--";

			}else{
				sbCurrent.Max = duration;
				tvEnd.Text = ToClockFormat(duration);
			}

			_silentPlaybackProgressChanged = false;
		}

		/// <summary>
		/// Called potentially once per second to set the current value of the media timer
		/// </summary>
		internal void SetPlaybackSecond(int currentTime, int buffered){

			_silentPlaybackProgressChanged = true;

			if(currentTime == -1){
				sbCurrent.Progress = 0;
				tvCurrent.Text = "--:--";
			}else{
				sbCurrent.Progress = currentTime;
				tvCurrent.Text = ToClockFormat(currentTime);
				// The buffered amount is capped at the bar's Max, so a buffer reported past the
				// end still draws as full.
				sbCurrent.SecondaryProgress = Math.Min(sbCurrent.Max, buffered);
			}
			_silentPlaybackProgressChanged = false;
		}


		/// <summary>
		/// True when a Video is being played
		/// </summary>
		internal bool IsPlaying{
			get{
				// PlaybackState is used as a set of bit flags; Playing, Muted and Seeking are
				// tested one by one.
				return (_playbackState & PlaybackState.Playing) != 0;
			}
		}

		/// <summary>
		/// True when a media player is being seeked
		/// </summary>
		internal bool IsSeeking{
			get{
				return (_playbackState & PlaybackState.Seeking) != 0;
			}
		}

		/// <summary>
		/// The position to which a VideoPlayer has last been seeked; currentPlayerState will be seeked to this position as soon as the player is ready
		/// </summary>
		internal long SeekedPos{
			// -1 means no seek is pending. Only SetSeekedPos sets a real position, and
			// SetPlaybackState resets it whenever Seeking is not in the new state.
			get; private set;
		} = -1;

		/// <summary>
		/// Seek to a certain position in miliunits
		/// </summary>
		internal void SetSeekedPos(SimpleExoPlayer mediaPlayer, long pos){
			// Positions are in milliseconds. The player receives the value as given, with no range
			// check here.
			mediaPlayer.SeekTo(pos);
			SeekedPos = pos;

			//update state
			_playbackState |= PlaybackState.Seeking;
		}

		/// <summary>
		/// Change to display the "playing" or "paused" menu based on the playback status passed
		/// </summary>
		/// <param name="playbackState">The new playback state</param>
		internal void SetPlaybackState(PlaybackState playbackState){
			// Exactly one of play and pause is visible: pause while playing, play while paused.
			if((playbackState & PlaybackState.Playing) != 0){
				//visualize playing
				btnPlay.Visibility = ViewStates.Gone;
				btnPause.Visibility = ViewStates.Visible;
			}else{
				//visualize paused
				btnPause.Visibility = ViewStates.Gone;
				btnPlay.Visibility = ViewStates.Visible;
			}

			// Exactly one of mute and sound is visible. The choice is also saved to the device
			// settings, so the next binder starts with the same mute state.
			if((playbackState & PlaybackState.Muted) != 0){
				//visualize muted
				btnMute.Visibility = ViewStates.Visible;
				btnSound.Visibility = ViewStates.Gone;

				//save the fact that this player is muted
				State.SettingsSet.DeviceSettings.IsMuted = true;
			}else{
				//visualize unmuted
				btnMute.Visibility = ViewStates.Gone;
				btnSound.Visibility = ViewStates.Visible;

				//save the fact that this player is unmuted
				State.SettingsSet.DeviceSettings.IsMuted = false;
			}

			//update position
			if((playbackState & PlaybackState.Seeking) == 0){
				SeekedPos = -1;
			}

			_playbackState = playbackState;
		}

		/// <summary>
		/// Prepares the items loaded for video playback, and destroys the references set up for old (potential) video playbacks
		/// </summary>
		private void PrepareForVideoPlayback(){
			// With no items there is nothing to prepare, and the index math below would give an
			// invalid range.
			if(postViewModel.Items.Count == 0){
				return;
			}

			// Playback bindings are only added or removed under this lock. Monitor locks are
			// re-entrant, so StartOrStopVideoPlayback can call back in on the same thread.
			lock(preparedForPlayback){

				// figure out the amount of bindings forward and backward to keep a prepared flag for video playback
				int nFor = 0;
				int nBck = 0;

				// Every branch here and in the data-saving switch leaves nFor and nBck at 0, so
				// the prepared window is the selected post only. For example, SelectedIndex 5
				// gives first = last = 5.
				switch(State.SettingsSet.DeviceSettings.ImageQualityMode){
				case ImageQualityMode.Quality:
					nFor = nBck = 0;
					break;
				case ImageQualityMode.Balanced:
					nFor = nBck = 0;
					break;
				case ImageQualityMode.Performance:
					break;
				}

				switch(DeviceResourcesManager.DataSavingMode){
				case DataSavingMode.Greater:
					nFor = nBck = 0;
					break;
				case DataSavingMode.Normal:
				case DataSavingMode.Lesser:
					nFor = Math.Min(nFor, 0);
					nBck = Math.Min(nBck, 0);
					break;
				case DataSavingMode.No:
					break;
				}

				// Both ends are clamped to the list: the first index to 0 and the last to Count -
				// 1.
				int firstBindingIndex = Math.Max(postViewModel.SelectedIndex - nBck, 0);
				int lastBindingIndex = Math.Min(postViewModel.SelectedIndex + nFor, postViewModel.Items.Count - 1);

				// remove all other bindings
				List<PostsFlipViewerAdapter.Binding> removedPreparedBindings = new List<PostsFlipViewerAdapter.Binding>();
				foreach(PostsFlipViewerAdapter.Binding binding in preparedForPlayback){

					// With a one-post window this releases every binding whose post is at another
					// index. That includes posts no longer in the list, since IndexOf then returns
					// -1, which is below lastBindingIndex.
					if(firstBindingIndex < postViewModel.Items.IndexOf(binding.ImageDataItem) ||
					   lastBindingIndex > postViewModel.Items.IndexOf(binding.ImageDataItem))
					{
						binding.UnprepareForVideoPlayback();
						removedPreparedBindings.Add(binding);
					}
				}
				// Removal happens after the loop because the list cannot change while it is being
				// enumerated.
				preparedForPlayback.RemoveAll((PostsFlipViewerAdapter.Binding x) => removedPreparedBindings.Contains(x));

				// add all newly-prepared bindings
				for(int bindingIndex = firstBindingIndex; bindingIndex <= lastBindingIndex; bindingIndex++){

					PostsFlipViewerAdapter.Binding binding = postsFlipViewerAdapter.GetBinding(bindingIndex);

					// Only videos the platform can play are prepared. The Contains check keeps a
					// binding that is already prepared from being prepared twice.
					if(binding.ImageDataItem.FullImage.IsOSCompatibleVideo && !preparedForPlayback.Contains(binding)){
						
						binding.PrepareForVideoPlayback();
						preparedForPlayback.Add(binding);
					}
				}

				//determine whether a video item was selected
				// by checking if the currently selected item is a prepared video item
				PostsFlipViewerAdapter.Binding info = preparedForPlayback.Find(
					(PostsFlipViewerAdapter.Binding x) => x.ImageDataItem==postViewModel.SelectedItem);
				// The button and seek handlers, and the overlay visibility below, rely on this
				// flag.
				CurrentIsVideoItem = info != null;

				//show/hide MessagesParent and PaginatorParent as needed
				if(info != null && info.CanBeUsed()){
					if(postViewModel.DisplayMenuOverlays){
						llMediaPlayer.Visibility = ViewStates.Visible;
						llFiller.Visibility = ViewStates.Visible;
					}else{
						llMediaPlayer.Visibility = ViewStates.Gone;
						llFiller.Visibility = ViewStates.Gone;
					}
				}else{
					llMediaPlayer.Visibility = ViewStates.Gone;
					llFiller.Visibility = ViewStates.Gone;
				}

				// switch on/off video playing
				foreach(PostsFlipViewerAdapter.Binding binding in preparedForPlayback){
					// With prepareAgain false, the selected video starts (subject to data saving)
					// and every other prepared video stops.
					StartOrStopVideoPlayback(binding, false);
				}

				//update visibility of paginator visual, RLMessages
				rlPaginator.Visibility = postViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
				llMessages.Visibility = postViewModel.HasOperationMessage ? ViewStates.Visible : ViewStates.Gone;
			}
		}

		/// <summary>
		/// Stops the playback of the given media if it is not playable at that moment
		/// </summary>
		/// <param name="binding">
		/// The PostsFlipViewerAdapater.Binder containing the media player to control
		/// </param>
		/// <param name="prepareAgain">Whether to prepare the releases media player again even if it was prepared already</param>
		public void StartOrStopVideoPlayback(PostsFlipViewerAdapter.Binding binding, bool prepareAgain = false){
			// Non-video bindings are left untouched.
			if(binding.ImageDataItem.FullImage.IsOSCompatibleVideo){
				if(postViewModel.SelectedItem == binding.ImageDataItem){
					//the current video change

					if(prepareAgain){
						// Dropping the binding makes PrepareForVideoPlayback treat it as new and
						// prepare it again. That call passes false, so it does not come back into
						// this branch.
						lock(preparedForPlayback){
							preparedForPlayback.Remove(binding);
						}
						PrepareForVideoPlayback();
					}else{

						// Playback starts by itself only when data saving is off or the file is
						// already stored locally.
						if(DeviceResourcesManager.DataSavingMode == DataSavingMode.No ||
						   binding.ImageDataItem.FullImage.LocalUri != null)
						{
							binding.StartVideoPlayback();
						}
					}

				}else{
					// A video that is not the selected one is always stopped.
					binding.StopVideoPlayback();
				}
			}
		}

		/// <summary>
		/// Called when the image zoom is doubletapped
		/// </summary>
		void GestureDetector_DoubleTap(object sender, GestureDetector.DoubleTapEventArgs e){

			// indicate having just doubletapped
			hadJustDoubleTapped = true;

			// perform zoom
			var args = new PostViewModel.ZoomParametersDefinition(){
				SelectedIndex = -1
			};
			if(postViewModel.Zoom.CanExecute(args))
				postViewModel.Zoom.Execute(args);

			// re-display the Image, redisplaying the zoomed in page instead of the previously zoomed in or zoomed-out size
			FlipViewer_PageSelected(this, new ViewPager.PageSelectedEventArgs(postViewModel.SelectedIndex));
		}

		/// <summary>
		/// Finalizer
		/// </summary>
		~PostViewModelBinder(){
			// The destroyed flag makes the finalizer skip work that an explicit Dispose already
			// did.
			if(!destroyed){
				Dispose();
			}
		}

		/// <summary>
		/// Removes weak references created when binding
		/// </summary>
		public void Dispose(){
			// Dispose only runs once; destroyed is set at the end.
			if(!destroyed){

				//stop video playing
				DisposeVideoView();

				//reset ZoomImageDataItem references through images
				SwitchZoomImage(null);

				//clean PropertyChanged events
				postViewModel.PropertyChanged -= PostViewModel_PropertyChanged;

				GCHelper.DisposeAndSetNull(ref zoomThumbnailDataView);
				GCHelper.DisposeAndSetNull(ref zoomMediumImageDataView);
				GCHelper.DisposeAndSetNull(ref zoomZoomImageDataView);
				GCHelper.DisposeAndSetNull(ref zoomFrameLayout);
				GCHelper.DisposeAndSetNull(ref zoomOverlay);

				GCHelper.DisposeAndSetNull(ref gestureDetector);
				GCHelper.DisposeAndSetNull(ref postsFlipViewerAdapter);
				GCHelper.DisposeAndSetNull<PostsFlipViewerAdapter.Binding>(ref preparedForPlayback, false);
				GCHelper.DisposeAndSetNull(ref scaleGestureDetector);
				GCHelper.DisposeAndSetNull(ref llMediaPlayer);
				GCHelper.DisposeAndSetNull(ref btnSound);
				GCHelper.DisposeAndSetNull(ref btnMute);
				GCHelper.DisposeAndSetNull(ref btnBackward);
				GCHelper.DisposeAndSetNull(ref btnPause);
				GCHelper.DisposeAndSetNull(ref btnPlay);
				GCHelper.DisposeAndSetNull(ref btnForward);
				GCHelper.DisposeAndSetNull(ref tvCurrent);
				GCHelper.DisposeAndSetNull(ref sbCurrent);
				GCHelper.DisposeAndSetNull(ref tvEnd);
				GCHelper.DisposeAndSetNull(ref llMessages);
				GCHelper.DisposeAndSetNull(ref ivDownloading);
				GCHelper.DisposeAndSetNull(ref ivFavoriting);
				GCHelper.DisposeAndSetNull(ref ivWarning);
				GCHelper.DisposeAndSetNull(ref tvOperationMessage);
				GCHelper.DisposeAndSetNull(ref llFiller);
				GCHelper.DisposeAndSetNull(ref rlPaginator);
				GCHelper.DisposeAndSetNull(ref ivContentType);
				GCHelper.DisposeAndSetNull(ref tvContentType);
				GCHelper.DisposeAndSetNull(ref vPaginatorProgress);
				GCHelper.DisposeAndSetNull(ref vPaginatorRemaining);
				GCHelper.DisposeAndSetNull(ref tvPaginatorStatus);

				checkActiveDownloadsItem = null;
				downloadItem = null;
				viewTagsItem = null;
				moreOptionsItem = null;

				activity = null;
				context = null;
				toolbar = null;
				favoriteItem = null;
				favoriteItemAlt = null;
				unfavoriteItem = null;
				unfavoriteItemAlt = null;
				downloadItem = null;
				rootLayout = null;
				zoomLinearLayout = null;
				flipViewer = null;
				zoomHorizontalScrollView = null;
				zoomVerticalScrollView = null;
				zoomThumbnailDataView = null;
				postViewModel = null;
				previousVideoItem = null;	

				destroyed = true;
			}
		}

		/// <summary>
		/// Switches the current Bindings to the current ZoomImageDataItem of the PostViewModel
		/// </summary>
		/// <param name="zoomImageDataItem">
		/// The new ZoomImageDataItem to forward to the image placeholders
		/// </param>
		private void SwitchZoomImage(ImageDataItem zoomImageDataItem){

			//unlink images if relevant
			if(ZoomThumbnailData != null){
				// Handlers are removed from the old image data first, so it stops driving this
				// binder's views after the switch.
				ZoomThumbnailData.PropertyChanged -= ZoomThumbnailData_PropertyChanged;
			}
			if(ZoomMediumImageData != null){
				ZoomMediumImageData.PropertyChanged -= ZoomMediumImageData_PropertyChanged;
			}
			if(ZoomZoomImageData != null){
				ZoomZoomImageData.PropertyChanged -= ZoomZoomImageData_PropertyChanged;
			}

			//reset relevant info
			if(zoomImageDataItem != null){
				// No separate thumbnail layer when the thumbnail and the medium image are the same
				// object, unless the zoom image is animated.
				ZoomThumbnailData = (zoomImageDataItem.Thumbnail == zoomImageDataItem.MediumImage && !zoomImageDataItem.ZoomImage.IsAnimated)
					? null
					: zoomImageDataItem.Thumbnail;
				// No separate medium layer when the medium image is the zoom image itself.
				ZoomMediumImageData = (zoomImageDataItem.MediumImage == zoomImageDataItem.ZoomImage)
					? null
					: zoomImageDataItem.MediumImage;
				ZoomZoomImageData = zoomImageDataItem.ZoomImage;
			}else{
				ZoomThumbnailData = null;
				ZoomMediumImageData = null;
				ZoomZoomImageData = null;
			}

			//forward new image data as specified
			if(ZoomThumbnailData != null){
				ZoomThumbnailData.PropertyChanged += ZoomThumbnailData_PropertyChanged;
				foreach(KeyValuePair<string, Action<PostViewModelBinder>> action in listeningZoomThumbnailDataProperties){
					action.Value(this);
				}
			}
			if(ZoomMediumImageData != null){
				ZoomMediumImageData.PropertyChanged += ZoomMediumImageData_PropertyChanged;
				foreach(KeyValuePair<string, Action<PostViewModelBinder>> action in listeningZoomMediumImageDataProperties){
					action.Value(this);
				}
			}
			if(ZoomZoomImageData != null){
				ZoomZoomImageData.PropertyChanged += ZoomZoomImageData_PropertyChanged;
				foreach(KeyValuePair<string, Action<PostViewModelBinder>> action in listeningZoomZoomImageDataProperties){
					action.Value(this);
				}
			}
		}

		/// <summary>
		/// Recreates the PostViewModel-Properties binding setting
		/// </summary>
		private static void RegisterPostViewModelBindingsActions(){
			// The tables are static, so they are filled only by the first binder. Later binders
			// reuse the same actions, each called with its own binder.
			if(!listeningPostViewModelProperties.Any()){

				//property 'DisplayMenuOverlays'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.DisplayMenuOverlays), (binder) => {
					
					//update visibility of menu and set correct transition
					binder.toolbar.Visibility = binder.postViewModel.DisplayMenuOverlays && binder.postViewModel.ActionBarIsVisible ? ViewStates.Visible : ViewStates.Gone;

					//update visibility of paginator visual, RLMessages
					ViewStates paginatorVisibility = binder.postViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
					// Operation messages stay hidden while the selected post is a video.
					ViewStates messagesVisibility = binder.postViewModel.HasOperationMessage && binder.postViewModel.DisplayMenuOverlays && !binder.CurrentIsVideoItem ? ViewStates.Visible : ViewStates.Gone;

					//apply media player visibility
					PostsFlipViewerAdapter.Binding info = binder.postsFlipViewerAdapter.GetBinding(binder.postViewModel.SelectedIndex);
					// The adapter binding can be missing, and only video posts have media controls
					// to show or hide.
					if(info != null && info.ImageDataItem.FullImage.IsOSCompatibleVideo){
						if(binder.postViewModel.DisplayMenuOverlays){
							info.llMediaPlayer.Visibility = ViewStates.Visible;
							info.llFiller.Visibility = ViewStates.Visible;
						}else{
							info.llMediaPlayer.Visibility = ViewStates.Gone;
							info.llFiller.Visibility = ViewStates.Gone;
						}
					}

					//apply visibilities for MessagesParent and PaginatorParent
					binder.rlPaginator.Visibility = paginatorVisibility;
					binder.llMessages.Visibility = messagesVisibility;
				});

				//property 'FlipViewerIsVisible'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.FlipViewerIsVisible), (binding) => {
					binding.flipViewer.Visibility = binding.postViewModel.FlipViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;
				});

				//property 'ZoomScrollViewerIsVisible'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomScrollViewerIsVisible), (binding) => {
					if(binding.postViewModel.ZoomScrollViewerIsVisible) {

						//the scroll position on screen should be adjusted as soon as this zoom is visible; however, while it is still invisible
						// the result is not displayed, as zoomVerticalOffset/zoomHorizontalOffset are not saved, since the view does never
						// actually scroll down... something bugged about this thing...
						binding.zoomHorizontalScrollView.ViewTreeObserver.AddOnPreDrawListener(new ZoomPreDrawListener(binding));
					}

					binding.zoomHorizontalScrollView.Visibility = binding.postViewModel.ZoomScrollViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;
				});

				//property 'ZoomHorizontalOffset'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomHorizontalOffset), (binding) => {
					// Posted so the scroll runs after pending layout. IsBound is checked again
					// because the binder can be disposed before the runnable runs.
					binding.zoomHorizontalScrollView.Post(() => {
						if(binding.IsBound){
							binding.zoomHorizontalScrollView.ScrollTo((int)binding.postViewModel.ZoomHorizontalOffset, (int)binding.postViewModel.ZoomVerticalOffset);
						}
					});
				});

				//property 'ZoomVerticalOffset'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomVerticalOffset), (binding) => {
					binding.zoomVerticalScrollView.Post(() => {
						if(binding.IsBound){
							binding.zoomVerticalScrollView.ScrollTo((int)binding.postViewModel.ZoomHorizontalOffset, (int)binding.postViewModel.ZoomVerticalOffset);
						}
					});
				});

				//property 'ZoomFactor'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomFactor), (binding) => {
					//do nothing; width of zoomFrameLayout is bound to zoomLayoutWidth, and height of zoomFrameLayout is bound to zoomLayoutHeight
				});

				//property 'ZoomLayoutWidth'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomLayoutWidth), (binding) => {
					ViewGroup.LayoutParams layoutParams = binding.zoomFrameLayout.LayoutParameters;

					// Setting LayoutParameters asks for a new layout, so an unchanged width is
					// skipped. The value is cut to int before comparing.
					if(layoutParams.Width == (int)binding.postViewModel.ZoomLayoutWidth){
						return;
					}
					layoutParams.Width = (int)binding.postViewModel.ZoomLayoutWidth;
					binding.zoomFrameLayout.LayoutParameters = layoutParams;
				});

				//property 'ZoomLayoutHeight'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomLayoutHeight), (binding) => {
					ViewGroup.LayoutParams layoutParams = binding.zoomFrameLayout.LayoutParameters;

					if(layoutParams.Height == (int)binding.postViewModel.ZoomLayoutHeight){
						return;
					}
					layoutParams.Height = (int)binding.postViewModel.ZoomLayoutHeight;
					binding.zoomFrameLayout.LayoutParameters = layoutParams;
				});

				//property 'ZoomMargins'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomMargins), (binding) => {
					LinearLayout.LayoutParams layoutParams = (LinearLayout.LayoutParams)binding.zoomFrameLayout.LayoutParameters;

					// Margins are only set again when at least one of the four differs. Item1 to
					// Item4 are left, top, right and bottom.
					if(layoutParams.LeftMargin == (int)binding.postViewModel.ZoomMargins.Item1 &&
					   layoutParams.TopMargin == (int)binding.postViewModel.ZoomMargins.Item2 &&
					   layoutParams.RightMargin == (int)binding.postViewModel.ZoomMargins.Item3 &&
					   layoutParams.BottomMargin == (int)binding.postViewModel.ZoomMargins.Item4)
					{
						return;
					}
					layoutParams.SetMargins(
						(int)binding.postViewModel.ZoomMargins.Item1,
						(int)binding.postViewModel.ZoomMargins.Item2,
						(int)binding.postViewModel.ZoomMargins.Item3,
						(int)binding.postViewModel.ZoomMargins.Item4
					);
					binding.zoomFrameLayout.LayoutParameters = layoutParams;
				});

				//property 'ZoomImageDataItem'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ZoomImageDataItem), (binding) => {
					// Called with null when there is no zoom item, which unsubscribes and clears
					// all three image data fields.
					binding.SwitchZoomImage(binding.postViewModel?.ZoomImageDataItem);
					if(binding.postViewModel?.ZoomImageDataItem != null){
						listeningPostViewModelProperties[nameof(binding.postViewModel.ZoomFactor)](binding);
					}
				});

				//property 'ShortestSummaryText'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ShortestSummaryText), (binding) => {
					if(binding.CheckActiveDownloadsItemBadge == null){
						return;
					}
					// The badge text comes from the static DownloadManager summary, not from the
					// viewmodel.
					binding.CheckActiveDownloadsItemBadge.Text = DownloadManager.DownloadsSummary.ShortestSummaryText;
				});

				//property 'DownloadTextIsVisible'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.DownloadTextIsVisible), (binding) => {
					// Returns early when the item has no badge ActionView, and the visibility
					// change is skipped in that case too.
					if(binding.CheckActiveDownloadsItemBadge == null){
						return;
					}
					binding.CheckActiveDownloadsItem.SetVisible(binding.postViewModel.DownloadTextIsVisible);
				});

				//property 'ActionBarIsVisible'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ActionBarIsVisible), (binding) => {

					//update visibility of menu and set correct transition
					if(binding.postViewModel.ActionBarIsVisible && binding.postViewModel.DisplayMenuOverlays){

						//show action bar
						binding.toolbar.Visibility = ViewStates.Visible;

						//update visibility of paginator visual
						if(binding.postViewModel.ShowPaginator) {
							binding.rlPaginator.Visibility = ViewStates.Visible;
						}

						binding.llMessages.Visibility = binding.postViewModel.HasOperationMessage && !binding.postViewModel.ZoomScrollViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;
					}else{

						//hide action bar
						binding.toolbar.Visibility = ViewStates.Gone;

						//update visibility of paginator visual
						binding.rlPaginator.Visibility = ViewStates.Gone;
						binding.llMessages.Visibility = ViewStates.Gone;
					}
				});

				//property 'FavoriteButtonIsEnabled'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.FavoriteButtonIsEnabled), (binding) => {
					//do nothing; the favorite icon is updated through 'IsFavorited'
				});

				//property 'IsFavorited'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.IsFavorited), (binding) => {
					// Requires the main item and both alternate items to be set. Favourite state
					// is shown either as icon alpha (255 or 160) or by showing one of the two
					// alternate items.
					if(binding.FavoriteItem != null && binding.FavoriteItemAlt != null && binding.UnfavoriteItemAlt != null){
						if(State.SettingsSet.DeviceSettings.ShowFavoriteButton){
							binding.FavoriteItemIcon.Alpha = !binding.postViewModel.IsFavorited
								? 255
								: 160;
						}else{
							binding.FavoriteItemAlt.SetVisible(!binding.postViewModel.IsFavorited);
							binding.UnfavoriteItemAlt.SetVisible(binding.postViewModel.IsFavorited);
						}
					}
				});

				//property 'DownloadButtonIsEnabled'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.DownloadButtonIsEnabled), (binding) => {
					if(binding.DownloadItem != null){
						binding.DownloadItem.SetEnabled(binding.postViewModel.DownloadButtonIsEnabled);
						// A disabled download item is drawn at alpha 160 of 255.
						binding.DownloadItemIcon.Alpha = binding.postViewModel.DownloadButtonIsEnabled ? 255 : 160;
					}
				});

				//property 'ShowPaginator'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ShowPaginator), (binding) => {
					binding.rlPaginator.Visibility = binding.postViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
				});

				//property 'PaginatorProgress'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.PaginatorProgress), (binding) => {

					//The following widths are approximate and find the most compact length of the paginatorstatus display, based on information known

					//get the current width of the paginator status
					int paginatorStatusCurWidth = binding.tvPaginatorStatus.MeasuredWidth;

					//if the loading message has been loaded, maintain the record of the minimum length
					if(paginatorStatusCurWidth > 0){
						// 0 means no width has been measured yet. The static record only shrinks
						// and is shared through GalleryViewModel.
						if(GalleryViewModel.MinKnownPaginatorStatusTextWidth == 0 || paginatorStatusCurWidth < GalleryViewModel.MinKnownPaginatorStatusTextWidth){
							GalleryViewModel.MinKnownPaginatorStatusTextWidth = paginatorStatusCurWidth;
						}
					}

					//derive the estimated width of the PaginatorStatus TextView
					double paginatorStatusWidth = Math.Max(100.0, GalleryViewModel.MinKnownPaginatorStatusTextWidth) * (7.0/10.0);

					//update View sizes to the correct percentages
					binding.vPaginatorProgress.LayoutParameters.Width = (int)ScaleHelper.GetLinearScaledValueToTarget(
						(0.0, (double)binding.postViewModel.PaginatorProgress, 100.0),
						(0.0, paginatorStatusWidth)
					);
					// The remaining part takes whatever width the progress part leaves, so the two
					// always add up to the full bar width.
					binding.vPaginatorRemaining.LayoutParameters.Width = (int)(paginatorStatusWidth - binding.vPaginatorProgress.LayoutParameters.Width);
				});

				//property 'PaginatorStatus'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.PaginatorStatus), (binding) => {
					binding.tvPaginatorStatus.Text = binding.postViewModel.PaginatorStatus;
				});

				//property 'ContentType'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ContentType), (binding) => {
					// Any content type besides Video, Gif and Image, including Unknown, gets the
					// unknown-type icon.
					switch(binding.postViewModel.ContentType){
						case SimplifiedContentType.Video:
							Glide.With(binding.ivContentType).Load(BooruNav.Android.Resource.Drawable.VideoIconEtheron3).Into(binding.ivContentType);
							break;
						case SimplifiedContentType.Gif:
							Glide.With(binding.ivContentType).Load(BooruNav.Android.Resource.Drawable.GIFIconEtheronSpanish).Into(binding.ivContentType);
							break;
						case SimplifiedContentType.Image:
							Glide.With(binding.ivContentType).Load(BooruNav.Android.Resource.Drawable.PhotoIconEtheron).Into(binding.ivContentType);
							break;
						case SimplifiedContentType.Unknown:
						default:
							Glide.With(binding.ivContentType).Load(BooruNav.Android.Resource.Drawable.UnknownTypeIcon).Into(binding.ivContentType);
							break;
					}
				});

				//property 'ContentTypeText'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.ContentTypeText), (binding) => {
					binding.tvContentType.Text = binding.postViewModel.ContentTypeText;
				});

				//property 'PaginatorOffset'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.PaginatorOffset), (binding) => {
					RelativeLayout rlPaginator = binding.rlPaginator;
					LinearLayout llMessages = binding.llMessages;
					PostViewModel viewModel = binding.postViewModel;

					//update left & right padding of LLMessages and RLPaginator
					rlPaginator.SetPadding(viewModel.PaginatorOffset, rlPaginator.PaddingTop, viewModel.PaginatorOffset, rlPaginator.PaddingBottom);
					llMessages.SetPadding(viewModel.PaginatorOffset, llMessages.PaddingTop, viewModel.PaginatorOffset, llMessages.PaddingBottom);
				});

				//property 'OperationMessage'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.OperationMessage), (binding) => {
					if(!binding.IsBound){
						return;
					}

					binding.tvOperationMessage.Text = binding.postViewModel.OperationMessage;
				});

				//property 'HasOperationMessage'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.HasOperationMessage), (binding) => {
					if(!binding.IsBound){
						return;
					}

					LinearLayout llMessagesLocal = binding.llMessages;
					PostViewModel viewModelLocal = binding.postViewModel;

					//show animation and only show if DisplayMenuOverlays is set
					ViewStates showMessages = viewModelLocal.HasOperationMessage && viewModelLocal.DisplayMenuOverlays && !viewModelLocal.ZoomScrollViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;

					// A running animation is cleared only when the visibility really changes, so
					// an unchanged box keeps its highlight.
					if(showMessages != llMessagesLocal.Visibility){
						llMessagesLocal.ClearAnimation();
					}

					llMessagesLocal.Visibility = showMessages;

					//update action bar icons
					if(binding.FavoriteItem != null){
						if(!viewModelLocal.HasOperationMessage || viewModelLocal.OperationMessageIcon != PostViewModel.OperationMessageIconOption.Favorite){
							// With no message, or a message about something else, the favourite
							// icon gets the default colour with SrcIn. Warning and Error colours
							// are combined with Multiply instead.
							binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),PorterDuff.Mode.SrcIn));
						}else{
							switch(viewModelLocal.OperationMessageColor){
								case PostViewModel.OperationMessageColorOption.Warning:
									if(binding.FavoriteItem != null){
										binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.Multiply));
									}
									break;
								case PostViewModel.OperationMessageColorOption.Error:
									if(binding.FavoriteItem != null){
										binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.Multiply));
									}
									break;
								case PostViewModel.OperationMessageColorOption.White:
								case PostViewModel.OperationMessageColorOption.Confirmed:
								default:
									if(binding.FavoriteItem != null){
										binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),PorterDuff.Mode.SrcIn));
									}
									break;
							}
						}

						if(binding.DownloadItem != null){
							// The download icon follows the same rule, keyed on the Download
							// message icon.
							if(!viewModelLocal.HasOperationMessage || viewModelLocal.OperationMessageIcon != PostViewModel.OperationMessageIconOption.Download){
								if(binding.DownloadItem != null){
									binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
								}
							}else{
								switch(viewModelLocal.OperationMessageColor){
									case PostViewModel.OperationMessageColorOption.Warning:
										if(binding.DownloadItem != null){
											binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.Multiply));
										}
										break;
									case PostViewModel.OperationMessageColorOption.Error:
										if(binding.DownloadItem != null){
											binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.Multiply));
										}
										break;
									case PostViewModel.OperationMessageColorOption.White:
									case PostViewModel.OperationMessageColorOption.Confirmed:
									default:
										if(binding.DownloadItem != null){
											binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),PorterDuff.Mode.SrcIn));
										}
										break;
								}
							}
						}
					}
				});

				//property 'OperationMessageIcon'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.OperationMessageIcon), (binding) => {
					if(!binding.IsBound){
						return;
					}

					ImageView ivDownloadingLocal = binding.ivDownloading;
					ImageView ivFavoritingLocal = binding.ivFavoriting;
					ImageView ivWarningLocal = binding.ivWarning;
					PostViewModel viewModelLocal = binding.postViewModel;

					// While the colour is Error, the downloading icon keeps its current
					// visibility; the warning icon shows instead.
					if(viewModelLocal.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error){
						if(ivDownloadingLocal.Visibility != (viewModelLocal.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Download ? ViewStates.Visible : ViewStates.Gone)){
							ivDownloadingLocal.Visibility = (viewModelLocal.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error && viewModelLocal.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Download) ? ViewStates.Visible : ViewStates.Gone;
						}
					}

					if(ivFavoritingLocal.Visibility != ((viewModelLocal.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error && viewModelLocal.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Favorite) ? ViewStates.Visible : ViewStates.Gone)){
						ivFavoritingLocal.Visibility = (viewModelLocal.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error && viewModelLocal.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Favorite) ? ViewStates.Visible : ViewStates.Gone;
					}

					if(ivWarningLocal.Visibility != (viewModelLocal.OperationMessageColor == PostViewModel.OperationMessageColorOption.Error ? ViewStates.Visible : ViewStates.Gone)){
						ivWarningLocal.Visibility = viewModelLocal.OperationMessageColor == PostViewModel.OperationMessageColorOption.Error ? ViewStates.Visible : ViewStates.Gone;
					}
				});

				//property 'OperationMessageColor'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.OperationMessageColor), (binding) => {
					if(!binding.IsBound){
						return;
					}

					ImageView ivDownloadingLocal = binding.ivDownloading;
					ImageView ivFavoritingLocal = binding.ivFavoriting;
					ImageView ivWarningLocal = binding.ivWarning;
					TextView tvOperationMessageLocal = binding.tvOperationMessage;
					PostViewModel viewModelLocal = binding.postViewModel;

					//update icons
					ivDownloadingLocal.SetImageDrawable(binding.OperationDownloadIcon);
					ivFavoritingLocal.SetImageDrawable(binding.OperationFavoriteIcon);
					ivWarningLocal.SetImageDrawable(binding.OperationWarningIcon);

					if(viewModelLocal.OperationMessageIcon != PostViewModel.OperationMessageIconOption.Favorite){
						if(binding.FavoriteItem != null){
							binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),PorterDuff.Mode.SrcIn));
						}
					}else{
						switch(viewModelLocal.OperationMessageColor){
							case PostViewModel.OperationMessageColorOption.Warning:
								if(binding.FavoriteItem != null){
									// Here Warning and Error colour the favourite icon with SrcIn,
									// while the HasOperationMessage action uses Multiply.
									binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor,PorterDuff.Mode.SrcIn));
								}
								break;
							case PostViewModel.OperationMessageColorOption.Error:
								if(binding.FavoriteItem != null){
									binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor,PorterDuff.Mode.SrcIn));
								}
								break;
							case PostViewModel.OperationMessageColorOption.White:
							case PostViewModel.OperationMessageColorOption.Confirmed:
							default:
								if(binding.FavoriteItem != null){
									binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),PorterDuff.Mode.SrcIn));
								}
								break;
						}
					}

					if(viewModelLocal.OperationMessageIcon != PostViewModel.OperationMessageIconOption.Download){
						if(binding.DownloadItem != null){
							binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
						}
					}else{
						switch(viewModelLocal.OperationMessageColor){
							case PostViewModel.OperationMessageColorOption.Warning:
								if(binding.DownloadItem != null){
									binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.SrcIn));
								}
								break;
							case PostViewModel.OperationMessageColorOption.Error:
								if(binding.DownloadItem != null){
									binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.SrcIn));
								}
								break;
							case PostViewModel.OperationMessageColorOption.White:
							case PostViewModel.OperationMessageColorOption.Confirmed:
							default:
								if(binding.DownloadItem != null){
									binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),PorterDuff.Mode.SrcIn));
								}
								break;
						}
					}

					switch(viewModelLocal.OperationMessageColor){
						case PostViewModel.OperationMessageColorOption.Warning:
							tvOperationMessageLocal.SetTextColor(ThemeManager.CurrentTheme.WarningColor);
							break;

						case PostViewModel.OperationMessageColorOption.Error:
						// Confirmed messages use the danger colour for text as well, the same as
						// Error.
						case PostViewModel.OperationMessageColorOption.Confirmed:
							tvOperationMessageLocal.SetTextColor(ThemeManager.CurrentTheme.DangerColor);
							break;

						case PostViewModel.OperationMessageColorOption.White:
						default:
							tvOperationMessageLocal.SetTextColor(ThemeManager.CurrentTheme.WhiteColor);
							break;
					}
				});

				//property 'OperationMessageGen'
				listeningPostViewModelProperties.Add(nameof(PostViewModel.OperationMessageGen), (binding) => {
					if(!binding.IsBound){
						return;
					}

					LinearLayout llMessagesLocal = binding.llMessages;

					//just highlight the messages if they're visible
					if(!binding.postViewModel.HasOperationMessage){
						// A change of OperationMessageGen only highlights a message that exists;
						// otherwise nothing happens.
						return;
					}

					//highlight messages box
					TransitionDrawable transition = (TransitionDrawable)llMessagesLocal.Background;
					transition.StartTransition(0);
					transition.ReverseTransition(500);
					// Alpha goes from 0.91 to 0.8 over 500 ms. FillAfter keeps the end value, and
					// Highlight_AnimationEnd then fixes it at 0.8.
					AlphaAnimation highlightFadeAnimation = new AlphaAnimation(0.91f, 0.8f);
					highlightFadeAnimation.Duration = 500;
					highlightFadeAnimation.FillAfter = true;
					highlightFadeAnimation.AnimationEnd += binding.Highlight_AnimationEnd;

					//enforce some task that somehow gets stuck
					llMessagesLocal.ClearAnimation();
					llMessagesLocal.Alpha = 1.0f;
					llMessagesLocal.StartAnimation(highlightFadeAnimation);
				});
			}
		}

		/// <summary>
		/// Intercepts the fadeout end animation in order to keep sending messages alpha at 80% instead of completely resetting it to 100%
		/// </summary>
		private void Highlight_AnimationEnd(object sender, Animation.AnimationEndEventArgs e){
			//remove animation listener
			(sender as AlphaAnimation).AnimationEnd -= Highlight_AnimationEnd;

			//clear animation
			llMessages.ClearAnimation();

			//force alpha to 80%
			llMessages.Alpha = 0.8f;
		}

		/// <summary>
		/// Called when postViewModel property changes
		/// </summary>
		private void PostViewModel_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if(listeningPostViewModelProperties.TryGetValue(e.PropertyName, out Action<PostViewModelBinder> action)){
				// Changes can come from any thread, so the action is marshalled to the activity.
				// IsBound is checked when the action runs, because Dispose may have run in
				// between.
				Marshaller.MarshalTask(() => {
					if(IsBound){
						action(this);
					}
				}, activity);
			}
		}

		/// <summary>
		/// Recreates the ZoomImageDataItemThumbnailData-Properties binding setting
		/// </summary>
		private static void RegisterZoomThumbnailDataBindingsActions(){
			if(!listeningZoomThumbnailDataProperties.Any()){

				//property 'BitmapEnabled'
				listeningZoomThumbnailDataProperties.Add(nameof(BasicImageData.BitmapEnabled), (binding) => {
					// BooruNav-handled images draw through the Bitmap property, so here
					// BitmapEnabled only matters for Glide.
					switch(binding.ZoomThumbnailData?.DisplayHandler){
						case DisplayHandler.BooruNav:
							break;
						case DisplayHandler.Glide:
							if(binding.ZoomThumbnailData.BitmapEnabled){
								State.BooruAPIHandler?.GetGlideImageRequestTo(binding.ZoomThumbnailData, Glide.With(binding.zoomThumbnailDataView))
									.Into(binding.zoomThumbnailDataView);
							}else{
								// Clearing through Glide releases the request and the image held
								// by the view.
								Glide.With(binding.context).Clear(binding.zoomThumbnailDataView);
							}
							break;
						default:
							break;
					}
				});

				//property 'Bitmap'
				listeningZoomThumbnailDataProperties.Add(nameof(BasicImageData.Bitmap), (binding) => {
					switch(binding.ZoomThumbnailData?.DisplayHandler){
						case DisplayHandler.BooruNav:
							binding.zoomThumbnailDataView.SetImageBitmap(binding.ZoomThumbnailData.Bitmap);
							break;
						default:
							break;
					}
				});
			}
		}

		/// <summary>
		/// Called when a property changes in a ZoomThumbnailData
		/// </summary>
		private void ZoomThumbnailData_PropertyChanged(object sender, PropertyChangedEventArgs e){
			if(listeningZoomThumbnailDataProperties.TryGetValue(e.PropertyName, out Action<PostViewModelBinder> action)){
				// These image-data callbacks run marshalled without an IsBound check.
				Marshaller.MarshalTask(() => { action(this); }, activity);
			}
		}

		/// <summary>
		/// Recreates the ZoomImageDataItemMediumImageData-Properties binding setting
		/// </summary>
		private static void RegisterZoomMediumImageDataBindingsActions(){
			if(!listeningZoomMediumImageDataProperties.Any()){

				//property 'BitmapEnabled'
				listeningZoomMediumImageDataProperties.Add(nameof(BasicImageData.BitmapEnabled), (binding) => {
					switch(binding.ZoomMediumImageData?.DisplayHandler){
						case DisplayHandler.BooruNav:
							break;
						case DisplayHandler.Glide:
							// The medium layer is not loaded when the zoom image is animated. This
							// reads ZoomZoomImageData, so that must be set whenever medium data
							// is.
							if(binding.ZoomMediumImageData.BitmapEnabled && !binding.ZoomZoomImageData.IsAnimated){
								State.BooruAPIHandler?.GetGlideImageRequestTo(binding.ZoomMediumImageData, Glide.With(binding.zoomMediumImageDataView))
									.Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumOrZoomImageLoadedListener>().BindTo(binding))
									.Apply(RequestOptions.OverrideOf((int)binding.ZoomMediumImageData.DecodeWidth, (int)binding.ZoomMediumImageData.DecodeHeight))
									.Into(binding.zoomMediumImageDataView);
							}else{

								// show the loading overlay while the medium image is cleared
								binding.zoomOverlay.Visibility = ViewStates.Visible;

								Glide.With(binding.context).Clear(binding.zoomMediumImageDataView);
							}
							break;
						default:
							break;
					}
				});

				//property 'Bitmap'
				listeningZoomMediumImageDataProperties.Add(nameof(BasicImageData.Bitmap), (binding) => {
					switch(binding.ZoomMediumImageData?.DisplayHandler){
						case DisplayHandler.BooruNav:
							// The overlay is hidden as soon as either the medium or the zoom
							// bitmap exists.
							binding.zoomOverlay.Visibility = ((binding.ZoomMediumImageData?.Bitmap ?? binding.ZoomZoomImageData?.Bitmap) == null ? ViewStates.Visible : ViewStates.Gone);
							binding.zoomMediumImageDataView.SetImageBitmap(binding.ZoomMediumImageData.Bitmap);
							break;
						default:
							break;
					}
				});
			}
		}

		/// <summary>
		/// Called when a property changes in a ZoomMediumImageData
		/// </summary>
		private void ZoomMediumImageData_PropertyChanged(object sender, PropertyChangedEventArgs e){
			if(listeningZoomMediumImageDataProperties.TryGetValue(e.PropertyName, out Action<PostViewModelBinder> action)){
				Marshaller.MarshalTask(() => { action(this); }, activity);
			}
		}

		/// <summary>
		/// Recreates the ZoomImageDataItemZoomImageData-Properties binding setting
		/// </summary>
		private static void RegisterZoomZoomImageDataBindingsActions(){
			if(!listeningZoomZoomImageDataProperties.Any()){

				//property 'BitmapEnabled'
				listeningZoomZoomImageDataProperties.Add(nameof(BasicImageData.BitmapEnabled), (binding) => {
					switch(binding.ZoomZoomImageData?.DisplayHandler){
						case DisplayHandler.BooruNav:
							break;
						case DisplayHandler.Glide:
							if(binding.ZoomZoomImageData.BitmapEnabled){
								State.BooruAPIHandler?.GetGlideImageRequestTo(binding.ZoomZoomImageData, Glide.With(binding.zoomZoomImageDataView))
									.Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumOrZoomImageLoadedListener>().BindTo(binding))
									.Apply(RequestOptions.FormatOf(Bumptech.Glide.Load.DecodeFormat.PreferArgb8888))
									.Apply(RequestOptions.OverrideOf((int)binding.ZoomZoomImageData.DecodeWidth, (int)binding.ZoomZoomImageData.DecodeHeight))
									.Into(binding.zoomZoomImageDataView);
							}else{

								// show all Views while the zoom image is cleared
								binding.zoomThumbnailDataView.Visibility = ViewStates.Visible;
								// With the zoom image cleared, all lower layers and the overlay
								// are made visible again so something shows underneath.
								binding.zoomMediumImageDataView.Visibility = ViewStates.Visible;
								binding.zoomZoomImageDataView.Visibility = ViewStates.Visible;
								binding.zoomOverlay.Visibility = ViewStates.Visible;

								Glide.With(binding.context).Clear(binding.zoomZoomImageDataView);
							}
							break;
						default:
							break;
					}
				});

				//property 'Bitmap'
				listeningZoomZoomImageDataProperties.Add(nameof(BasicImageData.Bitmap), (binding) => {
					switch(binding.ZoomZoomImageData?.DisplayHandler){
						case DisplayHandler.BooruNav:
							binding.zoomOverlay.Visibility = ((binding.ZoomMediumImageData?.Bitmap ?? binding.ZoomZoomImageData?.Bitmap) == null ? ViewStates.Visible : ViewStates.Gone);

							BitmapDrawable drawable = null;
							if(binding.ZoomZoomImageData?.Bitmap != null){
								drawable = new BitmapDrawable(binding.ZoomZoomImageData.Bitmap);
								// Filtering and anti-aliasing are turned off, so the enlarged
								// bitmap shows sharp pixels instead of being smoothed.
								drawable.SetFilterBitmap(false);
								drawable.SetAntiAlias(false);
							}
							// A null drawable clears the view when the bitmap is gone.
							binding.zoomZoomImageDataView.SetImageDrawable(drawable);
							break;
						default:
							break;
					}
				});
			}
		}

		/// <summary>
		/// Called when a property changes in a ZoomZoomImageData
		/// </summary>
		private void ZoomZoomImageData_PropertyChanged(object sender, PropertyChangedEventArgs e){
			if(listeningZoomZoomImageDataProperties.TryGetValue(e.PropertyName, out Action<PostViewModelBinder> action)){
				Marshaller.MarshalTask(() => { action(this); }, activity);
			}
		}


		/// <summary>
		/// A Binder class supporting hosting between Glide and BooruApi classes
		/// of the glide mediumimageData and zoomImageData
		/// </summary>
		[global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Binders.PostViewModelBinder_GlideMediumOrZoomImageLoadedListener")]
		public class GlideMediumOrZoomImageLoadedListener : JavaSimpleBinder<PostViewModelBinder, GlideMediumOrZoomImageLoadedListener>, IRequestListener {

			/// <summary>
			/// A parameterless constructor, which ElementCache can use to create the shared
			/// instance.
			/// </summary>
			public GlideMediumOrZoomImageLoadedListener() {}

			/// <summary>
			/// Initializes with jni handle
			/// </summary>
			public GlideMediumOrZoomImageLoadedListener (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) { }

			/// <summary>
			/// Leaves failed loads to Glide
			/// </summary>
			public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3){
				// Returning false lets Glide handle the failure on the target as usual.
				return false;
			}

			/// <summary>
			/// Hides the placeholder views as soon as the image has been loaded
			/// </summary>
			public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, Bumptech.Glide.Load.DataSource p3, bool p4){

				//get the underlying post binder and return true if no longer active
				PostViewModelBinder viewBinding = BoundItem;
				// Returns true, so Glide does not set the image, once the binder is gone or its
				// views are disposed.
				if(viewBinding == null){
					return true;
				}

				//return true if no zoomoverlay
				if(viewBinding?.zoomOverlay == null){
					return true;
				}

				//hide the views
				if(viewBinding != null){
					// Once a layer has loaded, the thumbnail placeholder and the overlay are hidden
					// and the medium and zoom layers are shown; the loaded image is set by Glide after this.
					viewBinding.zoomThumbnailDataView.Visibility = ViewStates.Gone;
					viewBinding.zoomMediumImageDataView.Visibility = ViewStates.Visible;
					viewBinding.zoomZoomImageDataView.Visibility = ViewStates.Visible;
					viewBinding.zoomOverlay.Visibility = ViewStates.Gone;
				}

				// Returning false lets Glide put the resource into the target.
				return false;
			}
		}

		/// <summary>
		/// Called when the zoom scroll views become visible to scroll them to the offsets of the viewmodel
		/// </summary>
		[global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Binders.PostViewModelBinder_ZoomPreDrawListener")]
		private class ZoomPreDrawListener : Java.Lang.Object, ViewTreeObserver.IOnPreDrawListener {

			PostViewModelBinder binding;

			public ZoomPreDrawListener(PostViewModelBinder binding){
				this.binding = binding;
			}
			
			public bool OnPreDraw(){

				//remove itself as a listener; this event should only be called once, but a single call is not guaranteed
				binding.zoomHorizontalScrollView.ViewTreeObserver.RemoveOnPreDrawListener(this);

				//scroll view down; somehow, this does not work if zoomHorizontalScrollView is invisible when the call is placed, even if it will be visible before the next Draw() operation...
				binding.zoomVerticalScrollView.ScrollTo((int)binding.postViewModel.ZoomHorizontalOffset, (int)binding.postViewModel.ZoomVerticalOffset);
				binding.zoomHorizontalScrollView.ScrollTo((int)binding.postViewModel.ZoomHorizontalOffset, (int)binding.postViewModel.ZoomVerticalOffset);

				// Returning false cancels this draw pass, so the next frame is drawn at the new
				// scroll position.
				return false;
			}
		}

		/// <summary>
		/// A Touch listener on the ZoomVerticalScrollView that forwards touches to the gestureDetector
		/// </summary>
		[global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Binders.PostViewModelBinder_VerticalScrollListener")]
		private class VerticalScrollListener : Java.Lang.Object, View.IOnTouchListener {

			//variables to describe/store attributes about the gesture state
			private HorizontalScrollView horizontalScrollView;
			private ScrollView verticalScrollView;
			private float mx;
			private float my;
			private float curX;
			private float curY;
			private bool started;
			private DateTime? lastTimeTapped = null;

			/// <summary>
			/// The GestureDetector that the event is forwarded to
			/// </summary>
			private GestureDetector gestureDetector;

			/// <summary>
			/// Init-Block
			/// </summary>
			public VerticalScrollListener(){}

			/// <summary>
			/// Initializes with jni handle
			/// </summary>
			public VerticalScrollListener (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) { }

			/// <summary>
			/// General Init-Block, stores scrollView references and the
			/// referenced activity's gestureDetector
			/// </summary>
			public VerticalScrollListener(HorizontalScrollView horizontalScrollView, ScrollView verticalScrollView, GestureDetector gestureDetector){
				this.horizontalScrollView = horizontalScrollView;
				this.verticalScrollView = verticalScrollView;
				this.gestureDetector = gestureDetector;
			}

			/// <summary>
			/// Forwards all input to the gestureDetector
			/// </summary>
			public bool OnTouch(View v, MotionEvent e){

				//send event to gestureDetector so that touches can be intercepted
				gestureDetector.OnTouchEvent(e);

				//don't mark event as being processed
				return false;
			}
		}

		/// <summary>
		/// A Touch listener that controls horizontal scroll-behavior of the ZoomHorizontalScrollView, which is
		/// basically the ScrollTo-part of the post zoomer
		/// </summary>
		[global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Binders.PostViewModelBinder_HorizontalScrollListener")]
		private class HorizontalScrollListener : JavaSimpleBinder<PostViewModelBinder, HorizontalScrollListener>, View.IOnTouchListener {

			/// <summary>
			/// Gesture Detectors ISAs
			/// </summary>
			private ScaleGestureDetector scaleGestureDetector;
			private GestureDetector gestureDetector;

			/// <summary>
			/// scrollView references, viewModel reference, spare
			/// attributes
			/// </summary>
			private HorizontalScrollView horizontalScrollView;
			private ScrollView verticalScrollView;
			private PostViewModel viewModel;
			private double spareX = 0;
			private double spareY = 0;

			/// <summary>
			/// variables to describe/store attributes about calculated
			/// drag circumstances
			/// </summary>
			private bool zooming = false;

			double oldCornerX;
			double oldCornerY;
			double oldCenterX;
			double oldCenterY;
			double oldZoomFactor;
			double oldMarginTop;
			double oldMarginLeft;

			/// <summary>
			/// gesture state attributes
			/// </summary>
			private double mx;
			private double my;
			private double curX;
			private double curY;
			private bool started;
			private DateTime? lastTimeTapped = null;
			private int ignoreMoveCount;

			/// <summary>
			/// Init-Block
			/// </summary>
			public HorizontalScrollListener(){}

			/// <summary>
			/// Initializes with jni handle
			/// </summary>
			public HorizontalScrollListener (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) { }
		
			/// <summary>
			/// General Init-Block, stores scrollView references and the
			/// viewModel and referenced activity's gestureDetector
			/// </summary>
			public HorizontalScrollListener(PostViewModel viewModel, HorizontalScrollView horizontalScrollView, ScrollView verticalScrollView, GestureDetector gestureDetector, ScaleGestureDetector scaleGestureDetector){
				this.viewModel = viewModel;
				this.scaleGestureDetector = scaleGestureDetector;
				this.gestureDetector = gestureDetector;
				this.horizontalScrollView = horizontalScrollView;
				this.verticalScrollView = verticalScrollView;
			}

			/// <summary>
			/// Interprets ignoreMoveCount mostly, plus vertical drag gestures and zooming 
			/// </summary>
			public bool OnTouch(View v, MotionEvent e){

				//retrieve touch dimensions for evaluation
				curX = e.GetX();
				curY = e.GetY();

				//calculate movement in Y-direction, use it to update old values
				int dy = (int)(my - curY);
				mx = curX;
				my = curY;

				if(e.PointerCount > 1){

					if(!zooming){

						//remember old values before scaling to set them right
						oldZoomFactor = viewModel.ZoomFactor;
						// Stored once when a pinch starts: the content point under the first
						// pointer, in layout coordinates with the margins taken away. Later scroll
						// positions are computed from it.
						oldCornerX = horizontalScrollView.ScrollX - viewModel.ZoomMargins.Item1;
						oldCenterX = oldCornerX + e.GetX();
						oldCornerY = verticalScrollView.ScrollY - viewModel.ZoomMargins.Item2;
						oldCenterY = oldCornerY + e.GetY();

						//fix values if an update to a new circumstance is performed
						zooming = true;
					}

					//execute scale gesture
					scaleGestureDetector.OnTouchEvent(e);

					// The ratio of the new zoom to the zoom at pinch start. For example, 2.0 to
					// 3.0 gives 1.5, which moves an anchor at 400 to 600, plus the left margin,
					// minus the finger's X.
					double zoomChangeFactor = viewModel.ZoomFactor / oldZoomFactor;

					if(viewModel.ZoomFactor != oldZoomFactor){

						double newViewLeftMargin = oldCenterX * zoomChangeFactor + viewModel.ZoomMargins.Item1 - e.GetX();
						double newViewTopMargin = oldCenterY * zoomChangeFactor + viewModel.ZoomMargins.Item2 - e.GetY();

						verticalScrollView.ScrollTo(0, (int)newViewTopMargin);
						horizontalScrollView.ScrollTo((int)newViewLeftMargin, 0);
					}

					//cancel lastTimeTapped
					lastTimeTapped = null;

					//prevent any immediately following drag events from being interpreted
					ignoreMoveCount = 1;

					//prevent handled event from reaching gestureDetector, to block out DoubleTapEvents (could alternatively return MarkTouchEventAsProcessed())
					return true;
				}else{
					zooming = false;
				}

				//get the dimension of movement in the vertical direction
				if(dy >= -120 && dy <= 120){
					switch(e.Action){
						case MotionEventActions.Move:
							if(started){
								verticalScrollView.ScrollBy(0, dy);
							}else{
								if(ignoreMoveCount > 0){
									ignoreMoveCount--;
								}else{
									started = true;
								}
							}
							break;
						case MotionEventActions.Up:
							// After lifting the finger, the next drag again ignores one move
							// before it starts scrolling.
							ignoreMoveCount = 1;
							started = false;
							break;
						case MotionEventActions.Down:

							//get current time and update lastTimeTapped if need be
							DateTime currTime = DateTime.Now;

							//evaluate whether this could be a multiple click gesture
							if(lastTimeTapped != null){
								// A second touch-down within 300 ms of the last counts as a double
								// tap. It zooms and marks the binder so the following confirmed
								// single tap is skipped.
								if(lastTimeTapped.Value.AddMilliseconds(300) >= currTime){
									//initiate zoom action
									BoundItem.hadJustDoubleTapped = true;
									var args = new PostViewModel.ZoomParametersDefinition(){
										SelectedIndex = -1
									};
									if(viewModel.Zoom.CanExecute(args))
										viewModel.Zoom.Execute(args);

									//re-display the Image, redisplaying the zoomed in page instead of the previously zoomed in or zoomed-out size
									BoundItem.postsFlipViewerAdapter.GetBinding(BoundItem.postViewModel.SelectedIndex)?.RecoverViews();
								}
							}
							// Updated on every touch-down, so a third quick tap pairs with the
							// second.
							lastTimeTapped = currTime;
							break;
					}
				}

				//Send event to gestureDetector so that singletap can work
				if(BoundItem?.IsBound ?? false){
					gestureDetector.OnTouchEvent(e);
				}

				//don't mark event as being processed, in case this doesn't happen beyond ACTION_UP orACTION_CANCEL
				return false;
			}
		}

		/// <summary>
		/// A util class extending SimpleGestureListener that bulletproofs the actions applicable to scaling zoomFactor
		/// of the ScaleGestureDetector
		/// </summary>
		[global::Android.Runtime.Register("com.dalbenia.BooruNav.Android.Binders.PostViewModelBinder_ZoomGestureListener")]
		private class ZoomGestureListener : ScaleGestureDetector.SimpleOnScaleGestureListener {

			PostViewModel viewModel;

			public ZoomGestureListener(PostViewModel viewModel){
				this.viewModel = viewModel;
			}

			/// <summary>
			/// Scale the PostFlipViewer according to the ScaleFactor
			/// of the underlying scaleGestureDetector
			/// </summary>
			public override bool OnScale(ScaleGestureDetector detector){
				// A factor of exactly 1 changes nothing, so no layout update is made for it.
				if(detector.ScaleFactor != 1){

					//store new zoomFactor
					double newZoom = viewModel.ZoomFactor;
					// The raw factor is raised to the power 1.32 to make pinching respond more
					// strongly. For example, 1.1 becomes about 1.134 and 0.9 about 0.870.
					newZoom *= Math.Pow(detector.ScaleFactor, 1.32);
					viewModel.UpdateZoomLayoutSizes(newZoom);
				}
				return true;
			}
		}

		/// <summary>
		/// True if the currently selected item is a video item prepared for playback
		/// </summary>
		public bool CurrentIsVideoItem{
			get; private set;
		}

		/// <summary>
		/// Receives the views from the given PostsFlipViewerAdapter binding
		/// </summary>
		public void ReceiveViewsFromItem(PostsFlipViewerAdapter.Binding binding){

			//reset medium image
			ThreadSafeImageView miView = binding.ImageView;
			// A Glide-handled medium view is moved from the page into the zoom frame. A view can
			// only have one parent, so it is removed from the old one first.
			if(miView != null && binding.MediumImage.DisplayHandler == DisplayHandler.Glide){
				if(miView.Parent != null){
					((ViewGroup)miView.Parent).RemoveView(miView);
				}
				zoomFrameLayout.AddView(miView);

				//set basic visibility of thumbnail and fullsize image data views
				zoomThumbnailDataView.Visibility = binding.ThumbnailView.Visibility;
				// Both the thumbnail and the medium layer take the thumbnail view's visibility
				// from the page binding.
				zoomMediumImageDataView.Visibility = binding.ThumbnailView.Visibility;
				zoomOverlay.Visibility = binding.Overlay.Visibility;
			}else{
				//BooruNav Image Bitmaps must be enforced visible
				zoomThumbnailDataView.Visibility = ViewStates.Visible;
				zoomMediumImageDataView.Visibility = ViewStates.Visible;
				zoomZoomImageDataView.Visibility = ViewStates.Visible;
				zoomOverlay.Visibility = ViewStates.Visible;
			}

			//remove all videoView references
			TextureView vView = binding.VideoView;
			// When the new binding has no video, the old surface is hidden and the item record
			// cleared, so a later video creates a new surface.
			if(vView == null && videoView != null){
				previousVideoItem = null;
				videoView.Visibility = ViewStates.Gone;
			}

			//set video related references
			if(vView != null){

				//create a new videoView if referenced VideoPlayer is new
				if(previousVideoItem != binding.ImageDataItem || vView == null){
					previousVideoItem = binding.ImageDataItem;
					InstantiateVideoView();
				}

				//(re-)set the videoView
				if(videoView != null){
					// The player is attached to the surface, and the surface is moved to the top
					// of the zoom frame so the video draws over the image layers.
					binding.MediaPlayer.SetVideoTextureView(videoView);
					videoView.BringToFront();
				}

				//set proper visibility of videoview
				if(videoView != null)
					videoView.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Returns whether the Current Ui Instanciations can be used
		/// </summary>
		/// <returns>
		/// <c>true</c>, if binder can be used, <c>false</c> otherwise.
		/// </returns>
		public bool CanBeUsed(){
			// The opposite of NeedsView: the frame and all three image views must exist.
			return zoomFrameLayout != null &&
				zoomThumbnailDataView != null &&
				zoomMediumImageDataView != null &&
				zoomZoomImageDataView != null;
		}

		/// <summary>
		/// Returns whether the Current Ui Instanciations need a reset
		/// </summary>
		/// <returns>
		/// <c>true</c>, if binder needs a view, <c>false</c> otherwise.
		/// </returns>
		public bool NeedsView(){
			return zoomFrameLayout == null ||
				zoomThumbnailDataView == null ||
				zoomMediumImageDataView == null ||
				zoomZoomImageDataView == null;
		}
	}
}

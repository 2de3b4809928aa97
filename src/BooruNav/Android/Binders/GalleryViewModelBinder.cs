/*
 * Binds a GalleryViewModel to the gallery activity's views: it looks up the toolbar, app bar,
 * thumbnail grid, paginator and status views by id, then wires a grid layout manager and thumbnail
 * adapter into the RecyclerView. View model property changes run through
 * DoViewModel_PropertyChanged, which updates the toolbar title, menu item visibility, status text
 * and the paginator bar. Scroll events turn the grid position into a pixel offset that is pushed
 * into the view model and used to blend the toolbar and system bar colors and to switch the
 * collapsing toolbar's scroll behaviour on or off. Menu items are handed in through the properties
 * after binding, and DoUnbind detaches every handler before releasing the held views and items.
 * The navigation helpers open sync, device registration and login screens through
 * State.TryActivateAndAddToStack.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection.Emit;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.Widget;

using Google.Android.Material.AppBar;

using Com.Bumptech.Glide;
using Com.Bumptech.Glide.Request.Target;

using BooruNav.ViewModels;
using BooruNav.Helpers;
using BooruNav.Android.Adapters;
using BooruNav.Android.PlatformUtils;
using BooruNav.Android.Views;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.Services;

using DalbeNia.Booru.Models;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Base;

using static Android.Icu.Util.LocaleData;
using BooruNav.Interfaces;
using AndroidX.CoordinatorLayout.Widget;
using DalbeNia.Emvvm.Base.PageActionModels;
using Android.InputMethodServices;
using Android.Webkit;
using Android.Media;
using DalbeNia.Emvvm.Helpers;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Android.Binders;

/// <summary>
/// Sits between one GalleryViewModel and its activity; DoBind must run before any handler below,
/// since they all read the view fields it fills.
/// </summary>
internal class GalleryViewModelBinder : SimpleViewModelBinder<GalleryViewModel>
{
	internal IMenuItem ActionStandardMode { get => this.actionStandardMode;
		set => this.actionStandardMode = value;
	}
	internal IMenuItem ActionBatchDownloadMode { get => this.actionBatchDownloadMode;
		set => this.actionBatchDownloadMode = value;
	}
	internal IMenuItem ActionSlideshowMode { get => this.actionSlideshowMode;
		set => this.actionSlideshowMode = value;
	}
	/// <summary>
	/// Mutate gives this item's icon its own drawable state, so later tinting does not alter other
	/// users of the same drawable; the visibility change is then replayed so an item assigned after
	/// binding takes the view model's current state at once.
	/// </summary>
	internal IMenuItem ActionSetTags { get => this.actionSetTags; set
		{
			this.actionSetTags = value;
			this.actionSetTags?.Icon.Mutate();
            this.ViewModel_PropertyChanged(this.ViewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionSetTagsIsVisible)));
		}
	}
	internal IMenuItem ActionSettings { get => this.actionSettings; set
		{
			this.actionSettings = value;
			this.actionSettings?.Icon.Mutate();
            this.ViewModel_PropertyChanged(this.ViewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionSettingsIsVisible)));
		}
	}
	internal IMenuItem ActionDownloadAllHighlighted { get => this.actionDownloadAllHighlighted; set
		{
			this.actionDownloadAllHighlighted = value;
			// Icon is dereferenced without a null check here, so the assigned item must be
			// non-null.
			this.actionDownloadAllHighlighted.Icon.Mutate();
            this.ViewModel_PropertyChanged(this.ViewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionDownloadAllHighlightedIsVisible)));
		}
	}
	internal IMenuItem ActionCheckActiveDownloads { get => this.actionCheckActiveDownloads; set
		{
			this.actionCheckActiveDownloads = value;
			// Both the item and its icon may be null here; the visibility replay also covers the
			// secondary flag through the shared switch case.
			this.actionCheckActiveDownloads?.Icon?.Mutate();
            this.ViewModel_PropertyChanged(this.ViewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionCheckActiveDownloadsIsVisible)));
		}
	}
	internal IMenuItem ActionCancel { get => this.actionCancel; set
		{
			this.actionCancel = value;
			this.actionCancel.Icon.Mutate();
            this.ViewModel_PropertyChanged(this.ViewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionCancelIsVisible)));
		}
	}
	private IMenuItem actionStandardMode;
	private IMenuItem actionBatchDownloadMode;
	private IMenuItem actionSlideshowMode;
	private IMenuItem actionSetTags;
	private IMenuItem actionSettings;
	private IMenuItem actionDownloadAllHighlighted;
	private IMenuItem actionCheckActiveDownloads;
	private IMenuItem actionSlideshowSelected;
	private IMenuItem actionSlideshowRandom;
	private IMenuItem actionCancel;
	private IMenuItem actionCheckNews;
	private IMenuItem actionSecondaryCheckNews;

	private AppBarLayout appBarLayout;
	private CollapsingToolbarLayout collapsingToolbarLayout;
	private Toolbar toolbar;
	private ThumbnailGridView recyclerView;
	private CoordinatorLayout rootLayout;
	private LinearLayout llPaginator;
	private LinearLayout llPaginatorRoot;
	private RelativeLayout rlPaginatorRoot;
	private View vPaginatorProgress;
	private View vPaginatorRemaining;
	private TextView tvPaginatorStatus;
	private TextView tvStatusMessage;

	internal ThumbnailGridAdapter<GalleryViewModel> thumbnailGridAdapter;
	internal GridLayoutManager gridLayoutManager;

	/// <summary>
	/// Offset at which the toolbar was last recolored; a scroll event that repeats it skips the
	/// blend.
	/// </summary>
	private int lastKnownScrollPos;
	/// <summary>
	/// Mirrors whether collapsingToolbarLayout currently has scroll flags, so Enable and Disable
	/// only rewrite layout params when the state actually flips.
	/// </summary>
	private bool isToolbarScrollingEnabled = true;
	private DateTime lastLogoutButtonTap = DateTime.Now;

	private void OverrideTheme()
	{
		ThemeHelper.ApplyThemeTo(this.Activity,
			rectangles: [vPaginatorProgress]);
	}

    /// <summary>
    /// Resolves every view first, because the layout manager, adapter and event handlers below all
    /// use those fields.
    /// </summary>
    protected override void DoBind()
    {
		this.rootLayout = this.Activity.FindViewById<CoordinatorLayout>(Resource.Id.clRoot);
		this.recyclerView = this.Activity.FindViewById<ThumbnailGridView>(Resource.Id.rvImages);
		this.appBarLayout = this.Activity.FindViewById<AppBarLayout>(Resource.Id.appbar);
		this.collapsingToolbarLayout = this.Activity.FindViewById<CollapsingToolbarLayout>(Resource.Id.collapsingToolbar);
		this.toolbar = this.Activity.FindViewById<Toolbar>(Resource.Id.toolbar);
		this.llPaginator = this.Activity.FindViewById<LinearLayout>(Resource.Id.llPaginator);
		this.llPaginatorRoot = this.Activity.FindViewById<LinearLayout>(Resource.Id.llPaginatorRoot);
		this.rlPaginatorRoot = this.Activity.FindViewById<RelativeLayout>(Resource.Id.rlPaginatorRoot);
		this.vPaginatorProgress = this.Activity.FindViewById<View>(Resource.Id.vPaginatorProgress);
		this.vPaginatorRemaining = this.Activity.FindViewById<View>(Resource.Id.vPaginatorRemaining);
		this.tvPaginatorStatus = this.Activity.FindViewById<TextView>(Resource.Id.tvPaginatorStatus);
		this.tvStatusMessage = this.Activity.FindViewById<TextView>(Resource.Id.tvStatusMessage);

		// Column count comes from the visual adjuster; ThumbnailGridView_SizeChanged recomputes it
		// the same way when the grid is resized.
		this.gridLayoutManager = new GridLayoutManager(this.Activity, State.VisualAdjuster.GetAdjustedDisplayColumns((1d, 1), VisualContentType.Thumbnail));
		this.gridLayoutManager.AutoMeasureEnabled = false;
		this.recyclerView.SetLayoutManager(this.gridLayoutManager);
		this.recyclerView.HasFixedSize = true;

		this.thumbnailGridAdapter = new ThumbnailGridAdapter<GalleryViewModel>();
		// Stable ids must be set before SetAdapter, since Android rejects the change once the
		// adapter has observers.
		this.thumbnailGridAdapter.HasStableIds = true;
		this.thumbnailGridAdapter.BindTo(Activity, this.Context, this.ViewModel, this.gridLayoutManager);
		this.recyclerView.SetAdapter(this.thumbnailGridAdapter);

		this.ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
		// API 23 and later raise ScrollChange on the view itself; older versions only offer the
		// tree observer. DoUnbind must take the same branch to detach the handler.
		if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
		{
			this.recyclerView.ScrollChange += RecyclerView_ScrollChange;
		}
		else
		{
			this.recyclerView.ViewTreeObserver.ScrollChanged += RecyclerView_ScrollChange;
		}
		this.recyclerView.SizeChanged += ThumbnailGridView_SizeChanged;
		OverrideTheme();
	}

	internal void BindNavigationDrawer()
	{
		this.DoViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(GalleryViewModel.UserInfo)));
	}

    /// <summary>
    /// Handlers are removed before the view fields are released, so no scroll, size or property
    /// event can reach a field that has already been nulled.
    /// </summary>
    protected override void DoUnbind()
	{
		base.DoUnbind();
		if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
		{
			this.recyclerView.ScrollChange -= RecyclerView_ScrollChange;
		}
		else
		{
			this.recyclerView.ViewTreeObserver.ScrollChanged -= RecyclerView_ScrollChange;
		}
		this.recyclerView.SizeChanged -= ThumbnailGridView_SizeChanged;
		this.ViewModel.PropertyChanged -= this.ViewModel_PropertyChanged;

		// Every view, the layout manager, the adapter and all menu item fields go through
		// GCHelper.DisposeAndSetNull; the binder needs a fresh DoBind before it can be used again.
		GCHelper.DisposeAndSetNull(ref this.rootLayout);
		GCHelper.DisposeAndSetNull(ref this.recyclerView);
		GCHelper.DisposeAndSetNull(ref this.appBarLayout);
		GCHelper.DisposeAndSetNull(ref this.collapsingToolbarLayout);
		GCHelper.DisposeAndSetNull(ref this.toolbar);
		GCHelper.DisposeAndSetNull(ref this.llPaginator);
		GCHelper.DisposeAndSetNull(ref this.llPaginatorRoot);
		GCHelper.DisposeAndSetNull(ref this.rlPaginatorRoot);
		GCHelper.DisposeAndSetNull(ref this.vPaginatorProgress);
		GCHelper.DisposeAndSetNull(ref this.vPaginatorRemaining);
		GCHelper.DisposeAndSetNull(ref this.tvPaginatorStatus);
		GCHelper.DisposeAndSetNull(ref this.tvStatusMessage);

		GCHelper.DisposeAndSetNull(ref this.gridLayoutManager);
		GCHelper.DisposeAndSetNull(ref this.thumbnailGridAdapter);

		GCHelper.DisposeAndSetNull(ref this.actionStandardMode);
		GCHelper.DisposeAndSetNull(ref this.actionBatchDownloadMode);
		GCHelper.DisposeAndSetNull(ref this.actionSlideshowMode);
		GCHelper.DisposeAndSetNull(ref this.actionSetTags);
		GCHelper.DisposeAndSetNull(ref this.actionSettings);
		GCHelper.DisposeAndSetNull(ref this.actionDownloadAllHighlighted);
		GCHelper.DisposeAndSetNull(ref this.actionCheckActiveDownloads);
		GCHelper.DisposeAndSetNull(ref this.actionSlideshowSelected);
		GCHelper.DisposeAndSetNull(ref this.actionSlideshowRandom);
		GCHelper.DisposeAndSetNull(ref this.actionCancel);
		GCHelper.DisposeAndSetNull(ref this.actionCheckNews);
		GCHelper.DisposeAndSetNull(ref this.actionSecondaryCheckNews);

	}

	/// <summary>
	/// Property names replayed by DoEnforceUpdate to push the view model's full current state into
	/// the views.
	/// </summary>
	private static readonly string[] listeningViewModelProperties = [
		nameof(GalleryViewModel.IsAdFree),
		nameof(GalleryViewModel.Title),
		nameof(GalleryViewModel.ActionBatchDownloadModeIsVisible),
		nameof(GalleryViewModel.ActionCancelIsVisible),
		nameof(GalleryViewModel.ActionCheckActiveDownloadsIsVisible),
		nameof(GalleryViewModel.ActionDownloadAllHighlightedIsVisible),
		nameof(GalleryViewModel.ActionSecondaryCheckActiveDownloadsIsVisible),
		nameof(GalleryViewModel.ActionSetTagsIsVisible),
		nameof(GalleryViewModel.ActionSettingsIsVisible),
		nameof(GalleryViewModel.ActionSlideshowRandomIsVisible),
		nameof(GalleryViewModel.ActionSlideshowSelectedIsVisible),
		nameof(GalleryViewModel.ActionStandardModeIsVisible),
		nameof(GalleryViewModel.BackgroundWorkingIsVisible),
		nameof(GalleryViewModel.DownloadsShortestSummaryText),
		nameof(GalleryViewModel.ShowPaginator),
		nameof(GalleryViewModel.PaginatorProgress),
		nameof(GalleryViewModel.PaginatorStatus),
		nameof(GalleryViewModel.StatusMessage),
		nameof(GalleryViewModel.PaginatorOffset),
		nameof(GalleryViewModel.UserInfo)
	];

	/// <summary>
	/// Base update runs first, then each listed name is fed to DoViewModel_PropertyChanged as if it
	/// had just changed.
	/// </summary>
	protected override void DoEnforceUpdate()
	{
		base.DoEnforceUpdate();
		this.InvokeUpdate(this.DoViewModel_PropertyChanged, listeningViewModelProperties);
	}

    protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
		switch (e.PropertyName)
		{
			case nameof(GalleryViewModel.Title):
				{
					// The previous spannable title is disposed before it is replaced, releasing
					// its wrapper rather than leaving it to the garbage collector.
					if (this.toolbar.TitleFormatted is SpannableString oldTitle) { oldTitle?.Dispose(); }
					this.toolbar.TitleFormatted = TitleHelper.PaintText(this.ViewModel.Title, Color.White, false);
				}
				break;
			case nameof(GalleryViewModel.ActionStandardModeIsVisible):
				this.ActionStandardMode?.SetVisible(this.ViewModel.ActionStandardModeIsVisible);
				break;
			case nameof(GalleryViewModel.ActionBatchDownloadModeIsVisible):
				this.ActionBatchDownloadMode?.SetVisible(this.ViewModel.ActionBatchDownloadModeIsVisible);
				break;
			case nameof(GalleryViewModel.ActionSetTagsIsVisible):
				this.ActionSetTags?.SetVisible(this.ViewModel.ActionSetTagsIsVisible);
				break;
			case nameof(GalleryViewModel.ActionSettingsIsVisible):
				this.ActionSettings?.SetVisible(this.ViewModel.ActionSettingsIsVisible);
				break;
			case nameof(GalleryViewModel.ActionDownloadAllHighlightedIsVisible):
				this.ActionDownloadAllHighlighted?.SetVisible(this.ViewModel.ActionDownloadAllHighlightedIsVisible);
				break;
			// Either flag shows the menu item, but the summary text inside its action view is
			// visible only when the secondary flag is set.
			case nameof(GalleryViewModel.ActionCheckActiveDownloadsIsVisible):
			case nameof(GalleryViewModel.ActionSecondaryCheckActiveDownloadsIsVisible):
				this.ActionCheckActiveDownloads?.SetVisible(this.ViewModel.ActionCheckActiveDownloadsIsVisible || this.ViewModel.ActionSecondaryCheckActiveDownloadsIsVisible);
				if (this.ActionCheckActiveDownloads?.ActionView?.FindViewById<TextView>(Resource.Id.tvActionSummary) is TextView tvSummary)
				{
					tvSummary.Visibility = this.ViewModel.ActionSecondaryCheckActiveDownloadsIsVisible ? ViewStates.Visible : ViewStates.Gone;
				}
				break;
			case nameof(GalleryViewModel.DownloadsShortestSummaryText):
				// When the menu item exists, its action view is expected to contain
				// tvActionSummary.
				if (this.ActionCheckActiveDownloads is not null)
				{
					this.ActionCheckActiveDownloads.ActionView.FindViewById<TextView>(Resource.Id.tvActionSummary).Text = this.ViewModel.DownloadsShortestSummaryText;
				}
				break;
			case nameof(GalleryViewModel.ActionCancelIsVisible):
				this.ActionCancel?.SetVisible(this.ViewModel.ActionCancelIsVisible);
				break;
			case nameof(GalleryViewModel.StatusMessage):
				this.tvStatusMessage.Text = this.ViewModel.StatusMessage;
				// Null, empty or whitespace messages hide the view entirely rather than leaving an
				// empty line.
				this.tvStatusMessage.Visibility = string.IsNullOrWhiteSpace(this.tvStatusMessage.Text) ? ViewStates.Gone : ViewStates.Visible;
				break;
			case nameof(GalleryViewModel.PaginatorStatus):
				this.tvPaginatorStatus.Text = this.ViewModel.PaginatorStatus;
				break;
			case nameof(GalleryViewModel.PaginatorProgress):
				// MeasuredWidth is 0 until the status text has been laid out, so only positive
				// widths count. The smallest width seen is kept in a static field shared by all
				// gallery view models, where 0 means none is known yet.
				var width = this.tvPaginatorStatus.MeasuredWidth;
				if (width > 0)
				{
					if (GalleryViewModel.MinKnownPaginatorStatusTextWidth == 0 || width < GalleryViewModel.MinKnownPaginatorStatusTextWidth)
					{
						GalleryViewModel.MinKnownPaginatorStatusTextWidth = width;
					}
				}
				// Bar width is at least 100 px. The two views always sum to localWidth: if the
				// progress view gets 50 of 200, the remaining view gets 150.
				var localWidth = Math.Max(100d, GalleryViewModel.MinKnownPaginatorStatusTextWidth);
				this.vPaginatorProgress.LayoutParameters.Width = (int)ScaleHelper.GetLinearScaledValueToTarget((0, this.ViewModel.PaginatorProgress, 100), (0, localWidth));
				this.vPaginatorRemaining.LayoutParameters.Width = (int)(localWidth - this.vPaginatorProgress.LayoutParameters.Width);
				if (this.ViewModel.ShowPaginator)
				{
					// Horizontal padding on both sides comes from PaginatorOffset, while top and
					// bottom are copied from llPaginator, not from llPaginatorRoot.
					this.llPaginatorRoot.SetPadding(this.ViewModel.PaginatorOffset, this.llPaginator.PaddingTop, this.ViewModel.PaginatorOffset, this.llPaginator.PaddingBottom);
				}
				break;
			case nameof(GalleryViewModel.ShowPaginator):
				this.llPaginator.Visibility = this.ViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
				break;
		}
	}

	/// <summary>
	/// Offset reaches the view model only while the grid has children, and UpdateScrollViewer runs
	/// only if its CanExecute allows it.
	/// </summary>
	private void UpdateDueToScrollChanged(int scrolly, bool canScrollY)
	{
		if (this.recyclerView.ChildCount > 0)
		{
			this.ViewModel.ImageGridVerticalOffset = scrolly;
			if (this.ViewModel.UpdateScrollViewer.CanExecute(null))
			{
				this.ViewModel.UpdateScrollViewer.Execute(null);
			}
		}

		// Scrollable content recolors the toolbar only when the offset moved, then restores the
		// toolbar's scroll flags if they had been cleared.
		if (canScrollY)
		{
			var changed = this.lastKnownScrollPos != scrolly;
			if (changed)
			{
				this.lastKnownScrollPos = scrolly;
			}
			if (changed)
			{
				TransparentizeToolbar(scrolly);
			}
			EnableToolbarScrolling();
		}
		else if (this.isToolbarScrollingEnabled)
		{
			this.appBarLayout.SetExpanded(true);
			TransparentizeToolbar(0);
			this.appBarLayout.Post(() => DisableToolbarScrolling());
		}
	}

	/// <summary>
	/// Converts scroll distance into a blend between the opaque and translucent menu bar colors and
	/// applies it to the toolbar and, according to device settings, to the status and navigation
	/// bars.
	/// </summary>
	private void TransparentizeToolbar(int verticalOffset)
	{
		if (this.toolbar is null)
		{
			return;
		}
		var offset = 0.0;
		// Offset is measured in toolbar heights; a zero height or a non-positive offset leaves it
		// at 0.
		if (verticalOffset > 0 && this.toolbar.Height > 0)
		{
			offset = (double)verticalOffset / (double)this.toolbar.Height;
		}
		// At five or more toolbar heights nothing is changed and the last color remains. Below
		// that the ratio is halved and clamped: with a 100 px toolbar, 150 px gives 0.75 and 250
		// px gives 1.
		if (offset < 5.0)
		{
			offset = Math.Clamp(offset / 2.0, 0.0, 1.0);

			// The toolbar background must be a ColorDrawable, or this cast throws.
			var prevDrawable = (ColorDrawable)this.toolbar.Background;
			var newColor = ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, ThemeManager.CurrentTheme.TraslucentMainMenuBarColor, offset, 15);

			// Window colors are rewritten only when the toolbar color actually changes.
			if (newColor != prevDrawable.Color)
			{
				prevDrawable.Color = newColor;
				this.toolbar.Background = prevDrawable;

				// Status bar base color blends the opaque menu color toward the translucent color
				// mixed with black at factor 0.17.
				var statusBarColor = ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, ColorHelper.BlendColors(ThemeManager.CurrentTheme.TraslucentMainMenuBarColor, ThemeManager.CurrentTheme.BlackColor, 0.17), offset, 15);
				if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
				{
					this.Activity.Window.SetStatusBarColor(ColorHelper.BlendColors(statusBarColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.StatusBarBlendFactor));
				}
				if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
				{
					this.Activity.Window.SetNavigationBarColor(ColorHelper.BlendColors(statusBarColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
				}
				else
				{
					var navigationBarColor = ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarGalleryBlendFactor);
					this.Activity.Window.SetNavigationBarColor(navigationBarColor);
				}
			}
		}
	}

	private void EnableToolbarScrolling()
	{
		if (!this.isToolbarScrollingEnabled)
		{
			// Scroll plus exit-until-collapsed lets the app bar collapse with the grid.
			// LayoutParameters is assigned back so the new flags take effect.
			var layoutParams = (AppBarLayout.LayoutParams)this.collapsingToolbarLayout.LayoutParameters;
			layoutParams.ScrollFlags = AppBarLayout.LayoutParams.ScrollFlagScroll | AppBarLayout.LayoutParams.ScrollFlagExitUntilCollapsed;
			this.collapsingToolbarLayout.LayoutParameters = layoutParams;
			this.isToolbarScrollingEnabled = true;
		}
	}

	private void DisableToolbarScrolling()
	{
		if (this.isToolbarScrollingEnabled)
		{
			var layoutParams = (AppBarLayout.LayoutParams)this.collapsingToolbarLayout.LayoutParameters;
			// No flags pins the app bar, so it no longer moves with the grid.
			layoutParams.ScrollFlags = 0;
			this.collapsingToolbarLayout.LayoutParameters = layoutParams;
			this.isToolbarScrollingEnabled = false;
		}
	}

	/// <summary>
	/// Estimates the grid's scroll offset in pixels from the first visible row and how far that
	/// row's top is scrolled off screen.
	/// </summary>
	private void RecyclerView_ScrollChange(object sender, EventArgs e)
    {
		// Grid counts as scrollable only when its total content range exceeds the visible extent.
		var canScrollY = this.recyclerView.ComputeVerticalScrollRange() > this.recyclerView.ComputeVerticalScrollExtent();
		if (canScrollY)
		{
			// Integer division turns the first visible position into a row index, which assumes
			// every row has the static thumbnail height. With 4 columns, position 9, height 300
			// and a first child top of -40: row 2 gives 600, so the offset is 640.
			var distanceFromTop = -this.recyclerView.GetChildAt(0).Top + 
				(int)(this.gridLayoutManager.FindFirstVisibleItemPosition() / State.VisualAdjuster.GetAdjustedDisplayColumns((1d, 1), VisualContentType.Thumbnail) * BasicImageData.StaticBroadcastDisplayHeight);
			UpdateDueToScrollChanged(distanceFromTop, canScrollY);
		}
        else
        {
			UpdateDueToScrollChanged(0, canScrollY);
        }
    }

	/// <summary>
	/// Runs only when the viewport size really changed; viewport and grid sizes in the view model
	/// are both set to the new size.
	/// </summary>
	private void ThumbnailGridView_SizeChanged(int width, int height, int oldWidth, int oldHeight)
	{
		if (this.ViewModel.ImageGridViewportWidth != width || this.ViewModel.ImageGridViewportHeight != height)
		{
			this.ViewModel.ImageGridViewportWidth = width;
			this.ViewModel.ImageGridViewportHeight = height;
			this.ViewModel.ImageGridWidth = width;
			this.ViewModel.ImageGridHeight = height;
			var adjustedDisplayColumns = State.VisualAdjuster.GetAdjustedDisplayColumns((1d, 1), VisualContentType.Thumbnail);
			// Sizes are flagged for recalculation before SpanCount changes, so the relayout caused
			// by the new span count uses new item sizes.
			if (this.gridLayoutManager.SpanCount != adjustedDisplayColumns)
			{
				this.thumbnailGridAdapter.RequestCalculatingNewSizes();
				this.gridLayoutManager.SpanCount = adjustedDisplayColumns;
			}
			// Item sizes are brought up to date after every resize, whether or not the column
			// count changed.
			this.thumbnailGridAdapter?.EnsureSizesAreUpdated();
		}
	}

	/// <summary>
	/// Delegates to the activity's back handling; the sync screens below receive it as their cancel
	/// callback.
	/// </summary>
	private void GoBack()
	{
		this.Activity.OnBackPressed();
	}

	/// <summary>
	/// TryActivateAndAddToStack gets a launcher that starts SyncSettingsActivity with the new view
	/// model packed under "__vmr" and reports success, plus an activator that calls the view
	/// model's own Activate with the success and failure callbacks.
	/// </summary>
	private void GoToSyncSettings()
	{
		State.TryActivateAndAddToStack(
			newViewModel =>
			{
				var intent = new Intent(this.Context, typeof(SyncSettingsActivity));
				intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
				this.Activity.StartActivity(intent);
				return true;
			},
			null,
			(SettingsSyncViewModel newViewModel, Func<SettingsSyncViewModel, bool> onSuccess, Action onFailure) =>
			{
				return newViewModel.Activate(onSuccess, onFailure);
			});
	}

	/// <summary>
	/// The registration screen gets the request, the device options, a callback that returns to the
	/// root and reopens sync settings, and GoBack.
	/// </summary>
	private void GoToDeviceRegistration(DeviceInformation deviceRegistrationRequest, List<DeviceInformation> options)
	{
		State.TryActivateAndAddToStack(
			newViewModel =>
			{
				var intent = new Intent(this.Context, typeof(SyncDeviceActivity));
				intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
				this.Activity.StartActivity(intent);
				return true;
			},
			null,
			(SettingsSyncDeviceViewModel newViewModel, Func<SettingsSyncDeviceViewModel, bool> onSuccess, Action onFailure) =>
			{
				return newViewModel.Activate(deviceRegistrationRequest, options, GoBackTwiceAndGoToSyncSetings, GoBack, onSuccess, onFailure);
			});
	}

	/// <summary>
	/// GoToDeviceRegistration is passed in so the setup screen can continue into device
	/// registration.
	/// </summary>
	private void GoToSyncSetup()
	{
		State.TryActivateAndAddToStack(
			newViewModel =>
			{
				var intent = new Intent(this.Context, typeof(SyncSetupActivity));
				intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
				this.Activity.StartActivity(intent);
				return true;
			},
			null,
			(SettingsSyncSetupViewModel newViewModel, Func<SettingsSyncSetupViewModel, bool> onSuccess, Action onFailure) =>
			{
				return newViewModel.Activate(GoToDeviceRegistration, GoBackOnceAndGoToSyncSetings, GoBack, onSuccess, onFailure);
			});
	}

	/// <summary>
	/// Restarts MainActivity with the root entry of the navigation stack. ClearTop with SingleTop
	/// reuses that activity and finishes those above it, then ResetToRoot(1) trims State's stack
	/// before sync settings opens on top.
	/// </summary>
	private void GoBackOnceAndGoToSyncSetings()
	{
		var intent = new Intent(this.Context, typeof(MainActivity));
		intent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0)));
		intent.AddFlags(ActivityFlags.ClearTop);
		intent.AddFlags(ActivityFlags.SingleTop);
		this.Activity.StartActivity(intent);
		State.ResetToRoot(1);
		GoToSyncSettings();
	}

	/// <summary>
	/// Runs the same steps as GoBackOnceAndGoToSyncSetings.
	/// </summary>
	private void GoBackTwiceAndGoToSyncSetings()
	{
		var intent = new Intent(this.Context, typeof(MainActivity));
		intent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0)));
		intent.AddFlags(ActivityFlags.ClearTop);
		intent.AddFlags(ActivityFlags.SingleTop);
		this.Activity.StartActivity(intent);
		State.ResetToRoot(1);
		GoToSyncSettings();
	}

	/// <summary>
	/// Login view model is activated with false as its first flag and with showLoginRequiredMessage
	/// passed through unchanged.
	/// </summary>
	private void GoToLogin(bool showLoginRequiredMessage)
	{
		State.TryActivateAndAddToStack(
			newViewModel =>
			{
				var intent = new Intent(this.Context, typeof(LoginActivity));
				intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
				this.Activity.StartActivity(intent);
				return true;
			},
			null,
			(LoginViewModel newViewModel, Func<LoginViewModel, bool> onSuccess, Action onFailure) =>
			{
				return newViewModel.Activate(false, showLoginRequiredMessage, onSuccess, onFailure);
			});
	}
}

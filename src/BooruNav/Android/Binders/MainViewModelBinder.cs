/*
 * Binds the main gallery screen's Android views to a MainViewModel and keeps them in step with its
 * property changes. DoBind looks up the layout's views, builds the thumbnail grid, subscribes to
 * view-model, scroll and size events, and binds the navigation drawer either at once or on a later
 * drawer state change once its header view exists. Changes are routed through
 * DoViewModel_PropertyChanged, which updates toolbar menu items, the paginator and the status
 * text; scroll changes also retint the toolbar and turn its collapsing on or off. The drawer
 * header is handled by the nested UserInfoBindingDefinition, which is rebound whenever UserInfo
 * changes. DoUnbind releases the same subscriptions, mirroring DoBind's Android version branch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using AndroidX.AppCompat.Widget;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.RecyclerView.Widget;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using Bumptech.Glide;

using Google.Android.Material.AppBar;
using Google.Android.Material.Navigation;

using DalbeNia.Booru.Models;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Bindings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;

using BooruNav.Android.Adapters;
using BooruNav.Android.PlatformUtils;
using BooruNav.Android.Views;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Services;
using BooruNav.ViewModels;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Android.Binders;
/// <summary>
/// Menu items are assigned from outside through the internal properties below, and may arrive
/// before or after DoBind; each setter syncs its item with the view model's current state as soon
/// as it is set.
/// </summary>
internal class MainViewModelBinder : SimpleViewModelBinder<MainViewModel>
{
    /// <summary>
    /// Every view-model property the binder reacts to; DoEnforceUpdate replays all of them through
    /// DoViewModel_PropertyChanged, so a property handled in the switch but left out of this list
    /// is not refreshed by a forced update.
    /// </summary>
    private static readonly string[] listeningViewModelProperties = {
        nameof(MainViewModel.IsAdFree),
        nameof(MainViewModel.Title),
        nameof(MainViewModel.ActionBatchDownloadModeIsVisible),
        nameof(MainViewModel.ActionCancelIsVisible),
        nameof(MainViewModel.ActionCheckActiveDownloadsIsVisible),
        nameof(MainViewModel.ActionDownloadAllHighlightedIsVisible),
        nameof(MainViewModel.ActionSecondaryCheckActiveDownloadsIsVisible),
        nameof(MainViewModel.ActionSetTagsIsVisible),
        nameof(MainViewModel.ActionSettingsIsVisible),
        nameof(MainViewModel.ActionSlideshowRandomIsVisible),
        nameof(MainViewModel.ActionSlideshowSelectedIsVisible),
        nameof(MainViewModel.ActionStandardModeIsVisible),
        nameof(MainViewModel.BackgroundWorkingIsVisible),
        nameof(MainViewModel.DownloadsShortestSummaryText),
        nameof(MainViewModel.UnreadNewsAvailable),
        nameof(MainViewModel.UnreadNewsCount),
        nameof(MainViewModel.ShowingPatreonProgressTemporally),
        nameof(MainViewModel.ShowPaginator),
        nameof(MainViewModel.PaginatorProgress),
        nameof(MainViewModel.PaginatorStatus),
        nameof(MainViewModel.StatusMessage),
        nameof(MainViewModel.PaginatorOffset),
        nameof(MainViewModel.UserInfo)
    };
    /// <summary>
    /// Event args are built once and reused for each forced refresh of the drawer header. Only four
    /// of these names have a case in DoItem_PropertyChanged; the other two fall through the switch
    /// without any effect.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] listeningUserInfoProperties = new[] {
        nameof(UserInfoResponse.ProfileHeader),
        nameof(UserInfoResponse.ProfilePicture),
        nameof(UserInfoResponse.HasProfilePicture),
        nameof(UserInfoResponse.DisplayTitle),
        nameof(UserInfoResponse.IsLoggedIn),
        nameof(UserInfoResponse.Username),
    }.Select(x => new PropertyChangedEventArgs(x)).ToArray();

    /// <summary>
    /// Backing fields for the toolbar menu items; DoUnbind disposes and nulls every one of them, so
    /// the properties read null after an unbind.
    /// </summary>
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

    /// <summary>
    /// The first three items only store the value and, unlike the setters below, do not replay any
    /// notification on assignment.
    /// </summary>
    internal IMenuItem ActionStandardMode { get => actionStandardMode; set => actionStandardMode = value; }
    internal IMenuItem ActionBatchDownloadMode { get => actionBatchDownloadMode; set => actionBatchDownloadMode = value; }
    internal IMenuItem ActionSlideshowMode { get => actionSlideshowMode; set => actionSlideshowMode = value; }
    /// <summary>
    /// Each setter stores the item, mutates its icon so later tinting affects only this item's
    /// drawable and not others loaded from the same resource, then raises the matching visibility
    /// notification so the item is shown or hidden to match the view model at once.
    /// </summary>
    internal IMenuItem ActionSetTags
    {
        get => actionSetTags;
        set
        {
            actionSetTags = value;
            actionSetTags?.Icon.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.ActionSetTagsIsVisible)));
        }
    }
    internal IMenuItem ActionSettings
    {
        get => actionSettings;
        set
        {
            actionSettings = value;
            actionSettings?.Icon.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.ActionSettingsIsVisible)));
        }
    }
    /// <summary>
    /// This setter and ActionCancel and ActionCheckNews call Icon.Mutate without a null check, so
    /// they expect a non-null item with an icon.
    /// </summary>
    internal IMenuItem ActionDownloadAllHighlighted
    {
        get => actionDownloadAllHighlighted;
        set
        {
            actionDownloadAllHighlighted = value;
            actionDownloadAllHighlighted.Icon.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.ActionDownloadAllHighlightedIsVisible)));
        }
    }
    internal IMenuItem ActionCheckActiveDownloads
    {
        get => actionCheckActiveDownloads;
        set
        {
            actionCheckActiveDownloads = value;
            actionCheckActiveDownloads?.Icon?.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.ActionCheckActiveDownloadsIsVisible)));
        }
    }
    internal IMenuItem ActionCancel
    {
        get => actionCancel;
        set
        {
            actionCancel = value;
            actionCancel.Icon.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.ActionCancelIsVisible)));
        }
    }
    /// <summary>
    /// Both news notifications are replayed because the badge text (UnreadNewsCount) and the button
    /// visibility (UnreadNewsAvailable) are handled by separate cases.
    /// </summary>
    internal IMenuItem ActionCheckNews
    {
        get => actionCheckNews;
        set
        {
            actionCheckNews = value;
            actionCheckNews.Icon.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.UnreadNewsAvailable)));
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.UnreadNewsCount)));
        }
    }
    /// <summary>
    /// Its visibility is set inside the UnreadNewsAvailable case, so that notification is replayed
    /// here, and that case does nothing until both news items are assigned.
    /// </summary>
    internal IMenuItem ActionSecondaryCheckNews
    {
        get => actionSecondaryCheckNews;
        set
        {
            actionSecondaryCheckNews = value;
            actionSecondaryCheckNews?.Icon?.Mutate();
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(nameof(MainViewModel.UnreadNewsAvailable)));
        }
    }
    /// <summary>
    /// Picks the header layout the drawer would use: the new RelativeLayout when the user is logged
    /// in and has a profile picture, otherwise the LinearLayout. Navigation may be bound only once
    /// that view can be found in the activity.
    /// </summary>
    private bool CanBindNavigation => (ViewModel?.UserInfo?.IsLoggedIn == true && ViewModel?.UserInfo?.HasProfilePicture == true ? (View)Activity.FindViewById<RelativeLayout>(Resource.Id.main_rl_navigation_header_layout_new) : Activity.FindViewById<LinearLayout>(Resource.Id.main_ll_navigation_header_layout)) is not null;
    /// <summary>
    /// Internal so other code can reach the drawer; DoUnbind disposes it and sets it to null.
    /// </summary>
    internal DrawerLayout dlNavigation;
    private NavigationView nvNavigation;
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
    private IMenuItem iLogin;
    private IMenuItem iDownloads;
    private IMenuItem iFavorites;
    private IMenuItem iSyncSettings;
    private IMenuItem iLogout;
    /// <summary>
    /// Created once, the first time navigation can be bound, and disposed in DoUnbind; while it is
    /// null the UserInfo case of the change handler does nothing.
    /// </summary>
    private UserInfoBindingDefinition UserInfoBinding;

    /// <summary>
    /// Both are internal and built in DoBind; the adapter gets the layout manager so it can size
    /// cells against the current span count.
    /// </summary>
    internal ThumbnailGridAdapter<MainViewModel> thumbnailGridAdapter;
    internal GridLayoutManager gridLayoutManager;
    /// <summary>
    /// Last scroll offset that retinted the toolbar, so an unchanged offset does not blend the
    /// colours again.
    /// </summary>
    private int lastKnownScrollPos = 0;
    /// <summary>
    /// Tracks whether the collapsing toolbar currently has scroll flags set, so Enable and Disable
    /// touch the layout params only on a real state change.
    /// </summary>
    private bool isToolbarScrollingEnabled = true;
    /// <summary>
    /// Time of the last logout tap that showed the confirmation hint; a second tap within one
    /// second of it performs the logout.
    /// </summary>
    private DateTime lastLogoutButtonTap = DateTime.Now;
    /// <summary>
    /// Applies the current theme with only the paginator progress bar passed in its view array and
    /// every other slot null, so it must run after vPaginatorProgress has been found.
    /// </summary>
    private void OverrideTheme()
    {
        ThemeHelper.ApplyThemeTo(Activity, null, null,
                                 null, null, null,
                                 null, null, new View[] { vPaginatorProgress },
                                 null);
    }
    /// <summary>
    /// Order matters: views are looked up first, because the grid, the event handlers and
    /// OverrideTheme all use them; the view model is subscribed before navigation binding, which
    /// replays UserInfo through the same handler.
    /// </summary>
    protected override void DoBind()
    {
        // First go and bind to static things directly on the view.
        dlNavigation = Activity.FindViewById<DrawerLayout>(Resource.Id.main_drawer_layout);
        rootLayout = Activity.FindViewById<CoordinatorLayout>(Resource.Id.main_coordinator);
        recyclerView = Activity.FindViewById<ThumbnailGridView>(Resource.Id.main_rv);

        appBarLayout = Activity.FindViewById<AppBarLayout>(Resource.Id.main_abl);
        collapsingToolbarLayout = Activity.FindViewById<CollapsingToolbarLayout>(Resource.Id.main_ctbl);
        toolbar = Activity.FindViewById<Toolbar>(Resource.Id.main_tb);
        llPaginator = Activity.FindViewById<LinearLayout>(Resource.Id.main_ll_paginator);
        llPaginatorRoot = Activity.FindViewById<LinearLayout>(Resource.Id.main_ll_paginator_root);
        rlPaginatorRoot = Activity.FindViewById<RelativeLayout>(Resource.Id.main_rl_paginator_root);
        vPaginatorProgress = Activity.FindViewById<View>(Resource.Id.main_v_paginator_progress);
        vPaginatorRemaining = Activity.FindViewById<View>(Resource.Id.main_v_paginator_remaining);
        tvPaginatorStatus = Activity.FindViewById<TextView>(Resource.Id.main_tv_paginator_status);
        tvStatusMessage = Activity.FindViewById<TextView>(Resource.Id.main_tv_status_message);

        // Assign immediate layout special stuff.
        gridLayoutManager = new GridLayoutManager(Context, State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1),
                                                                                                         VisualContentType.Thumbnail))
        {
            // The grid measures with a fixed size: auto-measure is turned off here and the view is
            // marked HasFixedSize just below.
            AutoMeasureEnabled = false
        };
        recyclerView.SetLayoutManager(gridLayoutManager);
        // Size changes are handled in ThumbnailGridView_SizeChanged, which updates the span count
        // and cell sizes itself.
        recyclerView.HasFixedSize = true;
        // Stable ids let the RecyclerView keep track of items across data changes by id rather
        // than by position.
        thumbnailGridAdapter = new()
        {
            HasStableIds = true
        };
        // The adapter is bound to the view model and layout manager before it is attached to the
        // RecyclerView.
        thumbnailGridAdapter.BindTo(Activity, Context, ViewModel, gridLayoutManager);
        recyclerView.SetAdapter(thumbnailGridAdapter);

        // Then, bind the viewmodel.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        // View.ScrollChange exists only from Android 6.0 (API 23) on; older versions listen
        // through the ViewTreeObserver instead. DoUnbind must take the same branch to remove the
        // handler it added.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
        {
            recyclerView.ScrollChange += RecyclerView_ScrollChange;
        }
        else
        {
            recyclerView.ViewTreeObserver.ScrollChanged += RecyclerView_ScrollChange;
        }
        // Keeps the view model's viewport size and the grid's column count in step with the view's
        // real size.
        recyclerView.SizeChanged += ThumbnailGridView_SizeChanged;
        // Only bind navigation if ready, otherwise wait for drawer to open.
        if (CanBindNavigation)
        {
            // The header already exists, so the drawer handler is called directly; it ignores its
            // arguments, which is why nulls are passed.
            DlNavigation_DrawerStateChanged(null, null);
        }
        else
        {
            // Otherwise the handler retries on every drawer state change, for example when the
            // user starts opening the drawer, until the header view can be found.
            dlNavigation.DrawerStateChanged += DlNavigation_DrawerStateChanged;
        }

        // Small part of DoBind that must be done no matter what, which is overriding the theme for what's statically on screen.
        OverrideTheme();
    }
    /// <summary>
    /// Runs at most one successful binding: UserInfoBinding being non-null means navigation is
    /// already bound. On success it removes itself from DrawerStateChanged, which is harmless when
    /// it was called directly and never subscribed.
    /// </summary>
    private void DlNavigation_DrawerStateChanged(object sender, DrawerLayout.DrawerStateChangedEventArgs e)
    {
        // If user hasn't bound this child and its safe to bind it...
        if (UserInfoBinding is null && CanBindNavigation)
        {
            // ... bind it !! (but unregister this)

            dlNavigation.DrawerStateChanged -= DlNavigation_DrawerStateChanged;

            // The menu items are looked up before the nested binding is created, because
            // UserInfoBindingDefinition.DoBind sets their visibility through this binder.
            nvNavigation = Activity.FindViewById<NavigationView>(Resource.Id.main_navigation_view);
            iLogin = nvNavigation.Menu.FindItem(Resource.Id.action_menu_item_login);
            iDownloads = nvNavigation.Menu.FindItem(Resource.Id.action_menu_item_downloads);
            iFavorites = nvNavigation.Menu.FindItem(Resource.Id.action_menu_item_favorites);
            iSyncSettings = nvNavigation.Menu.FindItem(Resource.Id.action_menu_item_sync_settings);
            iLogout = nvNavigation.Menu.FindItem(Resource.Id.action_menu_item_logout);
            // Removed again in DoUnbind only when nvNavigation is non-null, which matches the case
            // where this branch ran.
            nvNavigation.NavigationItemSelected += NvNavigation_NavigationItemSelected;

            // The nested binding is created without an item; the UserInfo case of the change
            // handler binds it to the current UserInfo.
            UserInfoBinding = new UserInfoBindingDefinition(Activity, Context, ViewModel, this);

            // Replays UserInfo so the header shows the current user straight away, instead of
            // waiting for the next change.
            DoViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(MainViewModel.UserInfo)));
        }
    }
    /// <summary>
    /// Lets other code force the header to be rebound to the current UserInfo; it does nothing
    /// until the drawer has been bound and UserInfo is set.
    /// </summary>
    internal void BindNavigationDrawer()
    {
        DoViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(MainViewModel.UserInfo)));
    }

    /// <summary>
    /// Reverses DoBind: the child binding goes first, then every event subscription, then the views
    /// and menu items are disposed and nulled. A later DoBind finds all the views again.
    /// </summary>
    protected override void DoUnbind()
    {
        // The base unbind runs first, before any of this binder's fields are released.
        base.DoUnbind();

        // First let's get rid of the child bindings. Delete old before binding a new one!
        GCHelper.DisposeAndSetNull(ref UserInfoBinding);

        // Unregister all reactions we had for the non-bound root/layout member features.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
        {
            // Must match the API 23 branch taken in DoBind, or the handler added there stays
            // attached.
            recyclerView.ScrollChange -= RecyclerView_ScrollChange;
        }
        else
        {
            recyclerView.ViewTreeObserver.ScrollChanged -= RecyclerView_ScrollChange;
        }
        recyclerView.SizeChanged -= ThumbnailGridView_SizeChanged;
        // nvNavigation is set only once the drawer has been bound, so it can still be null here.
        if (nvNavigation is not null)
        {
            nvNavigation.NavigationItemSelected -= NvNavigation_NavigationItemSelected;
        }

        // Unbind the viewmodel.
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

        // Then empty all of the controls.
        GCHelper.DisposeAndSetNull(ref iLogin);
        GCHelper.DisposeAndSetNull(ref iDownloads);
        GCHelper.DisposeAndSetNull(ref iFavorites);
        GCHelper.DisposeAndSetNull(ref iSyncSettings);
        GCHelper.DisposeAndSetNull(ref iLogout);
        GCHelper.DisposeAndSetNull(ref dlNavigation);
        GCHelper.DisposeAndSetNull(ref nvNavigation);
        GCHelper.DisposeAndSetNull(ref rootLayout);
        GCHelper.DisposeAndSetNull(ref recyclerView);
        GCHelper.DisposeAndSetNull(ref appBarLayout);
        GCHelper.DisposeAndSetNull(ref collapsingToolbarLayout);
        GCHelper.DisposeAndSetNull(ref toolbar);
        GCHelper.DisposeAndSetNull(ref llPaginator);
        GCHelper.DisposeAndSetNull(ref llPaginatorRoot);
        GCHelper.DisposeAndSetNull(ref rlPaginatorRoot);
        GCHelper.DisposeAndSetNull(ref vPaginatorProgress);
        GCHelper.DisposeAndSetNull(ref vPaginatorRemaining);
        GCHelper.DisposeAndSetNull(ref tvPaginatorStatus);
        GCHelper.DisposeAndSetNull(ref tvStatusMessage);

        // And finally, force-empty remaining things.
        GCHelper.DisposeAndSetNull(ref gridLayoutManager);
        // The adapter is disposed after the grid and its layout manager, and the toolbar menu
        // items follow; they are nulled through their fields, so the setters and their
        // notifications do not run here.
        GCHelper.DisposeAndSetNull(ref thumbnailGridAdapter);
        GCHelper.DisposeAndSetNull(ref actionStandardMode);
        GCHelper.DisposeAndSetNull(ref actionBatchDownloadMode);
        GCHelper.DisposeAndSetNull(ref actionSlideshowMode);
        GCHelper.DisposeAndSetNull(ref actionSetTags);
        GCHelper.DisposeAndSetNull(ref actionSettings);
        GCHelper.DisposeAndSetNull(ref actionDownloadAllHighlighted);
        GCHelper.DisposeAndSetNull(ref actionCheckActiveDownloads);
        GCHelper.DisposeAndSetNull(ref actionSlideshowSelected);
        GCHelper.DisposeAndSetNull(ref actionSlideshowRandom);
        GCHelper.DisposeAndSetNull(ref actionCancel);
        GCHelper.DisposeAndSetNull(ref actionCheckNews);
        GCHelper.DisposeAndSetNull(ref actionSecondaryCheckNews);
    }

    /// <summary>
    /// Forces every listened property through the change handler, so all views match the view model
    /// even if earlier notifications were missed.
    /// </summary>
    protected override void DoEnforceUpdate()
    {
        base.DoEnforceUpdate();

        InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
    }

    /// <summary>
    /// Maps each view-model property name to the view it drives. Names that have no case are
    /// ignored. Menu-item cases use null checks because the items may not have been assigned yet.
    /// </summary>
    protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Title):
                // The old title span is disposed before it is replaced, which releases its
                // platform object without waiting for garbage collection.
                if (toolbar.TitleFormatted is SpannableString oldTitle)
                {
                    oldTitle?.Dispose();
                }
                // The title is set as formatted text painted with Color.White.
                toolbar.TitleFormatted = TitleHelper.PaintText(ViewModel.Title, Color.White, false);
                break;
            case nameof(MainViewModel.ActionStandardModeIsVisible):
                ActionStandardMode?.SetVisible(ViewModel.ActionStandardModeIsVisible);
                break;
            case nameof(MainViewModel.ActionBatchDownloadModeIsVisible):
                ActionBatchDownloadMode?.SetVisible(ViewModel.ActionBatchDownloadModeIsVisible);
                break;
            case nameof(MainViewModel.ActionSetTagsIsVisible):
                ActionSetTags?.SetVisible(ViewModel.ActionSetTagsIsVisible);
                break;
            case nameof(MainViewModel.ActionSettingsIsVisible):
                ActionSettings?.SetVisible(ViewModel.ActionSettingsIsVisible);
                break;
            case nameof(MainViewModel.ActionDownloadAllHighlightedIsVisible):
                ActionDownloadAllHighlighted?.SetVisible(ViewModel.ActionDownloadAllHighlightedIsVisible);
                break;
            // Both flags drive the same menu item: it is visible when either flag is true, while
            // the count badge inside its action view is shown only for the secondary flag. For
            // example, primary true and secondary false gives a visible item with the badge Gone.
            case nameof(MainViewModel.ActionCheckActiveDownloadsIsVisible):
            case nameof(MainViewModel.ActionSecondaryCheckActiveDownloadsIsVisible):
                if (ActionCheckActiveDownloads is not null)
                {
                    ActionCheckActiveDownloads?.SetVisible(ViewModel.ActionCheckActiveDownloadsIsVisible || ViewModel.ActionSecondaryCheckActiveDownloadsIsVisible);
                    if (ActionCheckActiveDownloads.ActionView?.FindViewById<TextView>(Resource.Id.main_action_item_count) is TextView secondaryView)
                    {
                        if (ViewModel.ActionSecondaryCheckActiveDownloadsIsVisible)
                        {
                            secondaryView.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            secondaryView.Visibility = ViewStates.Gone;
                        }
                    }
                }
                break;
            // Writes the summary into the same badge TextView that the visibility case above shows
            // or hides; this case does not null-check ActionView.
            case nameof(MainViewModel.DownloadsShortestSummaryText):
                if (ActionCheckActiveDownloads is not null)
                {
                    ActionCheckActiveDownloads.ActionView.FindViewById<TextView>(Resource.Id.main_action_item_count).Text = ViewModel.DownloadsShortestSummaryText;
                }
                break;
            case nameof(MainViewModel.ActionCancelIsVisible):
                ActionCancel?.SetVisible(ViewModel.ActionCancelIsVisible);
                break;
            // Needs both news items assigned, the binder bound and a badge view present. The badge
            // and the main button follow ShowingNewsButton and the alternate button follows
            // ShowingNewsAltButton; the empty catch drops any exception raised by these updates.
            case nameof(MainViewModel.UnreadNewsAvailable):
                if (ActionCheckNews is not null && ActionSecondaryCheckNews is not null)
                {
                    if (IsBound && ActionCheckNews?.ActionView?.FindViewById<TextView>(Resource.Id.main_action_item_count) is not null)
                    {
                        try
                        {
                            ActionCheckNews.ActionView.FindViewById<TextView>(Resource.Id.main_action_item_count).Visibility = ViewModel.ShowingNewsButton ? ViewStates.Visible : ViewStates.Gone;
                            ActionCheckNews.SetVisible(ViewModel.ShowingNewsButton);
                            ActionSecondaryCheckNews.SetVisible(ViewModel.ShowingNewsAltButton);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                break;
            // Only the badge text changes here; visibility is left to the UnreadNewsAvailable
            // case.
            case nameof(MainViewModel.UnreadNewsCount):
                if (ActionCheckNews is not null)
                {
                    if (IsBound && ActionCheckNews?.ActionView?.FindViewById<TextView>(Resource.Id.main_action_item_count) is not null)
                    {
                        try
                        {
                            ActionCheckNews.ActionView.FindViewById<TextView>(Resource.Id.main_action_item_count).Text = ViewModel.UnreadNewsCount.ToString();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                break;
            // While the temporary progress flag is on, the badge background is recoloured when the
            // view model supplies a colour and its text shows the percentage; in both states the
            // news button visibility is then reapplied.
            case nameof(MainViewModel.ShowingPatreonProgressTemporally):
                if (ActionCheckNews is not null)
                {
                    if (IsBound && ActionCheckNews?.ActionView?.FindViewById<TextView>(Resource.Id.main_action_item_count) is not null)
                    {
                        try
                        {
                            TextView tvActionView = ActionCheckNews.ActionView.FindViewById<TextView>(Resource.Id.main_action_item_count);
                            if (tvActionView is null)
                            {
                                return;
                            }

                            // Paint the progress badge while progress is being shown.
                            if (ViewModel.ShowingPatreonProgressTemporally)
                            {
                                if (ViewModel.PatreonProgressBarColor is not null)
                                {
                                    // Mutate gives the badge its own copy of the background, so
                                    // recolouring it leaves other views that share the drawable
                                    // unchanged.
                                    Drawable backgroundDrawable = tvActionView.Background.Mutate();
                                    UI.SetDrawableColor(backgroundDrawable, ViewModel.PatreonProgressBarColor.Value.GetPlatformColor());
                                    tvActionView.Background = backgroundDrawable;
                                }
                                tvActionView.Text = ViewModel.PatreonProgressPercentageText;
                            }

                            tvActionView.Visibility = ViewModel.ShowingNewsButton ? ViewStates.Visible : ViewStates.Gone;
                            ActionCheckNews.SetVisible(ViewModel.ShowingNewsButton);
                            ActionSecondaryCheckNews.SetVisible(ViewModel.ShowingNewsAltButton);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                break;
            // Hides the status line when the message is null, empty or only whitespace, so no
            // blank strip takes up space.
            case nameof(MainViewModel.StatusMessage):
                tvStatusMessage.Text = ViewModel.StatusMessage;
                tvStatusMessage.Visibility = string.IsNullOrWhiteSpace(tvStatusMessage.Text) ? ViewStates.Gone : ViewStates.Visible;
                break;
            case nameof(MainViewModel.PaginatorStatus):
                tvPaginatorStatus.Text = ViewModel.PaginatorStatus;
                break;
            // The bar's total width follows the narrowest positive width ever measured for the
            // status text. That value is stored statically on GalleryViewModel, so it is shared
            // with every other screen that uses it.
            case nameof(MainViewModel.PaginatorProgress):
                int currentSize = tvPaginatorStatus.MeasuredWidth;
                if (currentSize > 0)
                {
                    // A stored value of zero means nothing has been measured yet, so the first
                    // positive measurement is always taken.
                    if (GalleryViewModel.MinKnownPaginatorStatusTextWidth == 0 || currentSize < GalleryViewModel.MinKnownPaginatorStatusTextWidth)
                    {
                        GalleryViewModel.MinKnownPaginatorStatusTextWidth = currentSize;
                    }
                }
                // The total width has a floor of 100: with nothing measured it is 100, and with a
                // stored 250 it is 250.
                double minWidth = Math.Max(100, GalleryViewModel.MinKnownPaginatorStatusTextWidth);
                // PaginatorProgress is scaled from the 0 to 100 range onto 0 to minWidth. For a
                // linear mapping, 40 percent with minWidth 250 gives 100, and the remaining part
                // below gets 250 minus 100, which is 150.
                vPaginatorProgress.LayoutParameters.Width = (int)ScaleHelper.GetLinearScaledValueToTarget((0, ViewModel.PaginatorProgress, 100), (0, minWidth));
                // The remaining segment takes whatever the progress segment leaves, so together
                // the two always span minWidth.
                vPaginatorRemaining.LayoutParameters.Width = (int)(minWidth - vPaginatorProgress.LayoutParameters.Width);
                // The side padding from PaginatorOffset is applied only while the paginator is
                // shown; the top and bottom padding are read from llPaginator.
                if (ViewModel.ShowPaginator)
                {
                    llPaginatorRoot.SetPadding(ViewModel.PaginatorOffset, llPaginator.PaddingTop, ViewModel.PaginatorOffset, llPaginator.PaddingBottom);
                }
                break;
            case nameof(MainViewModel.ShowPaginator):
                llPaginator.Visibility = ViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
                break;
            case nameof(MainViewModel.UserInfo):
                // Rebinds the header only once the drawer has been bound, a user is present and
                // the header view exists. The nested binding is unbound first so its old image
                // loads and references are dropped before the new item is bound.
                if (UserInfoBinding is not null && ViewModel.UserInfo is not null && CanBindNavigation)
                {
                    if (UserInfoBinding.IsBound)
                    {
                        UserInfoBinding.Unbind();
                    }
                    UserInfoBinding.BindTo(ViewModel.UserInfo);
                }
                break;
        }
    }
    /// <summary>
    /// Takes the pixel offset of the grid and whether it can scroll at all. It feeds the offset to
    /// the view model and then either lets the toolbar collapse and retint, or pins it expanded and
    /// opaque.
    /// </summary>
    private void UpdateDueToScrollChanged(int scrolly, bool canScrollY)
    {
        // With no child views there is no valid offset yet, so the view model is not updated and
        // its UpdateScrollViewer command does not run.
        if (recyclerView.ChildCount > 0)
        {
            ViewModel.ImageGridVerticalOffset = scrolly;
            if (ViewModel.UpdateScrollViewer.CanExecute(null))
            {
                ViewModel.UpdateScrollViewer.Execute(null);
            }
        }

        // The toolbar is retinted only when the offset differs from the last one, but collapsing
        // is re-enabled on every call.
        if (canScrollY)
        {
            bool different = lastKnownScrollPos != scrolly;
            if (different)
            {
                lastKnownScrollPos = scrolly;
            }

            if (different)
            {
                TransparentizeToolbar(scrolly);
            }

            EnableToolbarScrolling();
        }
        else
        {
            // Content that fits without scrolling: the bar is expanded and its tint reset to
            // offset 0, once, while scrolling is still enabled.
            if (isToolbarScrollingEnabled)
            {
                appBarLayout.SetExpanded(true);
                TransparentizeToolbar(0);
                // Turning off the scroll flags is posted to the app bar's message queue, so it
                // runs after SetExpanded has been issued in this pass.
                appBarLayout.Post(() =>
                {
                    DisableToolbarScrolling();
                });
            }
        }
    }
#pragma warning disable CA1416 // Validate platform compatibility
    /// <summary>
    /// Blends the toolbar between the main menu bar colour and its translucent variant according to
    /// scroll depth, and tints the status and navigation bars to match when the device settings ask
    /// for it.
    /// </summary>
    private void TransparentizeToolbar(int verticalOffset)
    {
        if (toolbar is null) { return; }

        // The offset is measured in toolbar heights: with a 100 px toolbar, an offset of 50 gives
        // 0.5; a zero height or offset leaves it at 0.
        double gradientPercent = 0;
        if (verticalOffset > 0 && toolbar.Height > 0)
        {
            gradientPercent = (double)verticalOffset / toolbar.Height;
        }

        // At five toolbar heights or more, nothing is updated and the bars keep their last
        // colours.
        if (gradientPercent < 5)
        {
            // Halved and clamped: 0.5 becomes 0.25, while 3.0 becomes 1.5 and is clamped to 1, the
            // fully blended colour.
            gradientPercent = Math.Clamp(gradientPercent / 2, 0, 1);

            // The cast assumes the toolbar's background is a ColorDrawable.
            var currentBackground = (ColorDrawable)toolbar.Background;

            var blendedColor = ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                                                       ThemeManager.CurrentTheme.TraslucentMainMenuBarColor,
                                                       gradientPercent,
                                                       15);

            // The window colours are recomputed only when the blended colour actually changes.
            if (blendedColor != currentBackground.Color)
            {
                currentBackground.Color = blendedColor;
                toolbar.Background = currentBackground;

                // The window bars use a darker variant, blended from the main colour toward the
                // translucent colour after that has been blended with BlackColor, using the same
                // gradient.
                Color darkenedBlendedColor = ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                                                                     ColorHelper.BlendColors(ThemeManager.CurrentTheme.TraslucentMainMenuBarColor,
                                                                                             ThemeManager.CurrentTheme.BlackColor,
                                                                                             0.17),
                                                                     gradientPercent,
                                                                     15);

                // The status and navigation bars each get their own blend factor from the theme.
                Color blendedColorToBlackStatusBar = ColorHelper.BlendColors(darkenedBlendedColor,
                                                                             ThemeManager.CurrentTheme.BlackColor,
                                                                             ThemeManager.CurrentTheme.StatusBarBlendFactor);
                Color blendedColorToBlackNavBar = ColorHelper.BlendColors(darkenedBlendedColor,
                                                                          ThemeManager.CurrentTheme.BlackColor,
                                                                          ThemeManager.CurrentTheme.NavigationBarBlendFactor);

                // The status bar is tinted only when the UseColorStatusBar setting is explicitly
                // true; otherwise it is left as it is.
                if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
                {
                    Activity.Window.SetStatusBarColor(blendedColorToBlackStatusBar);
                }

                // Without the UseColorNavigationBar setting, the navigation bar is set from the
                // background colour with the gallery blend factor, independent of scroll depth.
                if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                {
                    Activity.Window.SetNavigationBarColor(blendedColorToBlackNavBar);
                }
                else
                {
                    // This colour does not depend on scrolling, yet it is set again on each colour
                    // change.
                    Activity.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor,
                                                                                  ThemeManager.CurrentTheme.BlackColor,
                                                                                  ThemeManager.CurrentTheme.NavigationBarGalleryBlendFactor));
                }
            }
        }
    }
#pragma warning restore CA1416 // Validate platform compatibility
    /// <summary>
    /// Scroll plus ExitUntilCollapsed lets the collapsing toolbar scroll away with the content
    /// until it reaches its collapsed height.
    /// </summary>
    private void EnableToolbarScrolling()
    {
        if (!isToolbarScrollingEnabled)
        {
            var parameters = (AppBarLayout.LayoutParams)collapsingToolbarLayout.LayoutParameters;
            // The params object has to be assigned back for the new flags to take effect.
            parameters.ScrollFlags = AppBarLayout.LayoutParams.ScrollFlagScroll | AppBarLayout.LayoutParams.ScrollFlagExitUntilCollapsed;
            collapsingToolbarLayout.LayoutParameters = parameters;
            isToolbarScrollingEnabled = true;
        }
    }
    /// <summary>
    /// Clearing every scroll flag pins the app bar, so it stays put even when there is nothing to
    /// scroll.
    /// </summary>
    private void DisableToolbarScrolling()
    {
        if (isToolbarScrollingEnabled)
        {
            var parameters = (AppBarLayout.LayoutParams)collapsingToolbarLayout.LayoutParameters;
            parameters.ScrollFlags = 0;
            collapsingToolbarLayout.LayoutParameters = parameters;
            isToolbarScrollingEnabled = false;
        }
    }
    /// <summary>
    /// Computes an approximate pixel offset, because RecyclerView does not report an absolute
    /// scroll position. The same handler serves both the View and the ViewTreeObserver events.
    /// </summary>
    private void RecyclerView_ScrollChange(object sender, EventArgs e)
    {
        // The grid can scroll when its total content range is larger than the visible extent.
        bool canScrollY = recyclerView.ComputeVerticalScrollRange() > recyclerView.ComputeVerticalScrollExtent();
        if (canScrollY)
        {
            // Offset equals full rows above times row height, plus how far the first child is
            // scrolled out. Position 7 with 3 columns is integer row 2; with a height of 200 and a
            // child top of -50, this gives 400 + 50 = 450.
            int scrolly = (-recyclerView.GetChildAt(0).Top) + (int)((gridLayoutManager.FindFirstVisibleItemPosition() / State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail)) * BasicImageData.StaticBroadcastDisplayHeight);
            UpdateDueToScrollChanged(scrolly, canScrollY);
        }
        else
        {
            UpdateDueToScrollChanged(0, canScrollY);
        }
    }
    /// <summary>
    /// Reacts only when the size really changes, keeping viewport and grid sizes equal in the view
    /// model and the grid's column count in step with the width.
    /// </summary>
    private void ThumbnailGridView_SizeChanged(int width, int height, int oldWidth, int oldHeight)
    {
        if (ViewModel.ImageGridViewportWidth != width || ViewModel.ImageGridViewportHeight != height)
        {
            ViewModel.ImageGridViewportWidth = width;
            ViewModel.ImageGridViewportHeight = height;
            ViewModel.ImageGridWidth = width;
            ViewModel.ImageGridHeight = height;

            // Columns come from the same VisualAdjuster call that set up the grid in DoBind, so
            // both use the same count.
            int adjustedDisplayColumns = State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail);
            if (gridLayoutManager.SpanCount != adjustedDisplayColumns)
            {
                // New cell sizes are requested before the span count changes, so the adapter
                // recalculates for the new column count.
                thumbnailGridAdapter.RequestCalculatingNewSizes();
                gridLayoutManager.SpanCount = adjustedDisplayColumns;
            }

            // Only update viewer sizes if already initialized grid... To avoid index errors.
            thumbnailGridAdapter?.EnsureSizesAreUpdated();
        }
    }
    /// <summary>
    /// Closes the top activity as if Back had been pressed; it is also passed as a callback, for
    /// example on successful login.
    /// </summary>
    private static void GoBack()
    {
        Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.OnBackPressed();
    }
    /// <summary>
    /// Uses the framework's two-step navigation. The third argument activates the new view model,
    /// passing along the success and failure callbacks; the first starts the activity with that
    /// view model packed as the "__vmr" extra and returns true.
    /// </summary>
    private static void GoToSyncSettings()
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        DalbeNia.Emvvm.State.TryActivateAndAddToStack<SettingsSyncViewModel>(newViewModel =>
        {
            Intent navigateTo = new(context, typeof(SyncSettingsActivity));
            navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
            activity.StartActivity(navigateTo);
            return true;
        },
        null,
        (newViewModel, onSuccess, onFailure) =>
            newViewModel.Activate(onSuccess, onFailure));
    }
    /// <summary>
    /// Opens device registration for the given request and options. GoBackTwiceAndGoToSyncSettings
    /// and GoBack are handed to the view model as its follow-up actions.
    /// </summary>
    private static void GoToDeviceRegistration(DeviceInformation deviceRegistrationRequest, List<DeviceInformation> options)
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        DalbeNia.Emvvm.State.TryActivateAndAddToStack<SettingsSyncDeviceViewModel>(newViewModel =>
        {
            Intent navigateTo = new(context, typeof(SyncDeviceActivity));
            navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
            activity.StartActivity(navigateTo);
            return true;
        },
        null,
        (newViewModel, onSuccess, onFailure) =>
            newViewModel.Activate(deviceRegistrationRequest, options, GoBackTwiceAndGoToSyncSettings, GoBack, onSuccess, onFailure));
    }
    /// <summary>
    /// Opens sync setup, wired to continue to device registration, to return to the main screen and
    /// open sync settings, or to go back.
    /// </summary>
    private static void GoToSyncSetup()
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        DalbeNia.Emvvm.State.TryActivateAndAddToStack<SettingsSyncSetupViewModel>(newViewModel =>
        {
            Intent navigateTo = new(context, typeof(SyncSetupActivity));
            navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
            activity.StartActivity(navigateTo);
            return true;
        },
        null,
        (newViewModel, onSuccess, onFailure) =>
            newViewModel.Activate(
                               GoToDeviceRegistration,
                               GoBackOnceAndGoToSyncSettings,
                               GoBack,
                               onSuccess,
                               onFailure));
    }
    /// <summary>
    /// Returns to the root screen and opens sync setup from there. The root view model is sent as
    /// the extra, so the navigation stack must not be empty, or ElementAt(0) throws.
    /// </summary>
    private static void GoBackOnceAndGoToSyncSetup()
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        // ClearTop with SingleTop brings the existing MainActivity to the front, finishes the
        // activities above it and delivers the intent to it rather than creating a new instance.
        Intent goTo = new Intent(context, typeof(MainActivity));
        goTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(DalbeNia.Emvvm.State.NavigationStack.ElementAt(0)));
        goTo.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
        activity.StartActivity(goTo);
        // The framework stack is reset to match the activity stack before the next screen is
        // pushed onto it.
        DalbeNia.Emvvm.State.ResetToRoot();
        GoToSyncSetup();
    }
    /// <summary>
    /// Same return to root as GoBackOnceAndGoToSyncSetup, but opens sync settings afterwards.
    /// </summary>
    private static void GoBackOnceAndGoToSyncSettings()
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        Intent goTo = new Intent(context, typeof(MainActivity));
        goTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(DalbeNia.Emvvm.State.NavigationStack.ElementAt(0)));
        goTo.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
        activity.StartActivity(goTo);
        DalbeNia.Emvvm.State.ResetToRoot();
        GoToSyncSettings();
    }
    /// <summary>
    /// Its body is the same as GoBackOnceAndGoToSyncSettings: ClearTop removes however many screens
    /// lie above the root.
    /// </summary>
    private static void GoBackTwiceAndGoToSyncSettings()
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        Intent goTo = new Intent(context, typeof(MainActivity));
        goTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(DalbeNia.Emvvm.State.NavigationStack.ElementAt(0)));
        goTo.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
        activity.StartActivity(goTo);
        DalbeNia.Emvvm.State.ResetToRoot();
        GoToSyncSettings();
    }
    /// <summary>
    /// The login screen closes itself on success through GoBack; the flag is passed on to Activate
    /// to choose whether the login-required message is shown.
    /// </summary>
    private static void GoToLogin(bool showLoginRequiredMessage)
    {
        var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        DalbeNia.Emvvm.State.TryActivateAndAddToStack<LoginViewModel>(newViewModel =>
        {
            // Subscribed before the activity starts, so the handler is in place before a login can
            // succeed.
            newViewModel.LoginSuccessful += GoBack;
            Intent navigateTo = new(context, typeof(LoginActivity));
            navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
            activity.StartActivity(navigateTo);
            return true;
        },
        null,
        (newViewModel, onSuccess, onFailure) =>
            newViewModel.Activate(false, showLoginRequiredMessage,
                               onSuccess, onFailure));
    }
    /// <summary>
    /// Handles the drawer's menu selections. Every branch apart from a first logout tap closes the
    /// drawer, and the event is marked handled for any item id, even ones with no case.
    /// </summary>
    private void NvNavigation_NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
    {
        switch (e.MenuItem.ItemId)
        {
            case Resource.Id.action_menu_item_login:
                GoToLogin(false);
                dlNavigation.CloseDrawer(nvNavigation);
                break;
            // Two-step confirmation: a tap when the stored time is over a second old only records
            // the time and shows a hint. For example, taps at 0 s and 0.6 s log out, while a tap
            // at 2 s shows the hint again.
            case Resource.Id.action_menu_item_logout:
                // Only try logout if it's an intentional call, not a fast reaction.
                if (lastLogoutButtonTap.AddSeconds(1) < DateTime.Now)
                {
                    lastLogoutButtonTap = DateTime.Now;
                    Toast.MakeText(Context, "Double tap \"Logout\" button to confirm logout", ToastLength.Long).Show();
                }
                else
                {
                    // The logout task is started and not awaited; ConfigureAwait on its own does
                    // not wait for it.
                    State.AuthManager.TryLoggingOut().ConfigureAwait(false);
                    dlNavigation.CloseDrawer(nvNavigation);
                }
                break;
            case Resource.Id.action_menu_item_favorites:
                // The favorites check needs a network call, so it runs as an operation owned by
                // this binder instead of blocking the UI thread.
                _ = OperationsManager.AddImmediateOperation(this, null, GoToFavoritesAsync);
                dlNavigation.CloseDrawer(nvNavigation);
                break;
            case Resource.Id.action_menu_item_downloads:
                // Opens downloads with the download manager's current items as the navigation
                // context, using the same start-activity and activate steps as the other screens.
                DalbeNia.Emvvm.State.TryActivateAndAddToStack<DownloadsViewModel>(newViewModel =>
                {
                    Intent navigateTo = new(Context, typeof(DownloadsActivity));
                    navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                    Activity.StartActivity(navigateTo);
                    return true;
                },
                null,
                (newViewModel, onSuccess, onFailure) =>
                    newViewModel.Activate(new NavigationContext()
                    {
                        Engine = new NavigationEngine(newViewModel, false,
                                                      false, false,
                                                      false, true),
                        ContextItems = DownloadManager.DownloadsSummary.DownloadsItems
                    },
                    onSuccess, onFailure));
                dlNavigation.CloseDrawer(nvNavigation);
                break;
            case Resource.Id.action_menu_item_sync_settings:
                // Picks a destination: sync settings when sync is on, setup for users with
                // elevated permissions, otherwise login with the login-required message, which
                // then returns to the root screen and opens setup.
                if (State.ApiService.IsSyncEnabled)
                {
                    GoToSyncSettings();
                }
                else if (State.AuthManager.HasElevatedPermissions)
                {
                    GoToSyncSetup();
                }
                else
                {
                    DalbeNia.Emvvm.State.TryActivateAndAddToStack<LoginViewModel>(newViewModel =>
                    {
                        // GoBackOnceAndGoToSyncSetup replaces the plain GoBack used by GoToLogin,
                        // so a successful login continues on to setup.
                        newViewModel.LoginSuccessful += GoBackOnceAndGoToSyncSetup;
                        Intent navigateTo = new(Context, typeof(LoginActivity));
                        navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                        Activity.StartActivity(navigateTo);
                        return true;
                    },
                    null,
                    (newViewModel, onSuccess, onFailure) =>
                        newViewModel.Activate(false, true,
                                           onSuccess, onFailure));
                }
                dlNavigation.CloseDrawer(nvNavigation);
                break;
        }
        e.Handled = true;
    }
    /// <summary>
    /// Asks the API for favorites access, then switches back through Marshaller.MarshalTask before
    /// showing a toast or starting an activity.
    /// </summary>
    private async Task GoToFavoritesAsync(object _sender, object _parameter)
    {
        var response = await State.ApiService.GetAccessToFavoritesAsync();
        Marshaller.MarshalTask(() =>
        {
            if (!response.IsSuccessful)
            {
                // On failure the toast shows the service status code as a number.
                Toast.MakeText(Context, $"Failed to access favorites! Status code: {(int)response.ServiceStatusCode}", ToastLength.Long).Show();
            }
            else
            {
                // On success the gallery opens with the returned booru profile, detached from
                // settings through IsBoundToSettings set to false.
                DalbeNia.Emvvm.State.TryActivateAndAddToStack<GalleryViewModel>(newViewModel =>
                {
                    Intent navigateTo = new(Context, typeof(GalleryActivity));
                    navigateTo.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                    Activity.StartActivity(navigateTo);
                    return true;
                },
                null,
                (newViewModel, onSuccess, onFailure) =>
                    newViewModel.Activate(new NavigationContext()
                    {
                        Engine = new NavigationEngine(newViewModel, false,
                                                      true, true,
                                                      true, true)
                        {
                            BooruProfile = response.BooruProfile,
                            IsBoundToSettings = false
                        }
                    },
                    true, true,
                    onSuccess, onFailure));
            }
        });
    }

    /// <summary>
    /// Binds the drawer header and the visibility of the drawer's menu items to one
    /// UserInfoResponse. It reaches the menu items through the outer binder's fields, so those must
    /// be looked up before it binds.
    /// </summary>
    private class UserInfoBindingDefinition : NestedItemBinding<MainViewModel, MainViewModelBinder, MainViewModelBinder, UserInfoResponse>, IDisposable
    {
        /// <summary>
        /// View references are taken in DoBind and nulled in DoUnbind, so each bind looks them up
        /// again for the current header variant.
        /// </summary>
        private View rootLayout;
        private ThreadSafeImageView tsivProfileHeader;
        private ThreadSafeImageView tsivProfilePicture;
        private TextView tvUsername;
        private TextView tvKind;

        /// <summary>
        /// The outer binder is passed twice, matching the two binder type parameters of the base
        /// class.
        /// </summary>
        internal UserInfoBindingDefinition(Activity activity, Context context, MainViewModel viewModel, MainViewModelBinder viewModelBinder)
            : base(activity, context, viewModel, viewModelBinder, viewModelBinder)
        {
        }
        ~UserInfoBindingDefinition()
        {
            Dispose(false);
        }
        private void Dispose(bool disposing)
        {
        }
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Chooses which header to read from and which to show, then sets drawer item visibility
        /// and replays the user properties so the views fill at once.
        /// </summary>
        protected override void DoBind()
        {
            // The root uses the same rule as CanBindNavigation: the new header only when the user
            // is logged in and has a profile picture.
            if (!BoundItem.IsLoggedIn || !BoundItem.HasProfilePicture)
            {
                rootLayout = Activity.FindViewById<LinearLayout>(Resource.Id.main_ll_navigation_header_layout);
            }
            else
            {
                rootLayout = Activity.FindViewById<RelativeLayout>(Resource.Id.main_rl_navigation_header_layout_new);
            }

            // Header visibility follows HasProfilePicture alone, and the image views are looked up
            // only in this branch; otherwise they stay null and DoItem_PropertyChanged skips the
            // images.
            if (BoundItem.HasProfilePicture)
            {
                Activity.FindViewById<LinearLayout>(Resource.Id.main_ll_navigation_header_layout).Visibility = ViewStates.Gone;
                Activity.FindViewById<RelativeLayout>(Resource.Id.main_rl_navigation_header_layout_new).Visibility = ViewStates.Visible;
                tsivProfileHeader = rootLayout.FindViewById<ThreadSafeImageView>(Resource.Id.main_tsiv_profile_header);
                tsivProfilePicture = rootLayout.FindViewById<ThreadSafeImageView>(Resource.Id.main_tsiv_profile_picture);
            }
            else
            {
                Activity.FindViewById<RelativeLayout>(Resource.Id.main_rl_navigation_header_layout_new).Visibility = ViewStates.Gone;
                Activity.FindViewById<LinearLayout>(Resource.Id.main_ll_navigation_header_layout).Visibility = ViewStates.Visible;
            }
            // Both headers must contain these two TextViews, because DoItem_PropertyChanged writes
            // to them without null checks.
            tvKind = rootLayout.FindViewById<TextView>(Resource.Id.main_tv_kind);
            tvUsername = rootLayout.FindViewById<TextView>(Resource.Id.main_tv_username);

            // Logged in: login is hidden and downloads, favorites, sync settings and logout are
            // shown. Logged out: only login and downloads are shown.
            if (BoundItem.IsLoggedIn)
            {
                ViewModelBinder.iLogin.SetVisible(false);
                ViewModelBinder.iDownloads.SetVisible(true);
                ViewModelBinder.iFavorites?.SetVisible(true);
                ViewModelBinder.iSyncSettings.SetVisible(true);
                ViewModelBinder.iLogout.SetVisible(true);
            }
            else
            {
                ViewModelBinder.iLogin.SetVisible(true);
                ViewModelBinder.iDownloads.SetVisible(true);
                ViewModelBinder.iFavorites?.SetVisible(false);
                ViewModelBinder.iSyncSettings.SetVisible(false);
                ViewModelBinder.iLogout.SetVisible(false);
            }

            // Pushes every listed user property through DoItem_PropertyChanged so the header
            // matches the bound item.
            ForcePropertyChanged(listeningUserInfoProperties, false);
        }
        protected override void DoUnbind()
        {
            // Cancels any operation still pending for this item before its views are released.
            OperationsManager.CancelIfHasPendingOperation(BoundItem);
            // Clearing the Glide targets cancels in-flight loads so that images do not land in
            // views after an unbind.
            if (tsivProfileHeader is not null)
            {
                Glide.With(tsivProfileHeader).Clear(tsivProfileHeader);
            }
            if (tsivProfilePicture is not null)
            {
                Glide.With(tsivProfilePicture).Clear(tsivProfilePicture);
            }
            rootLayout = null;
            tsivProfileHeader = null;
            tsivProfilePicture = null;
            tvKind = null;
            tvUsername = null;
        }
        /// <summary>
        /// Updates header views from the bound user; the image cases check their view first,
        /// because it exists only on the profile-picture header.
        /// </summary>
        protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(UserInfoResponse.ProfileHeader):
                    if (tsivProfileHeader is not null)
                    {
                        // An image is loaded only when a location exists and its Types is not
                        // None; otherwise the view is cleared, so no stale image stays visible.
                        if (BoundItem.ProfileHeader is not null && BoundItem.ProfileHeader.Types != ResourceLocationTypes.None)
                        {
                            Glide.With(tsivProfileHeader).Load(BoundItem.ProfileHeader.Url).Into(tsivProfileHeader);
                        }
                        else
                        {
                            Glide.With(tsivProfileHeader).Clear(tsivProfileHeader);
                        }
                    }
                    break;
                case nameof(UserInfoResponse.ProfilePicture):
                    if (tsivProfilePicture is not null)
                    {
                        if (BoundItem.ProfilePicture is not null && BoundItem.ProfilePicture.Types != ResourceLocationTypes.None)
                        {
                            Glide.With(tsivProfilePicture).Load(BoundItem.ProfilePicture.Url).Into(tsivProfilePicture);
                        }
                        else
                        {
                            Glide.With(tsivProfilePicture).Clear(tsivProfilePicture);
                        }
                    }
                    break;
                // DisplayTitle goes into the view named tvKind.
                case nameof(UserInfoResponse.DisplayTitle):
                    tvKind.Text = BoundItem.DisplayTitle;
                    break;
                // Username is written directly, so tvUsername must have been found in DoBind.
                case nameof(UserInfoResponse.Username):
                    tvUsername.Text = BoundItem.Username;
                    break;
            }
        }
    }
}

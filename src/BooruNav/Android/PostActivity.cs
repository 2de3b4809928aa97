/*
 * Shows one post's view model through a binder, themes the toolbar and system bars, and turns
 * toolbar and overflow menu choices into view model commands or launches of other screens.
 * OnCreate styles the window, then InitializeViewIfRequired looks up the view model in State by
 * the intent's integer "__vmr" extra and builds the PostViewModelBinder. Most handlers check
 * IsBound first, so nothing touches the view model or binder until both exist. OnPause and
 * OnResume stand in for navigating away and back, and OnDestroy releases the gallery pages, the
 * view model and the binder.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Models;
using AndroidX.AppCompat.App;
using DalbeNia.Emvvm.Base;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Helpers;
using BooruNav.Android.Binders;
using Android.Views;
using Android.Graphics.Drawables;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.ViewPager.Widget;
using BooruNav.Android.Adapters;
using Android.Widget;
using DalbeNia.Emvvm.Services;
using BooruNav.Android.PlatformEvents;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using AndroidX.Core.Content.Resources;

namespace BooruNav.Android
{
    /// <summary>
    /// These configuration changes are declared as handled, so on rotation, resize or keyboard
    /// changes Android calls OnConfigurationChanged instead of recreating the activity, and that
    /// override refreshes State.Screen and the back arrow.
    /// </summary>
    [Activity(Label = "", Theme = "@style/Theme.AppCompat.NoActionBar", ResizeableActivity = true, StateNotNeeded = true, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.KeyboardHidden | global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.SmallestScreenSize | global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenLayout)]
    public class PostActivity : AppCompatActivity
    {
        /// <summary>
        /// Built only on the non-disposal path of InitializeViewIfRequired, and disposed and nulled
        /// in OnDestroy; it owns the toolbar and menu items that the menu and back icon code style.
        /// </summary>
        private PostViewModelBinder ViewModelBinder;
        /// <summary>
        /// Set from the navigation parameter on Activation in OnNavigatedTo, and cleared again when
        /// OnNavigatedFrom runs with Back mode, which OnDestroy triggers.
        /// </summary>
        private PostViewModel ViewModel;

        /// <summary>
        /// Set when OnCreate hands off to an app restart; from then on InitializeViewIfRequired and
        /// OnResume build nothing for this instance.
        /// </summary>
        private bool IsDestroying = false;
        /// <summary>
        /// Makes the view model lookup and binder creation run at most once per instance, even
        /// though OnCreate, OnResume and OnDestroy all call InitializeViewIfRequired.
        /// </summary>
        private bool IsInitialized = false;

        /// <summary>
        /// False until both the view model and the binder are set, and false again after a Back
        /// navigation clears the view model; handlers use it to skip work on a partly built or torn
        /// down screen.
        /// </summary>
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_post);

            // Colors are read from the current theme once at creation, so a later theme change
            // only shows on a new instance.
            FindViewById<View>(Resource.Id.activity_root).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);
            FindViewById<View>(Resource.Id.post_paginator_bar).SetBackgroundColor(ThemeManager.CurrentTheme.PaginatorBarColor);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            // The toolbar gets a transparent background so content shows through it; it must be
            // installed as the support action bar before SupportActionBar is used below.
            toolbar.Background = new ColorDrawable(global::Android.Graphics.Color.Transparent);
            SetSupportActionBar(toolbar);

            // The status bar is recolored only when the setting is explicitly true; a null
            // settings set or null device settings keeps the default bar.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                // Android only honors SetStatusBarColor when the translucent status flag is
                // cleared and the window draws the system bar backgrounds, so both flags change
                // first.
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(DalbeNia.Common.Helpers.ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, 0.34));
            }

            // The navigation bar is always recolored, with the blend factor taken from the theme
            // rather than the fixed 0.34 used for the status bar.
            Window.SetNavigationBarColor(DalbeNia.Common.Helpers.ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));

            if (State.SettingsSet != null)
            {
                // The up arrow is configured only when forced by the setting or on API level 24
                // and up, where multi-window mode exists; without forcing, it shows only while in
                // multi-window mode. ReplaceGoBackIcon does nothing at this point because IsBound
                // is still false, so the custom icon comes later from OnCreateOptionsMenu or
                // OnConfigurationChanged.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)global::Android.OS.Build.VERSION.SdkInt >= 24)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                    if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode) { ReplaceGoBackIcon(); }
                }
            }

            // A null configuration skips the base call and only refreshes the back arrow and
            // State.Screen, so screen data exists before any view model is bound.
            OnConfigurationChanged(null);

            // Check that the app hasn't just launched too. (Fix for android restorations breaking the app)
            if (PlatformUtils.LifecycleHelper.ShouldRestartApp(this, ApplicationContext)) { IsDestroying = true; PlatformUtils.LifecycleHelper.RestartApp(this, ApplicationContext); Finish(); return; }

            // Reached only when no restart was requested. The checks inside may still defer
            // initialization, and OnResume then retries it.
            InitializeViewIfRequired();
        }

        /// <summary>
        /// forDisposal is true only from OnDestroy: the view model is still fetched so
        /// OnNavigatedFrom can remove it from the stack, but no binder is built and IsBound stays
        /// false.
        /// </summary>
        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            if (IsDestroying || IsInitialized) { return; }
            // Either LifecycleHelper check can postpone the work. IsInitialized then stays false,
            // so the next OnResume or OnDestroy call tries again.
            if (PlatformUtils.LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel) == false) { return; }
            if (PlatformUtils.LifecycleHelper.IsLazyInitialization(this, forDisposal)) { return; }

            // The "__vmr" extra is the integer key that a launching screen stored with
            // State.MakeExtra, or -1 when it is absent. OnNavigatedTo keeps the looked-up view
            // model only when the args carry Activation mode, and it returns before calling
            // ViewModel.OnNavigatedTo because the binder does not exist yet. That call is left to
            // OnResume.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<PostViewModel>(Intent.GetIntExtra("__vmr", -1))));

            // Only the normal path builds the binder. Until it exists, IsBound stays false, so
            // menu and back-icon handling do nothing.
            if (!forDisposal)
            {
                // Just making sure here.
                OnConfigurationChanged(null);

                // The binder receives all three content roots, a horizontal scroller, a vertical
                // scroller and a linear layout, along with the view model fetched above.
                var horizontalContentRoot = FindViewById<HorizontalScrollView>(Resource.Id.post_content_horizontal);
                ScrollView portraitContentRoot = FindViewById<ScrollView>(Resource.Id.post_content_scroll);
                LinearLayout landscapeContentRoot = FindViewById<LinearLayout>(Resource.Id.post_content_root);

                // From here IsBound can be true, so the menu, back icon and OnResume navigation
                // start acting on this view model.
                ViewModelBinder = new PostViewModelBinder(this, ApplicationContext, horizontalContentRoot, portraitContentRoot, landscapeContentRoot, ViewModel);
            }
            // Set on the disposal path too, so a screen first initialized from OnDestroy is never
            // rebuilt.
            IsInitialized = true;
        }

        /// <summary>
        /// While unbound it returns false and no options menu is shown. Otherwise the four toolbar
        /// buttons (check downloads, favorite, download, view tags) each get an action view whose
        /// container background is tinted with the theme background at the buttons' background
        /// alpha and whose icon is filtered with the action icon color. Each item and its original
        /// icon are handed to the binder, which UpdateMenuButtons uses at the end.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu? menu)
        {
            if (!IsBound) { return false; }
            MenuInflater.Inflate(Resource.Menu.post_page_menu, menu);
            // The downloads button uses its own active downloads layout, while the other three
            // share image_viewer_icon_layout.
            IMenuItem alwaysVisibleCheckActiveDownloadsItem = menu.FindItem(Resource.Id.post_item_check_downloads);
            ViewModelBinder.CheckActiveDownloadsItem = alwaysVisibleCheckActiveDownloadsItem;
            alwaysVisibleCheckActiveDownloadsItem.SetActionView(Resource.Layout.active_downloads_icon_layout);
            View actionViewCheckActiveDownloadsItem = alwaysVisibleCheckActiveDownloadsItem.ActionView;
            View actionContainerCheckActiveDownloadsItem = actionViewCheckActiveDownloadsItem.FindViewById<RelativeLayout>(Resource.Id.image_viewer_icon_container);
            // Mutate gives this drawable its own state, so tinting it does not recolor other views
            // that load the same background resource.
            Drawable containerBackgroundDrawableCheckActiveDownloadsItem = actionContainerCheckActiveDownloadsItem.Background.Mutate();
            DrawableCompat.SetTint(containerBackgroundDrawableCheckActiveDownloadsItem, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionContainerCheckActiveDownloadsItem.SetBackgroundDrawable(containerBackgroundDrawableCheckActiveDownloadsItem);
            actionViewCheckActiveDownloadsItem.FindViewById<ImageView>(Resource.Id.imageViewIcon).SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.CheckActiveDownloadsItemIcon = ViewModelBinder.CheckActiveDownloadsItem.Icon;
            // A menu item with an action view no longer delivers its own clicks to
            // OnOptionsItemSelected, so the action view's Click forwards the item there and all
            // buttons share one dispatch path.
            ViewModelBinder.CheckActiveDownloadsItem.ActionView.Click += delegate
            {
                this.OnOptionsItemSelected(ViewModelBinder.CheckActiveDownloadsItem);
            };

            // The overflow favorite and unfavorite entries get no action view; they are stored on
            // the binder and made visible below when the favorite button setting is off.
            ViewModelBinder.FavoriteItemAlt = menu.FindItem(Resource.Id.post_item_menu_favorite);
            IMenuItem alwaysVisibleFavoriteItem = menu.FindItem(Resource.Id.post_item_favorite);
            ViewModelBinder.FavoriteItem = alwaysVisibleFavoriteItem;
            ViewModelBinder.FavoriteItem.SetActionView(Resource.Layout.image_viewer_icon_layout);
            View actionViewFavoriteItem = alwaysVisibleFavoriteItem.ActionView;
            View actionContainerFavoriteItem = actionViewFavoriteItem.FindViewById<RelativeLayout>(Resource.Id.image_viewer_icon_container);
            Drawable containerBackgroundDrawableFavoriteItem = actionContainerFavoriteItem.Background.Mutate();
            DrawableCompat.SetTint(containerBackgroundDrawableFavoriteItem, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionContainerFavoriteItem.SetBackgroundDrawable(containerBackgroundDrawableFavoriteItem);
            actionViewFavoriteItem.FindViewById<ImageView>(Resource.Id.imageViewIcon).SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.FavoriteItemIcon = ViewModelBinder.FavoriteItem.Icon;
            ViewModelBinder.FavoriteItem.ActionView.Click += delegate
            {
                this.OnOptionsItemSelected(ViewModelBinder.FavoriteItem);
            };
            ViewModelBinder.UnfavoriteItemAlt = menu.FindItem(Resource.Id.post_item_unfavorite);

            IMenuItem alwaysVisibleDownloadItem = menu.FindItem(Resource.Id.post_item_download);
            ViewModelBinder.DownloadItem = alwaysVisibleDownloadItem;
            ViewModelBinder.DownloadItem.SetActionView(Resource.Layout.image_viewer_icon_layout);
            View actionViewDownloadItem = alwaysVisibleDownloadItem.ActionView;
            View actionContainerDownloadItem = actionViewDownloadItem.FindViewById<RelativeLayout>(Resource.Id.image_viewer_icon_container);
            Drawable containerBackgroundDrawableDownloadItem = actionContainerDownloadItem.Background.Mutate();
            DrawableCompat.SetTint(containerBackgroundDrawableDownloadItem, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionContainerDownloadItem.SetBackgroundDrawable(containerBackgroundDrawableDownloadItem);
            actionViewDownloadItem.FindViewById<ImageView>(Resource.Id.imageViewIcon).SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.DownloadItemIcon = ViewModelBinder.DownloadItem.Icon;
            ViewModelBinder.DownloadItem.ActionView.Click += delegate
            {
                this.OnOptionsItemSelected(ViewModelBinder.DownloadItem);
            };

            IMenuItem alwaysVisibleViewTagsItem = menu.FindItem(Resource.Id.post_item_view_tags);
            ViewModelBinder.ViewTagsItem = alwaysVisibleViewTagsItem;
            ViewModelBinder.ViewTagsItem.SetActionView(Resource.Layout.image_viewer_icon_layout);
            View actionViewViewTagsItem = alwaysVisibleViewTagsItem.ActionView;
            View actionContainerViewTagsItem = actionViewViewTagsItem.FindViewById<RelativeLayout>(Resource.Id.image_viewer_icon_container);
            Drawable containerBackgroundDrawableViewTagsItem = actionContainerViewTagsItem.Background.Mutate();
            DrawableCompat.SetTint(containerBackgroundDrawableViewTagsItem, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionContainerViewTagsItem.SetBackgroundDrawable(containerBackgroundDrawableViewTagsItem);
            actionViewViewTagsItem.FindViewById<ImageView>(Resource.Id.imageViewIcon).SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.ViewTagsItemIcon = ViewModelBinder.ViewTagsItem.Icon;
            ViewModelBinder.ViewTagsItem.ActionView.Click += delegate
            {
                this.OnOptionsItemSelected(ViewModelBinder.ViewTagsItem);
            };

            // Replace overflow menu icon with our own
            var overflowDrawable = (LayerDrawable)ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_menu_more, null).Mutate();
            // ic_menu_more is a layer list. Its image layer is swapped for the menu icon, then the
            // background and image layers are tinted separately, the background with the theme
            // background at the buttons' background alpha and the image with the action icon
            // color.
            var ov_menuIconDrawable = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.globant_menu_more_icon, null).Mutate();
            overflowDrawable.SetDrawableByLayerId(Resource.Id.image_viewer_icon_image, ov_menuIconDrawable);
            Drawable ov_overflowDrawableBackground = overflowDrawable.FindDrawableByLayerId(Resource.Id.image_viewer_icon_background).Mutate();
            DrawableCompat.SetTint(ov_overflowDrawableBackground, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            overflowDrawable.SetDrawableByLayerId(Resource.Id.image_viewer_icon_background, ov_overflowDrawableBackground);
            // The image layer needs no new Mutate call because it is the drawable that was mutated
            // when it was loaded above.
            Drawable ov_overflowDrawableForeground = overflowDrawable.FindDrawableByLayerId(Resource.Id.image_viewer_icon_image);
            DrawableCompat.SetTint(ov_overflowDrawableForeground, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha));
            overflowDrawable.SetDrawableByLayerId(Resource.Id.image_viewer_icon_image, ov_overflowDrawableForeground);
            // The binder's toolbar is the one set as the support action bar, so the styled
            // overflow icon replaces the platform default.
            ViewModelBinder.toolbar.OverflowIcon = overflowDrawable;           

            // This repeats OnCreate's back arrow choice because IsBound was false there. This is
            // the first point where ReplaceGoBackIcon can set the custom icon.
            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)global::Android.OS.Build.VERSION.SdkInt >= 24)
                {
                    if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode) { ReplaceGoBackIcon(); }
                }
            }

            // Only an explicit false hides the toolbar button, and its overflow entry is shown
            // instead; null settings keep the layout's default visibility.
            if (State.SettingsSet?.DeviceSettings.ShowDownloadButton == false)
            {
                ViewModelBinder.DownloadItem.SetVisible(false);
                menu.FindItem(Resource.Id.post_item_menu_download).SetVisible(true);
            }

            // Hiding the favorite button shows both overflow entries, favorite and unfavorite;
            // both lead to the same Favorite command in OnOptionsItemSelected.
            if (State.SettingsSet?.DeviceSettings.ShowFavoriteButton == false)
            {
                ViewModelBinder.FavoriteItem.SetVisible(false);
                menu.FindItem(Resource.Id.post_item_menu_favorite).SetVisible(true);
                menu.FindItem(Resource.Id.post_item_unfavorite).SetVisible(true);
            }

            // Runs after every item and icon is stored on the binder, so it can update all of them
            // from the view model's current state.
            ViewModelBinder.UpdateMenuButtons();

            return true;
        }

        /// <summary>
        /// Builds a fresh mutated copy of the same ic_menu_more layer list used for the overflow
        /// icon, with the back arrow as its image layer and the same two tints, and sets it as the
        /// toolbar navigation icon. It does nothing while unbound.
        /// </summary>
        private void ReplaceGoBackIcon()
        {
            if (IsBound)
            {
                // Replace top bar back icon with our own
                var menuBackButtonDrawable = (LayerDrawable)ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_menu_more, null).Mutate();
                var globant_menuBackIconDrawable = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.globant_back_arrow, null).Mutate();
                menuBackButtonDrawable.SetDrawableByLayerId(Resource.Id.image_viewer_icon_image, globant_menuBackIconDrawable);
                Drawable ov_menuBackButtonDrawableBackground = menuBackButtonDrawable.FindDrawableByLayerId(Resource.Id.image_viewer_icon_background).Mutate();
                DrawableCompat.SetTint(ov_menuBackButtonDrawableBackground, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
                menuBackButtonDrawable.SetDrawableByLayerId(Resource.Id.image_viewer_icon_background, ov_menuBackButtonDrawableBackground);
                Drawable ov_menuBackButtonDrawableForeground = menuBackButtonDrawable.FindDrawableByLayerId(Resource.Id.image_viewer_icon_image);
                DrawableCompat.SetTint(ov_menuBackButtonDrawableForeground, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha));
                menuBackButtonDrawable.SetDrawableByLayerId(Resource.Id.image_viewer_icon_image, ov_menuBackButtonDrawableForeground);
                ViewModelBinder.toolbar.NavigationIcon = menuBackButtonDrawable;
            }
        }


        /// <summary>
        /// Also called directly with null from OnCreate and InitializeViewIfRequired. The back
        /// arrow is recomputed on each call because entering or leaving multi-window mode changes
        /// whether it should show.
        /// </summary>
        public override void OnConfigurationChanged(Configuration? newConfig)
        {
            if (IsBound && State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)global::Android.OS.Build.VERSION.SdkInt >= 24)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                    if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode) { ReplaceGoBackIcon(); }
                }
            }

            // The base method is called only for a real configuration from the system, which
            // requires that call; the null calls made inside this class skip it.
            if (newConfig != null)
                base.OnConfigurationChanged(newConfig);

            // Orientation comes from the application's configuration. Display.GetSize fills the
            // MaxWidth and MaxHeight values, DisplayMetrics fills Width, Height and the raw dpi
            // values, and ScaleFactor uses ScaledDensity, which includes the user's font scale.
            var Orientation = ScreenHelper.ConvertToUniversalOrientation(Application.Context.Resources.Configuration.Orientation);
            var display = this.WindowManager.DefaultDisplay;
            var size = new global::Android.Graphics.Point();
            display.GetSize(size);
            int screenWidth = size.X;
            int screenHeight = size.Y;
            var metrics = Resources.DisplayMetrics;
            State.Screen = new Screen() { Orientation = Orientation, RawDpiX = metrics.Xdpi, RawDpiY = metrics.Ydpi, Height = metrics.HeightPixels, MaxHeight = screenHeight, Width = metrics.WidthPixels, MaxWidth = screenWidth, ScaleFactor = metrics.ScaledDensity };
            State.Screen.Orientation = Orientation;

        }

        /// <summary>
        /// Every call tells State that navigation completed, even before binding. Only Activation
        /// replaces ViewModel; the Back mode from OnResume keeps the current one and just calls its
        /// OnNavigatedTo.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            State.NotifyNavigationCompleted();
            if (e.NavigationMode == NavigationMode.Activation) { ViewModel = (PostViewModel)e.Parameter!; }
            if (!IsBound) { return; }
            ViewModel.OnNavigatedTo();
        }

        /// <summary>
        /// Forward mode, sent by OnPause, only informs the view model. Back mode, sent by
        /// OnDestroy, also removes it from State's stack and clears the field, after which IsBound
        /// is false and the remaining handlers do nothing.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) { return; }
            ViewModel.OnNavigatedFrom();
            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
                ViewModel = null!;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Pairs with the Back call in OnResume, so the view model sees leave and return on
            // every pause and resume.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward)); // ACTIVITY LIFECYCLE DOES NOT CALL THE REVERSE!

            // Clear the screen On
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying) { return; }
            // Initializing before navigating means the first resume after creation binds the
            // screen and then delivers the OnNavigatedTo call that was skipped during
            // initialization.
            InitializeViewIfRequired();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back)); // ACTIVITY LIFECYCLE DOES NOT CALL THE REVERSE!

            // Set the screen to stay on while the image viewer is open
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
        }

        protected override void OnDestroy()
        {
            // Makes sure the view model was fetched, even for a screen that was never initialized,
            // so the Back navigation below can remove it from State's stack; no binder is built on
            // this path.
            InitializeViewIfRequired(true);
            if (IsBound)
            {
                // The adapter's pages are destroyed while the binder still exists, then the Zoom
                // command runs with a SelectedIndex of -1 when it allows it.
                var post_image_gallery = FindViewById<ViewPager>(Resource.Id.vpImageFlipViewer);
                ((PostsFlipViewerAdapter)post_image_gallery.Adapter!).DestroyAll(post_image_gallery);
                var zoomParamsDefinition = new PostViewModel.ZoomParametersDefinition { SelectedIndex = -1 };
                if (ViewModel.Zoom.CanExecute(zoomParamsDefinition)) { ViewModel.Zoom.Execute(zoomParamsDefinition); }
            }
            // Back mode removes the view model from the stack before the binder is disposed, and
            // base.OnDestroy runs last.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        /// <summary>
        /// Every case except Home needs IsBound. Handled cases return true; the wallpaper case
        /// breaks out instead, falls through the Home check and returns the base result.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                switch (item.ItemId)
                {
                    case (Resource.Id.post_item_menu_favorite):
                    case (Resource.Id.post_item_favorite):
                    case (Resource.Id.post_item_unfavorite):
                        {
                            // The checks run in order: explicitly logged out, logged in with sync
                            // off, favorites sync not allowed, nothing selected (silent), and a
                            // site that cannot favorite. A null UserInfo skips the first two.
                            // Favorite and unfavorite ids both run the same Favorite command on
                            // the selected item.
                            if (State.ApiService.UserInfo?.IsLoggedIn == false) { Toast.MakeText(ApplicationContext, "Please log-in and enable Sync to save Favorites!", ToastLength.Long)!.Show(); }
                            else if (State.ApiService.UserInfo?.IsLoggedIn == true && State.ApiService.UserInfo.IsSyncEnabled == false) { Toast.MakeText(ApplicationContext, "Please enable Sync to save Favorites!", ToastLength.Long)!.Show(); }
                            else if (!State.ApiService.CanSyncFavorites) { Toast.MakeText(ApplicationContext, "Please allow Sync to save Favorites!", ToastLength.Long)!.Show(); }
                            else if (ViewModel.SelectedItem == null) { }
                            else if (!ViewModel.SelectedItem.BooruProfile.BooruAPIHandler.CanFavorite) { Toast.MakeText(ApplicationContext, "Favoriting is not supported for this site!", ToastLength.Long)!.Show(); }
                            else
                            {
                                var itemToFavorite = ViewModel.SelectedItem;
                                if (ViewModel.Favorite.CanExecute(itemToFavorite)) { ViewModel.Favorite.Execute(itemToFavorite); }
                            }
                            return true;
                        }
                    case (Resource.Id.post_item_saved):
                        {
                            // Only an explicit logged-out state blocks; the favorites lookup is
                            // started without being awaited, so this call returns at once.
                            if (State.ApiService.UserInfo?.IsLoggedIn == false) { Toast.MakeText(ApplicationContext, "Please log-in to view Favorites!", ToastLength.Long)!.Show(); }
                            else { GoToFavoritesAsync(null, null).ConfigureAwait(false); }
                            return true;
                        }
                    case (Resource.Id.post_item_check_downloads):
                    case (Resource.Id.post_item_menu_check_downloads):
                        {
                            // TryActivateAndAddToStack takes a launcher that starts the target
                            // activity with the new view model's "__vmr" key, the same key
                            // OnCreate reads in the target, plus an activation callback. Its
                            // result is returned as the handled flag. The downloads screen's
                            // context items are the download manager's summary list.
                            return State.TryActivateAndAddToStack<DownloadsViewModel>(
                                (newViewModel) =>
                                {
                                    Intent intent = new Intent(ApplicationContext, typeof(DownloadsActivity));
                                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                                    this.StartActivity(intent);
                                    return true;
                                }, null,
                                (newViewModel, onSuccess, onFailure) => newViewModel.Activate<DownloadsViewModel>(
                                    new NavigationContext()
                                    {
                                        Engine = new NavigationEngine(newViewModel, false, false, false, false, true),
                                        ContextItems = DownloadManager.DownloadsSummary.DownloadsItems
                                    },
                                    onSuccess, onFailure));
                        }
                    case (Resource.Id.post_item_download):
                    case (Resource.Id.post_item_menu_download):
                        {
                            // The Download command takes no parameter; it decides itself what to
                            // download.
                            if (ViewModel.Download.CanExecute(null)) { ViewModel.Download.Execute(null); }
                            return true;
                        }
                    case (Resource.Id.post_item_view_tags):
                        {
                            // Without a selected post nothing opens, but the click still counts as
                            // handled. The tags screen gets this screen's navigation context
                            // cloned with the selected post.
                            if (ViewModel.SelectedItem == null) { return true; }
                            return State.TryActivateAndAddToStack<ViewTagsViewModel>(
                                (newViewModel) =>
                                {
                                    Intent intent = new Intent(ApplicationContext, typeof(ViewTagsActivity));
                                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                                    this.StartActivity(intent);
                                    return true;
                                }, null,
                                (newViewModel, onSuccess, onFailure) => newViewModel.Activate<ViewTagsViewModel>(
                                    ViewModel.NavigationContext.Clone(selectedItem: ViewModel.SelectedItem),
                                    onSuccess, onFailure));
                        }
                    case (Resource.Id.post_item_report_inapp):
                        {
                            if (ViewModel.SelectedItem == null) { return true; }
                            // The report screen also receives the device id read through the
                            // content resolver, and no failure callback is passed.
                            return State.TryActivateAndAddToStack<InappropriateContentReportViewModel>(
                                (newViewModel) =>
                                {
                                    Intent intent = new Intent(ApplicationContext, typeof(InappropriateContentReportActivity));
                                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                                    this.StartActivity(intent);
                                    return true;
                                }, null,
                                (newViewModel, onSuccess, onFailure) => newViewModel.Activate<InappropriateContentReportViewModel>(
                                    ViewModel.NavigationContext.Clone(selectedItem: ViewModel.SelectedItem),
                                    State.AppInfo.GetDeviceId(ContentResolver!), onSuccess, null));
                        }
                    case (Resource.Id.post_item_share_link):
                        {
                            if (ViewModel.SelectedItem != null && ViewModel.ShareLink.CanExecute(null))
                            {
                                ViewModel.ShareLink.Execute(null);
                            }
                            return true;
                        }
                    case (Resource.Id.post_item_copy_link):
                        {
                            // The toast shows only when the command ran, so a missing selection or
                            // a refused command stays silent.
                            if (ViewModel.SelectedItem != null && ViewModel.CopyLinkToClipboard.CanExecute(null))
                            {
                                ViewModel.CopyLinkToClipboard.Execute(null);
                                Toast.MakeText(this.ApplicationContext, "URL copied to clipboard", ToastLength.Short)!.Show();
                            }
                            return true;
                        }
                    case (Resource.Id.post_item_set_wall):
                    case (Resource.Id.post_item_set_lock):
                        {
                            // The animated check uses only the large image, while the bitmap falls
                            // back to the medium image when the large one is not loaded. A missing
                            // large image also takes the else branch with the animated toast.
                            var viewImage = ViewModel?.SelectedItem?.LargeImage;
                            var viewBitmap = ViewModel?.SelectedItem?.LargeImage?.Bitmap ?? ViewModel?.SelectedItem?.MediumImage?.Bitmap;
                            if (viewImage != null && viewImage.IsAnimated == false)
                            {
                                try
                                {
                                    if (viewBitmap != null)
                                    {
                                        var wallpaperManager = WallpaperManager.GetInstance(ApplicationContext);
                                        if (item.ItemId == Resource.Id.post_item_set_wall)
                                        {
                                            // SetBitmap gets a null crop hint for the whole image,
                                            // allows backup, and targets the home screen or the
                                            // lock screen by flag. Any exception is swallowed, so
                                            // a failure shows no toast.
                                            wallpaperManager.SetBitmap(viewBitmap, null!, true, WallpaperManagerFlags.System);
                                            Toast.MakeText(this.ApplicationContext, "Image set as wallpaper!", ToastLength.Short)!.Show();
                                        }
                                        else
                                        {
                                            wallpaperManager.SetBitmap(viewBitmap, null!, true, WallpaperManagerFlags.Lock);
                                            Toast.MakeText(this.ApplicationContext, "Image set as lock screen!", ToastLength.Short)!.Show();
                                        }
                                    }
                                    else
                                    {
                                        Toast.MakeText(this.ApplicationContext, "Please wait for the image to load!", ToastLength.Short)!.Show();
                                    }
                                }
                                catch (Exception) { }
                            }
                            else
                            {
                                Toast.MakeText(this.ApplicationContext, "Animated wallpapers are not (yet?) supported!", ToastLength.Short)!.Show();
                            }
                            // Leaving with break rather than return means the base implementation
                            // decides the handled result for the wallpaper items.
                            break;
                        }
                    // Home is handled here while bound and again below while unbound, so the up
                    // arrow goes back in both states.
                    case (global::Android.Resource.Id.Home):
                        {
                            OnBackPressed();
                            return true;
                        }
                }
            }
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Waits for favorites access, then hands the rest to Marshaller.MarshalTask. A failed
        /// response shows a toast with the numeric service status code. Success opens the gallery
        /// with a navigation engine bound to the response's booru profile and not bound to
        /// settings.
        /// </summary>
        private async Task GoToFavoritesAsync(object? _sender, object? _parameter)
        {
            var response = await State.ApiService.GetAccessToFavoritesAsync();
            Marshaller.MarshalTask(() =>
            {
                if (!response.IsSuccessful) { Toast.MakeText(this.ApplicationContext, "Failed to access favorites! Status code: " + ((int)response.ServiceStatusCode).ToString(), ToastLength.Long)!.Show(); return; }
                State.TryActivateAndAddToStack<GalleryViewModel>((newViewModel) =>
                {
                    Intent intent = new Intent(ApplicationContext, typeof(GalleryActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    this.StartActivity(intent);
                    return true;
                }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate<GalleryViewModel>(new NavigationContext()
                {
                    Engine = new NavigationEngine(newViewModel, false, true, true, true, true)
                    {
                        BooruProfile = response.BooruProfile,
                        IsBoundToSettings = false
                    }
                }, true, true, onSuccess, onFailure));
            });
        }

        /// <summary>
        /// State.IsInRestoreProcess is set before the base restore and is not reset here. If
        /// restoring throws, the error is swallowed and MainActivity is started with ClearTop,
        /// SingleTop and NewTask instead.
        /// </summary>
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                this.StartActivity(intent);
            }
        }
    }
}

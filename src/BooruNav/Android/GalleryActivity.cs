/*
 * Hosts the favourites gallery and ties its lifecycle to a gallery view model held in the shared
 * navigation state. OnCreate colours the toolbar and system bars and restarts the app if the
 * lifecycle helper asks for it. Otherwise it looks up the view model by the index passed in the
 * intent and binds a GalleryViewModelBinder to it. Pause, resume and destroy become navigation
 * events for the view model, and destroy also removes it from the navigation stack. The options
 * menu exists only while bound; its items are handed to the binder, and choosing one calls the
 * view model or opens another screen.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;

using AndroidX.AppCompat.App;

using DalbeNia.Common.Helpers;

using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Services;
using BooruNav.ViewModels;

using Color = Android.Graphics.Color;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Android
{
    /// <summary>
    /// The favourites gallery, grouped by date. Its toolbar offers the main grid's modes and
    /// screens, without news and drawer.
    /// </summary>
    [Activity(Label = "Favorites", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenLayout, ResizeableActivity = true, StateNotNeeded = true)]
    public class GalleryActivity : AppCompatActivity
    {
        /// <summary>
        /// Assigned only by an activation event in OnNavigatedTo, and cleared when the activity
        /// navigates back.
        /// </summary>
        private GalleryViewModel ViewModel;
        private GalleryViewModelBinder ViewModelBinder;
        /// <summary>
        /// Set when OnCreate restarts the app, so OnResume does not notify a view model that was
        /// never loaded.
        /// </summary>
        private bool IsDestroying;
        /// <summary>
        /// Both the view model and its binder must be present; until then menus, configuration
        /// changes and navigation callbacks do nothing.
        /// </summary>
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_gallery);
            FindViewById<View>(Resource.Id.clRoot)?.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            // The binder fades the toolbar by changing this ColorDrawable's colour.
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                // Clearing the translucent flag and letting the window draw system bar backgrounds
                // is what allows the status bar colour to apply; that colour is the menu bar
                // colour blended towards opaque black by the theme's factor.
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }
            // Without the navigation-bar setting, the bar takes the background colour blended
            // towards the theme's black, using a blend factor specific to the gallery.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            else
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarGalleryBlendFactor));

            UpdateBackArrow();

            // The restart check comes before the view model lookup, so a restarting activity never
            // binds, and OnResume then returns early through IsDestroying.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // The intent carries an integer index into the Emvvm extra store, or -1 when absent;
            // the binder does not exist yet, so OnNavigatedTo only stores the view model, and the
            // view model's own OnNavigatedTo waits for OnResume.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<GalleryViewModel>(Intent.GetIntExtra("__vmr", -1))));

            ViewModelBinder = new GalleryViewModelBinder();
            // Created after ViewModel is set, which makes IsBound true from here on.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        /// <summary>
        /// The up arrow shows when the setting forces it or, from API 24, in multi-window mode.
        /// </summary>
        private void UpdateBackArrow()
        {
            // IsInMultiWindowMode exists only from API 24, hence the version guard; with the
            // setting off on older versions the arrow stays as it was, and with no settings loaded
            // nothing changes.
            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24))
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false keeps the menu from showing until the activity is bound.
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.gallery_menu, menu);

            // The binder keeps references to these items so it can update them later.
            ViewModelBinder.ActionStandardMode = menu.FindItem(Resource.Id.gallery_action_standard_mode);
            ViewModelBinder.ActionBatchDownloadMode = menu.FindItem(Resource.Id.gallery_action_batch_download_mode);
            ViewModelBinder.ActionSlideshowMode = menu.FindItem(Resource.Id.gallery_action_slideshow_mode);
            ViewModelBinder.ActionSetTags = menu.FindItem(Resource.Id.gallery_action_set_tags);
            ViewModelBinder.ActionSettings = menu.FindItem(Resource.Id.gallery_action_settings);
            ViewModelBinder.ActionDownloadAllHighlighted = menu.FindItem(Resource.Id.gallery_action_download_all_highlighted);
            ViewModelBinder.ActionCancel = menu.FindItem(Resource.Id.gallery_action_cancel);

            // The action view shows the downloads summary and takes the touches, so its click is
            // passed on as the item's own.
            var checkActiveDownloads = menu.FindItem(Resource.Id.gallery_action_check_active_downloads);
            // The summary layout is attached only when the menu resource gives the item no action
            // view of its own.
            if (checkActiveDownloads.ActionView == null) checkActiveDownloads.SetActionView(Resource.Layout.gallery_action_item_layout);
            checkActiveDownloads.ActionView.Click += delegate { OnOptionsItemSelected(checkActiveDownloads); };
            ViewModelBinder.ActionCheckActiveDownloads = checkActiveDownloads;
            // Visibilities raised before the menu existed are replayed onto the new items.
            ViewModelBinder.EnforceUpdate();

            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // The base call is skipped for a null configuration.
            if (newConfig != null) base.OnConfigurationChanged(newConfig);
            // The declared ConfigChanges keep the activity alive across rotation and window
            // resizing, so the arrow follows multi-window changes here instead of in a fresh
            // OnCreate.
            if (!IsBound) return;
            UpdateBackArrow();
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            // Completion is reported on every call, even before the activity is bound.
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            // Only an activation event carries the view model; resume events keep the current one.
            if (e.NavigationMode == NavigationMode.Activation) ViewModel = (GalleryViewModel)e.Parameter;
            if (!IsBound) return;
            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;
            ViewModel.OnNavigatedFrom();
            // OnPause sends Forward, which keeps the view model for the next resume; only Back,
            // sent from OnDestroy, removes it from the stack and drops it.
            if (e.NavigationMode == NavigationMode.Back)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying) return;
            LifecycleHelper.DisableLazyInitialization();
            // Each return to the foreground is reported as a back navigation, so the view model is
            // notified every time.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // Navigation is reported while the binder still exists and IsBound is true; disposing
            // the binder first would leave the view model on the stack.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                // These items act only while bound; otherwise they fall through to the home
                // handling and the base class.
                switch (item.ItemId)
                {
                    case Resource.Id.gallery_action_standard_mode:
                        ViewModel.ChangeToMode(ApplicationMode.StandardMode);
                        return true;
                    case Resource.Id.gallery_action_batch_download_mode:
                        ViewModel.ChangeToMode(ApplicationMode.BatchDownloadMode);
                        return true;
                    case Resource.Id.gallery_action_slideshow_mode:
                        ViewModel.ChangeToMode(ApplicationMode.SlideshowMode);
                        return true;
                    case Resource.Id.gallery_action_download_all_highlighted:
                        ViewModel.DownloadAllHighlighted();
                        return true;
                    case Resource.Id.gallery_action_cancel:
                        // Cancel clears the selection first, then returns to standard mode.
                        ViewModel.ClearSelection();
                        ViewModel.ChangeToMode(ApplicationMode.StandardMode);
                        return true;
                    case Resource.Id.gallery_action_set_tags:
                        // The navigation helpers' results become the handled flag.
                        return GalleryNavigation.GoToSetTags(this, ViewModel.NavigationContext);
                    case Resource.Id.gallery_action_settings:
                        return GalleryNavigation.GoToSettings(this, ViewModel.NavigationContext);
                    case Resource.Id.gallery_action_check_active_downloads:
                        return GalleryNavigation.GoToDownloads(this);
                }
            }
            switch (item.ItemId)
            {
                // The up arrow works even when unbound and behaves like the back button.
                case global::Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The restore flag is set before the base restore and is not cleared here.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If the restore throws, MainActivity is started as a new task, clearing
                // activities above an existing instance and reusing it instead of recreating it;
                // this activity is not finished here.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}

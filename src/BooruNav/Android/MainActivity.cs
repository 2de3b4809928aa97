/*
 * Hosts the root gallery screen. On creation it colours the toolbar and system bars from the
 * current theme, takes its MainViewModel from the Emvvm state through the "__vmr" integer extra,
 * and binds it with a MainViewModelBinder. The view model is told it is shown in OnResume and
 * hidden in OnPause, and it is taken off the navigation stack in OnDestroy. The options menu is
 * built only once both the view model and the binder exist, and each item is handed to the binder,
 * which sets its visibility. Items with no command are handled in OnOptionsItemSelected, often
 * through GalleryNavigation, which starts the next screen with its new view model.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;

using AndroidX.AppCompat.App;

using DalbeNia.Common.Helpers;

using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;

using Color = Android.Graphics.Color;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Android
{
    /// <summary>
    /// The main grid, root of the navigation stack. It hands the binder its toolbar items and does
    /// the toolbar actions that have no command: modes, batch download, cancel, and opening the
    /// set-tags, settings, downloads and news screens. Screens above it come back to it with
    /// ClearTop and SingleTop, which arrive here through OnNewIntent.
    /// </summary>
    [Activity(Label = "Booru Nav", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenLayout, ResizeableActivity = true, StateNotNeeded = true)]
    [Register("com.dalbenia.BooruNav.Android.MainActivity")]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Set only by an Activation event (from OnCreate or OnNewIntent) and cleared when
        /// OnDestroy sends a Back event to OnNavigatedFrom.
        /// </summary>
        private MainViewModel ViewModel;
        private MainViewModelBinder ViewModelBinder;
        /// <summary>
        /// Set when OnCreate hands over to a restarted app; from then on OnResume and OnNewIntent
        /// do nothing, because this instance is already finishing.
        /// </summary>
        private bool IsDestroying;
        /// <summary>
        /// Menus, drawer actions and view model callbacks all wait for this; it is false before
        /// binding, after a restart and after OnDestroy clears the view model.
        /// </summary>
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);
            FindViewById<View>(Resource.Id.main_coordinator)?.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            // The binder fades the toolbar by changing this ColorDrawable's colour.
            var toolbar = FindViewById<Toolbar>(Resource.Id.main_tb);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            // The status bar colour is the menu bar colour darkened towards black by the theme's
            // blend factor; without the setting the window keeps its default status bar.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }
            // The navigation bar is coloured either way: from the menu bar colour when enabled,
            // otherwise from the background blended with the theme's black.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            else
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarGalleryBlendFactor));

            // The root screen has nothing to go back to: its home button opens the drawer.
            SupportActionBar?.SetDisplayHomeAsUpEnabled(true);

            // Checked after the window is set up but before any view model is read; on restart the
            // method returns early, so ViewModelBinder stays null and the menu is never built.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // A missing extra gives the reference -1. ViewModelBinder is still null here, so
            // OnNavigatedTo can at most store the view model and notify Emvvm; the view model's
            // own OnNavigatedTo waits for OnResume, which comes after the binder exists.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<MainViewModel>(Intent.GetIntExtra("__vmr", -1))));

            // The binder is created only after ViewModel has been stored, because BindTo receives
            // it.
            ViewModelBinder = new MainViewModelBinder();
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        /// <summary>
        /// Returning here with ClearTop and SingleTop may carry another root view model (a search
        /// reset or a restore); the screen then rebinds to it and rebuilds its menu.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Intent = intent;

            int reference = intent.GetIntExtra("__vmr", -1);
            // After a restart this instance is finishing, and an intent without "__vmr" (a plain
            // return to this screen) keeps the current binding.
            if (IsDestroying || reference == -1) return;
            var newViewModel = DalbeNia.Emvvm.State.GetExtra<MainViewModel>(reference);
            // If the same view model comes back, or none is found, nothing is rebound and the
            // running binder stays.
            if (newViewModel == null || newViewModel == ViewModel) return;

            // The old binder is disposed before ViewModel is replaced, so it never works on the
            // new view model.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            OnNavigatedTo(new NavigationEventArgs(newViewModel));
            ViewModelBinder = new MainViewModelBinder();
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
            // The current menu items belong to the old binder; invalidating the menu makes
            // OnCreateOptionsMenu hand new items to the new binder.
            InvalidateOptionsMenu();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false keeps the menu from being shown, so no item can reach
            // OnOptionsItemSelected before binding.
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.main_menu, menu);

            ViewModelBinder.ActionStandardMode = menu.FindItem(Resource.Id.main_action_standard_mode);
            ViewModelBinder.ActionBatchDownloadMode = menu.FindItem(Resource.Id.main_action_batch_download_mode);
            ViewModelBinder.ActionSlideshowMode = menu.FindItem(Resource.Id.main_action_slideshow_mode);
            ViewModelBinder.ActionSetTags = menu.FindItem(Resource.Id.main_action_set_tags);
            ViewModelBinder.ActionSettings = menu.FindItem(Resource.Id.main_action_settings);
            ViewModelBinder.ActionDownloadAllHighlighted = menu.FindItem(Resource.Id.main_action_download_all_highlighted);
            ViewModelBinder.ActionCancel = menu.FindItem(Resource.Id.main_action_cancel);
            ViewModelBinder.ActionCheckActiveDownloads = WithBadge(menu.FindItem(Resource.Id.main_action_check_active_downloads));
            // The secondary news item must exist before the primary one is handed over, because
            // the primary's setter updates both.
            ViewModelBinder.ActionSecondaryCheckNews = menu.FindItem(Resource.Id.main_action_secondary_check_news);
            ViewModelBinder.ActionCheckNews = WithBadge(menu.FindItem(Resource.Id.main_action_check_news));
            // Visibilities raised before the menu existed are replayed onto the new items.
            ViewModelBinder.EnforceUpdate();

            return true;
        }

        /// <summary>
        /// Gives the item its badge action view; the action view takes the touches, so its click
        /// is passed on as the item's own.
        /// </summary>
        private IMenuItem WithBadge(IMenuItem item)
        {
            // An action view that comes from the menu XML is kept; only items without one get the
            // badge layout.
            if (item.ActionView == null) item.SetActionView(Resource.Layout.main_action_item_layout);
            // The delegate captures item, so tapping the badge runs the same switch as selecting
            // the item itself.
            item.ActionView.Click += delegate { OnOptionsItemSelected(item); };
            return item;
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            // Emvvm is told the navigation has finished on every call, even when nothing is bound
            // yet.
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            // Only an Activation event carries a new view model; the Back event sent from OnResume
            // leaves the current one in place.
            if (e.NavigationMode == NavigationMode.Activation) ViewModel = (MainViewModel)e.Parameter;
            if (!IsBound) return;
            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            // OnPause sends Forward, which only notifies the view model. OnDestroy sends Back,
            // which also removes it from the Emvvm stack and clears the field, so later callbacks
            // find IsBound false.
            if (!IsBound) return;
            ViewModel.OnNavigatedFrom();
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
            // Back mode keeps the stored view model and only tells it that it is shown again,
            // after every pause or return from another screen.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
            // The user may have signed in or out on another screen.
            if (IsBound) ViewModelBinder.BindNavigationDrawer();
        }

        protected override void OnDestroy()
        {
            // This runs before the binder is disposed, while IsBound still holds, so the view
            // model is notified and removed from the stack.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // Back first closes an open drawer; the screen is left only when the drawer is closed
            // or there is no binder.
            var drawer = ViewModelBinder?.dlNavigation;
            if (drawer != null && drawer.IsDrawerOpen((int)GravityFlags.Start))
            {
                drawer.CloseDrawer((int)GravityFlags.Start);
                return;
            }
            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Before binding, every item falls through to the base handler.
            if (IsBound)
            {
                switch (item.ItemId)
                {
                    // The up arrow enabled in OnCreate reports the system home id; on this root
                    // screen it opens the drawer.
                    case global::Android.Resource.Id.Home:
                        ViewModelBinder.dlNavigation?.OpenDrawer((int)GravityFlags.Start);
                        return true;
                    case Resource.Id.main_action_standard_mode:
                        ViewModel.ChangeToMode(ApplicationMode.StandardMode);
                        return true;
                    case Resource.Id.main_action_batch_download_mode:
                        ViewModel.ChangeToMode(ApplicationMode.BatchDownloadMode);
                        return true;
                    case Resource.Id.main_action_slideshow_mode:
                        ViewModel.ChangeToMode(ApplicationMode.SlideshowMode);
                        return true;
                    case Resource.Id.main_action_download_all_highlighted:
                        ViewModel.DownloadAllHighlighted();
                        return true;
                    // The selection is emptied before switching back, so standard mode starts with
                    // nothing highlighted.
                    case Resource.Id.main_action_cancel:
                        ViewModel.ClearSelection();
                        ViewModel.ChangeToMode(ApplicationMode.StandardMode);
                        return true;
                    case Resource.Id.main_action_set_tags:
                        // The navigation helpers return the result of TryActivateAndAddToStack,
                        // which becomes the handled flag.
                        return GalleryNavigation.GoToSetTags(this, ViewModel.NavigationContext);
                    case Resource.Id.main_action_settings:
                        return GalleryNavigation.GoToSettings(this, ViewModel.NavigationContext);
                    case Resource.Id.main_action_check_active_downloads:
                        return GalleryNavigation.GoToDownloads(this);
                    case Resource.Id.main_action_check_news:
                    case Resource.Id.main_action_secondary_check_news:
                        // Both news items lead here. NewsActivity is started with the new view
                        // model's reference under "__vmr", and the last lambda activates that view
                        // model without a navigation context.
                        return DalbeNia.Emvvm.State.TryActivateAndAddToStack<NewsViewModel>(newViewModel =>
                        {
                            var intent = new Intent(ApplicationContext, typeof(NewsActivity));
                            intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                            StartActivity(intent);
                            return true;
                        }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(onSuccess, onFailure));
                }
            }
            return base.OnOptionsItemSelected(item);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The flag is set before restoring and is never cleared in this method.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // When the saved state cannot be restored, the main screen is started again.
                // ClearTop with SingleTop delivers this intent to an existing instance through
                // OnNewIntent, which finds no "__vmr" and keeps its binding.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }

    /// <summary>
    /// The screens both galleries open from their toolbars, each started with its new view model
    /// under "__vmr".
    /// </summary>
    internal static class GalleryNavigation
    {
        /// <summary>
        /// Each screen's view model is activated with navigationContext.Clone() rather than with
        /// the gallery's own context object.
        /// </summary>
        internal static bool GoToSetTags(Activity activity, NavigationContext navigationContext) =>
            DalbeNia.Emvvm.State.TryActivateAndAddToStack<SetTagsViewModel>(newViewModel =>
            {
                var intent = new Intent(activity.ApplicationContext, typeof(SetTagsActivity));
                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                activity.StartActivity(intent);
                return true;
            }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(navigationContext.Clone(), onSuccess, onFailure));

        /// <summary>
        /// The settings view model is also published on State, so settings being previewed are
        /// visible to the rest of the app until the settings screen is left.
        /// </summary>
        internal static bool GoToSettings(Activity activity, NavigationContext navigationContext) =>
            DalbeNia.Emvvm.State.TryActivateAndAddToStack<SettingsViewModel>(newViewModel =>
            {
                // This is set before the activity starts, so State already holds the settings view
                // model when SettingsActivity first runs.
                State.SettingsViewModel = newViewModel;
                var intent = new Intent(activity.ApplicationContext, typeof(SettingsActivity));
                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                activity.StartActivity(intent);
                return true;
            }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(navigationContext.Clone(), onSuccess, onFailure));

        /// <summary>
        /// As from the post screen: the downloads list over its own engine, not bound to the
        /// settings.
        /// </summary>
        internal static bool GoToDownloads(Activity activity) =>
            DalbeNia.Emvvm.State.TryActivateAndAddToStack<DownloadsViewModel>(newViewModel =>
            {
                var intent = new Intent(activity.ApplicationContext, typeof(DownloadsActivity));
                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                activity.StartActivity(intent);
                return true;
            }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate<DownloadsViewModel>(new NavigationContext()
            {
                Engine = new NavigationEngine(newViewModel, false, false, false, false, true),
                ContextItems = DownloadManager.DownloadsSummary.DownloadsItems
            }, onSuccess, onFailure));
    }
}

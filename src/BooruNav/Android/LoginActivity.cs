/*
 * Hosts the sign-in screen and connects its lifecycle to a login view model held in the shared
 * navigation state. OnCreate applies theme colours to the toolbar and system bars and, unless the
 * lifecycle helper demands an app restart, looks up the view model by the intent's index and binds
 * a LoginViewModelBinder to it. Pause, resume and destroy become navigation events for the view
 * model; destroy also takes it off the navigation stack. The up arrow and the menu's close item
 * both leave through the back button.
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
    /// The sign-in screen: the binder shows the sign-in page in its web view, with a retry panel when it cannot be reached.
    /// </summary>
    [Activity(Label = "Log in", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenLayout, ResizeableActivity = true, StateNotNeeded = true)]
    public class LoginActivity : AppCompatActivity
    {
        /// <summary>
        /// Filled only by an activation event and cleared when OnDestroy reports a back navigation.
        /// </summary>
        private LoginViewModel ViewModel;
        private LoginViewModelBinder ViewModelBinder;
        /// <summary>
        /// Set when OnCreate restarts the app, so OnResume does not report navigation.
        /// </summary>
        private bool IsDestroying;
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_login);
            FindViewById<View>(Resource.Id.container)?.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            // The toolbar may be missing from the layout; with this no-action-bar theme,
            // UpdateBackArrow then changes nothing.
            if (toolbar != null)
            {
                toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
                SetSupportActionBar(toolbar);
            }

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                // Needed for the status bar colour to apply; the colour is the menu bar colour
                // blended towards opaque black by the theme's factor.
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }
            // Without the navigation-bar setting, the bar blends the background colour towards the
            // theme's black by the general navigation-bar factor.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            else
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));

            UpdateBackArrow();

            // Runs before the view model lookup, so a restarting activity never binds.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // The index is -1 if the intent lacks it; the binder is not created yet, so the view
            // model is only stored here and notified on resume.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<LoginViewModel>(Intent.GetIntExtra("__vmr", -1))));

            ViewModelBinder = new LoginViewModelBinder();
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        /// <summary>
        /// The up arrow shows when the setting forces it or, from API 24, in multi-window mode.
        /// </summary>
        private void UpdateBackArrow()
        {
            // The version guard covers IsInMultiWindowMode, which exists only from API 24.
            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24))
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The menu stays hidden until both view model and binder exist.
            if (!IsBound) return false;
            MenuInflater.Inflate(Resource.Menu.changelog_menu, menu);
            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            if (newConfig != null) base.OnConfigurationChanged(newConfig);
            // Declared configuration changes keep the activity alive, so a change of window mode
            // is handled here.
            if (!IsBound) return;
            UpdateBackArrow();
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            if (e.NavigationMode == NavigationMode.Activation) ViewModel = (LoginViewModel)e.Parameter;
            if (!IsBound) return;
            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;
            ViewModel.OnNavigatedFrom();
            // Only Back drops the view model; the Forward event from OnPause keeps it for the next
            // resume.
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
            // Every resume is reported as a back navigation to the view model.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // Must run while the binder exists; once it is disposed IsBound is false and the stack
            // removal would be skipped.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Both items act as the back button, bound or not.
            switch (item.ItemId)
            {
                case global::Android.Resource.Id.Home:
                case Resource.Id.menu_close:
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
                // Set before the base restore and left set afterwards.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // A failed restore sends the user to MainActivity as a new task, clearing the
                // activities above an existing instance and reusing it.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}

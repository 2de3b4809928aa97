/*
 * Hosts the settings screen, with the same lifecycle as the other view-model screens. OnCreate
 * themes the toolbar and system bars, may hand off to an app restart, and otherwise loads the
 * SettingsViewModel named by the "__vmr" extra and binds it with SettingsViewModelBinder. Pause,
 * resume and destroy map to forward, return and back navigation events on the view model.
 * Configuration changes also refresh screen data and copy the current orientation into the view
 * model. The save menu item runs SaveCommand and closes the screen only when the command can
 * execute.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using Plugin.InAppBilling;
using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.PlatformUtils.Global;
using System.Drawing;
using Color = Android.Graphics.Color;
using Configuration = Android.Content.Res.Configuration;

namespace BooruNav.Android
{
    [Activity(Label = "Settings", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, StateNotNeeded = true)]
    [Register("com.example.BooruNav.Android.SettingsActivity")]
    public class SettingsActivity : AppCompatActivity
    {
        /// <summary>
        /// Taken from the navigation parameter on activation, and nulled once a back navigation
        /// removes it from the stack.
        /// </summary>
        private SettingsViewModel ViewModel;
        /// <summary>
        /// Exists between the end of OnCreate and OnDestroy.
        /// </summary>
        private SettingsViewModelBinder ViewModelBinder;

        /// <summary>
        /// Marks a restart hand-off, so OnResume does not navigate to a view model that was never
        /// loaded.
        /// </summary>
        bool IsDestroying = false;
        /// <summary>
        /// Both parts must be non-null before the menu, the orientation update or the navigation
        /// callbacks touch the view model.
        /// </summary>
        private bool IsBound { get => ViewModel != null && ViewModelBinder != null; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_settings);
            FindViewById<View>(Resource.Id.llActivityRootContainer).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var topBar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.tvTopBar);
            topBar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(topBar);

            // Clearing TranslucentStatus and enabling system-bar backgrounds lets the status bar
            // colour apply. The colour is the menu bar colour darkened toward black by
            // StatusBarBlendFactor.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // With the setting off, the bar still gets a colour: the background blended toward
            // BlackColor.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                Window.SetNavigationBarColor(ThemeManager.CurrentTheme.BackgroundColor.BlendColors(ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            if (State.SettingsSet != null)
            {
                // Before API 24 there is no multi-window mode, so the arrow is changed only when
                // the setting asks for it.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // Restarting skips loading and binding entirely.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;

                LifecycleHelper.RestartApp(this, ApplicationContext);

                Finish();

                return;
            }

            // A missing extra yields -1. The binder is still null, so ViewModel is assigned but
            // not notified until OnResume.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<SettingsViewModel>(Intent.GetIntExtra("__vmr", -1))));
            OnConfigurationChanged(null);

            ViewModelBinder = new SettingsViewModelBinder();
            // Binding comes after ViewModel is set, since the binder receives it.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // No menu is shown until bound, so miSave can't act on a null view model.
            if (!IsBound)
            {
                return false;
            }

            MenuInflater.Inflate(Resource.Menu.menu_settings, menu);

            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // A null argument marks an internal call that skips the base class.
            if (newConfig != null)
            {
                base.OnConfigurationChanged(newConfig);
            }

            if (!IsBound)
            {
                return;
            }

            if (State.SettingsSet != null)
            {
                // Keeps the back arrow in step with multi-window mode when the configuration
                // changes.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (!IsBound)
            {
                return;
            }

            // Only real configuration changes update the stored orientation. The value comes from
            // State.Screen after OrientationHelper refreshes it.
            if (newConfig != null)
            {
                OrientationHelper.UpdateScreenData(this);
                ViewModel.LastKnownOrientation = State.Screen.Orientation;
            }
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();

            // Activation supplies a new view model. Back-mode calls from OnResume reuse the
            // current one.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (SettingsViewModel)e.Parameter;
            }

            if (!IsBound)
            {
                return;
            }

            ViewModel.OnNavigatedTo();
        }
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound)
            {
                return;
            }

            ViewModel.OnNavigatedFrom();

            // Forward departures keep the view model for the next resume. Back departures remove
            // it from the stack and null it, so IsBound turns false.
            if (e.NavigationMode == NavigationMode.Back)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);

                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Forward mode keeps the view model alive across the pause.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (IsDestroying)
            {
                return;
            }

            LifecycleHelper.DisableLazyInitialization();

            // Reuses the loaded view model and calls its OnNavigatedTo.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // This runs while still bound, before the binder is disposed; otherwise the view model
            // would stay on the stack.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Saving closes the screen only when SaveCommand can run. Returning true either way
            // keeps the tap from reaching the base handler.
            if (IsBound && item.ItemId == Resource.Id.miSave)
            {
                if (ViewModel.SaveCommand.CanExecute(null))
                {
                    ViewModel.SaveCommand.Execute(null);
                    base.OnBackPressed();
                }

                return true;
            }
            else
            {
                switch (item.ItemId)
                {
                    // The up arrow and the back item both go through OnBackPressed.
                    case global::Android.Resource.Id.Home:
                    case Resource.Id.miActionBack:
                        OnBackPressed();

                        return true;
                }
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // Set before base restoration, so restoring code can detect it.
                State.IsInRestoreProcess = true;

                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // When restoration throws, the user is sent to MainActivity. ClearTop with
                // SingleTop reuses an existing instance and clears what is above it.
                var context = this;
                var scaledIntent = new Intent(context, typeof(MainActivity));
                scaledIntent.AddFlags(ActivityFlags.ClearTop);
                scaledIntent.AddFlags(ActivityFlags.SingleTop);
                scaledIntent.AddFlags(ActivityFlags.NewTask);
                context.StartActivity(scaledIntent);
            }
        }
    }
}

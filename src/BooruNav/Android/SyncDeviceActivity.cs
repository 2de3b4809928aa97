/*
 * Runs the device-registration screen. OnCreate themes the layout, toolbar and system bars, then
 * either restarts the app or looks up a SettingsSyncDeviceViewModel by the intent's "__vmr" id and
 * binds it with a SyncDeviceViewModelBinder. IsBound is true only when both the view model and the
 * binder exist, and it gates the menu, the back-arrow refresh and every view-model navigation
 * call. Pause and resume pass through to the view model's OnNavigatedFrom and OnNavigatedTo.
 * Destroy also removes the view model from the Emvvm stack before the binder is released. The
 * toolbar menu can go back or run RegisterDeviceCommand.
 */
using Android.App;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Content.PM;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using BooruNav.Android.Binders;
using BooruNav.Android.PlatformUtils;
using static BooruNav.Android.PlatformUtils.UI;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Bindings;
using DalbeNia.Emvvm.Exceptions;
using DalbeNia.Common.Interfaces;
using System;
using Android.Text;
using AndroidX.Core.App;
using BooruNav.Android.PlatformEvents;
using BooruNav.Helpers;
using Xamarin.Google.Android.Material.Navigation;

namespace BooruNav.Android
{
    /// <summary>
    /// Listing these configuration changes means rotation, resizing and keyboard changes reach
    /// OnConfigurationChanged on the live instance instead of recreating the activity, so the bound
    /// view model survives them.
    /// </summary>
    [Activity(Label = "Register device", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, StateNotNeeded = true)]
    public class SyncDeviceActivity : AppCompatActivity
    {
        /// <summary>
        /// Assigned only when OnNavigatedTo receives an Activation event, and set back to null by a
        /// Back navigation-from.
        /// </summary>
        private BooruNav.ViewModels.SettingsSyncDeviceViewModel ViewModel;
        private SyncDeviceViewModelBinder ViewModelBinder;

        /// <summary>
        /// Set only on the restart path in OnCreate; it makes InitializeViewIfRequired and OnResume
        /// return early while the activity finishes.
        /// </summary>
        private bool IsDestroying;
        /// <summary>
        /// Once set it is never reset, so the lookup and binding run at most once per instance.
        /// </summary>
        private bool IsInitialized;
        
        private bool IsBound => ViewModel is not null && ViewModelBinder is not null;
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_settings_sync_device);

            var rootViewCurrent = FindViewById<View>(Resource.Id.rootLayout);

            rootViewCurrent.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);

            SetSupportActionBar(toolbar);

            // The translucent flag is cleared and system-bar drawing is enabled so the status bar
            // color shows; that color is the menu bar color blended with opaque black by the
            // theme's status-bar factor.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar is true)
            {
                this.Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                this.Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                this.Window.SetStatusBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(global::Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // Colored mode blends the menu bar color with black; otherwise the background color is
            // blended with the theme's BlackColor, and both use the navigation-bar factor.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar is true)
            {
                this.Window.SetNavigationBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(global::Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                this.Window.SetNavigationBarColor(ThemeManager.CurrentTheme.BackgroundColor.BlendColors(ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            // When the setting is on, the arrow always shows and IsInMultiWindowMode is never
            // read. With the setting off, the arrow is only updated on API 24 and up, where it
            // follows multi-window mode. For example, on API 30 with the setting off in full
            // screen, the arrow is hidden.
            if (State.SettingsSet is not null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)global::Android.OS.Build.VERSION.SdkInt >= 24))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }

            // Returning here skips initialization entirely, and IsDestroying stops the later
            // OnResume from trying again.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;

                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            InitializeViewIfRequired();
        }

        /// <summary>
        /// Returns early when the activity is destroying, is already initialized, or
        /// LifecycleHelper reports that initialization is not needed or should be deferred.
        /// </summary>
        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            if (IsDestroying || IsInitialized || !LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel)) return;
            if (LifecycleHelper.IsLazyInitialization(this, forDisposal)) return;

            // A missing "__vmr" extra yields -1, which is passed to State.GetExtra as is.
            var viewModelId = Intent.GetIntExtra("__vmr", -1);
            // OnNavigatedTo stores the view model only if these args report Activation. The binder
            // is still null here, so the view model's own OnNavigatedTo is not called yet.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<BooruNav.ViewModels.SettingsSyncDeviceViewModel>(viewModelId)));

            if (!forDisposal)
            {
                // Passing null skips the base handler and only reruns the back-arrow check.
                OnConfigurationChanged(null);

                // The binder is created after ViewModel is assigned because BindTo receives the
                // view model and IsBound needs both.
                ViewModelBinder = new SyncDeviceViewModelBinder();
                ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
            }

            IsInitialized = true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false shows no menu until the view model is bound.
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.toolbar_sync_registration, menu);
            return true;
        }

        public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            // A null argument comes from InitializeViewIfRequired, so the base handler runs only
            // for real configuration changes.
            if (newConfig != null) base.OnConfigurationChanged(newConfig);
            if (!IsBound) return;

            if (State.SettingsSet is not null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)global::Android.OS.Build.VERSION.SdkInt >= 24))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (BooruNav.ViewModels.SettingsSyncDeviceViewModel)e.Parameter;
            }

            // Calls made before the binder exists update the field but do not notify the view
            // model.
            if (!IsBound) return;
            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;
            ViewModel.OnNavigatedFrom();

            // Pause passes Forward and keeps the view model; destroy passes Back, which drops it
            // from the Emvvm stack and clears the field.
            if (e.NavigationMode != NavigationMode.Back)
            {
                return;
            }

            DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);
            ViewModel = null;
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Runs after base.OnPause, so the view model hears OnNavigatedFrom on every pause
            // while it is bound.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }
        protected override void OnResume()
        {
            base.OnResume();

            if (IsDestroying) return;
            InitializeViewIfRequired();
            // Back mode leaves ViewModel unchanged. On the first resume after OnCreate, this is
            // where the view model's OnNavigatedTo first runs, because the binder now exists.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }
        protected override void OnDestroy()
        {
            // Forcing initialization lets an instance that was never initialized still look up its
            // view model before teardown.
            InitializeViewIfRequired(true);
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            // The binder is released after OnNavigatedFrom because that call needs IsBound to
            // reach the view model.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The toolbar Home arrow and the menu's go-back item both take the normal back
                // path.
                case global::Android.Resource.Id.Home:
                case Resource.Id.action_goBack:
                    base.OnBackPressed();
                    return true;
                case Resource.Id.action_startRegister:
                    // The command runs only when CanExecute accepts the current
                    // DeviceRegistrationRequest; either way the item counts as handled.
                    if (ViewModel.RegisterDeviceCommand.CanExecute(ViewModel.DeviceRegistrationRequest))
                    {
                        ViewModel.RegisterDeviceCommand.Execute(ViewModel.DeviceRegistrationRequest);
                    }
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The shared restore flag is set before the base restore runs and is not cleared
                // in this method.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If restoring throws, the exception is swallowed and the main activity is started
                // instead. ClearTop with SingleTop reuses an existing main activity and removes
                // activities above it, and NewTask starts it in a task.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}

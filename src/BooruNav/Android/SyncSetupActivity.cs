/*
 * Runs the sync-setup screen. It follows the same lifecycle as the other settings activities:
 * theme colors are applied in OnCreate, then either the app restarts or a
 * SettingsSyncSetupViewModel is fetched by the intent's "__vmr" id and bound with a
 * SyncSetupViewModelBinder. IsBound requires both objects and guards the menu, the back-arrow
 * update and the navigation notifications. Resume and pause notify the view model, and destroy
 * removes it from the Emvvm stack before the binder is released. The menu offers only back
 * navigation.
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
    /// These declared configuration changes are delivered to OnConfigurationChanged instead of
    /// recreating the activity, so the binding persists across rotation and resizing.
    /// </summary>
    [Activity(Label = "Setup sync", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, StateNotNeeded = true)]
    public class SyncSetupActivity : AppCompatActivity
    {
        /// <summary>
        /// Assigned from an Activation navigation and cleared after a Back navigation-from.
        /// </summary>
        private BooruNav.ViewModels.SettingsSyncSetupViewModel ViewModel;
        private SyncSetupViewModelBinder ViewModelBinder;

        /// <summary>
        /// Only the restart branch sets this; it makes InitializeViewIfRequired and OnResume exit
        /// at once.
        /// </summary>
        private bool IsDestroying;
        /// <summary>
        /// Never cleared after being set, so initialization happens at most once per instance.
        /// </summary>
        private bool IsInitialized;
        
        private bool IsBound => ViewModel is not null && ViewModelBinder is not null;
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_settings_sync_setup);

            var rootViewCurrent = FindViewById<View>(Resource.Id.rootLayout);

            rootViewCurrent.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);

            SetSupportActionBar(toolbar);

            // The status bar takes the menu bar color blended with black by the status-bar factor,
            // after translucency is cleared so the color is drawn.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar is true)
            {
                this.Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                this.Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                this.Window.SetStatusBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(global::Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // The navigation bar gets the darkened menu bar color when that option is on, and the
            // background blended with BlackColor otherwise.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar is true)
            {
                this.Window.SetNavigationBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(global::Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                this.Window.SetNavigationBarColor(ThemeManager.CurrentTheme.BackgroundColor.BlendColors(ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            // On API 24 and up with the setting off, the arrow appears only in multi-window mode.
            // Below API 24 it is set only when the setting is on, and then it is always shown.
            if (State.SettingsSet is not null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)global::Android.OS.Build.VERSION.SdkInt >= 24))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }

            // Returning after Finish leaves the view model unfetched and the binder absent.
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
        /// When forDisposal is true, only the view model is fetched; no binder is created.
        /// </summary>
        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            if (IsDestroying || IsInitialized || !LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel)) return;
            if (LifecycleHelper.IsLazyInitialization(this, forDisposal)) return;

            // Without a "__vmr" extra the id is -1 and is handed to State.GetExtra as is.
            var viewModelId = Intent.GetIntExtra("__vmr", -1);
            // The view model is assigned only for an Activation event; it is not notified yet
            // because IsBound is still false.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<BooruNav.ViewModels.SettingsSyncSetupViewModel>(viewModelId)));

            if (!forDisposal)
            {
                // A null configuration skips the base handler and runs only the arrow check.
                OnConfigurationChanged(null);

                // The binder is created only after ViewModel is assigned, because BindTo receives
                // it and IsBound needs both.
                ViewModelBinder = new SyncSetupViewModelBinder();
                ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
            }

            IsInitialized = true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // No menu is inflated until binding exists.
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.toolbar_sync_setup, menu);
            return true;
        }

        public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            // Only real configuration changes from Android reach the base handler.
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
                ViewModel = (BooruNav.ViewModels.SettingsSyncSetupViewModel)e.Parameter;
            }

            // Stops notification when called from initialization, before the binder exists.
            if (!IsBound) return;
            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;
            ViewModel.OnNavigatedFrom();

            // Only Back navigation (destroy) removes the view model from the Emvvm stack; pause
            // keeps it.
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
            // While bound, every pause tells the view model it was navigated from.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }
        protected override void OnResume()
        {
            base.OnResume();

            if (IsDestroying) return;
            InitializeViewIfRequired();
            // The first resume after creation is when the bound view model first gets
            // OnNavigatedTo; Back mode keeps the existing field.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }
        protected override void OnDestroy()
        {
            // Fetches the view model if initialization never ran, so teardown can still remove it.
            InitializeViewIfRequired(true);
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            // Release comes after OnNavigatedFrom because that method needs the binder to pass
            // IsBound.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Home and go-back both use the standard back behavior; other items fall through
                // to the base.
                case global::Android.Resource.Id.Home:
                case Resource.Id.action_goBack:
                    base.OnBackPressed();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The shared restore flag is raised before the base restore and is not cleared in
                // this method.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // A restore exception is swallowed and the main activity is launched. ClearTop
                // with SingleTop reuses a running main activity and clears anything above it, and
                // NewTask starts it in a task.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}

/*
 * Shows the agreement screen for user-generated content. It themes the window, takes its view
 * model from shared State through the integer "__vmr" intent extra, and binds that model to the
 * layout with a binder. A pause reports a Forward departure, which keeps the view model. A resume
 * reports a Back return, which notifies the same model again. OnDestroy reports a Back departure,
 * which removes the model from State's navigation stack and clears it. The system back key, the
 * toolbar home button and the close item all run NoIRefuseCommand first when it can execute.
 */
using System;
using Android.App;
using Android.Views;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using BooruNav.Android.PlatformEvents;
using ViewModel = BooruNav.ViewModels.UserGeneratedContentAgreementViewModel;
using ViewModelBinder = BooruNav.Android.Binders.UserGeneratedContentAgreementViewModelBinder;
using Android.Graphics.Drawables;
using BooruNav.Helpers;
using DalbeNia.Emvvm;
using static DalbeNia.Common.Helpers.ColorHelper;
using static BooruNav.Services.ThemeManager;
using Android.Content.Res;

namespace BooruNav.Android
{
    /// <summary>
    /// Because these configuration changes are listed, Android does not recreate the activity on
    /// rotation, resizing or keyboard changes. It calls OnConfigurationChanged instead, which
    /// recomputes the back arrow.
    /// </summary>
    [Activity(Label = "User Generated Content Agreement", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenLayout, ResizeableActivity = true, StateNotNeeded = true)]
    public class UserGeneratedContentAgreementActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        /// <summary>
        /// This is set only from an Activation navigation and cleared by a Back departure. IsBound
        /// needs both this field and the binder to be non-null.
        /// </summary>
        ViewModel ViewModel;
        ViewModelBinder ViewModelBinder;
        /// <summary>
        /// This is set when OnCreate hands off to an app restart, so OnResume skips navigation work
        /// for an activity that is being replaced.
        /// </summary>
        bool IsDestroying;
        bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.UserGeneratedContentAgreementView);

            FindViewById<View>(Resource.Id.container).SetBackgroundColor(CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(CurrentTheme.MainMenuBarColor);

            SetSupportActionBar(toolbar);

            // Setting a status bar colour only takes effect once the translucent flag is cleared
            // and system-bar drawing is enabled. Each bar blends a theme colour toward black by
            // its own theme factor.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(BlendColors(CurrentTheme.MainMenuBarColor, global::Android.Graphics.Color.Argb(255, 0, 0, 0), CurrentTheme.StatusBarBlendFactor));
            }
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(BlendColors(CurrentTheme.MainMenuBarColor, global::Android.Graphics.Color.Argb(255, 0, 0, 0), CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                Window.SetNavigationBarColor(BlendColors(CurrentTheme.BackgroundColor, CurrentTheme.BlackColor, CurrentTheme.NavigationBarBlendFactor));
            }
            // Multi-window mode exists from API 24, so there the arrow follows the setting or the
            // multi-window state. For example, on API 26 with the setting off in full screen the
            // arrow is hidden, while on API 23 with the setting off the action bar is left
            // untouched.
            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }

            // The early return comes before any view model is read, so ViewModel and the binder
            // stay null and every later IsBound check fails.
            if (PlatformUtils.LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                PlatformUtils.LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // A missing extra passes -1 to GetExtra. The binder does not exist yet, so IsBound is
            // false here and the view model's own OnNavigatedTo first runs from OnResume.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<ViewModel>(Intent.GetIntExtra("__vmr", -1))));
            OnConfigurationChanged(null);

            ViewModelBinder = new ViewModelBinder();
            // The binder is created only after the view model is chosen. From this point IsBound
            // can be true.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (!IsBound)
            {
                // Returning false shows no menu while nothing is bound.
                return false;
            }

            MenuInflater.Inflate(Resource.Menu.changelog_menu, menu);

            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // A null config marks the call from OnCreate, and only system-delivered configurations
            // reach the base handler.
            if (newConfig != null) base.OnConfigurationChanged(newConfig);

            if (!IsBound)
            {
                return;
            }

            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }
        }

        void OnNavigatedTo(NavigationEventArgs e)
        {
            // State receives the navigation-completed notice on every call, even when nothing is
            // bound.
            State.NotifyNavigationCompleted();

            // Only Activation args replace the view model. The Back args sent from OnResume keep
            // the current model and just notify it.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (ViewModel)e.Parameter;
            }

            if (!IsBound)
            {
                return;
            }

            ViewModel.OnNavigatedTo();
        }

        void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound)
            {
                return;
            }

            ViewModel.OnNavigatedFrom();

            // Forward, sent from OnPause, only notifies the view model. Back, sent from OnDestroy,
            // also drops it from State's stack and clears it, after which IsBound stays false.
            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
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

            if (IsDestroying)
            {
                return;
            }

            PlatformUtils.LifecycleHelper.DisableLazyInitialization();

            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            // The binder is released only after the view model has been notified and removed,
            // because OnNavigatedFrom needs IsBound to hold.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // The command runs only when bound and executable. The base back handling then runs in
            // every case.
            if (IsBound && ViewModel.NoIRefuseCommand.CanExecute(null))
            {
                ViewModel.NoIRefuseCommand.Execute(null);
            }

            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Home is the platform id of the toolbar home/up button; it and close both act
                // as declining.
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
                // The flag is set before the base restore, so code reached during restoration can
                // read it.
                State.IsInRestoreProcess = true;

                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If restoring throws, MainActivity is started with ClearTop, SingleTop and
                // NewTask. This brings an existing instance forward and finishes the activities
                // above it.
                var mainActivity = new Intent(this, typeof(MainActivity));
                mainActivity.AddFlags(ActivityFlags.ClearTop);
                mainActivity.AddFlags(ActivityFlags.SingleTop);
                mainActivity.AddFlags(ActivityFlags.NewTask);
                StartActivity(mainActivity);
            }
        }
    }
}

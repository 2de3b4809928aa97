/*
 * Hosts the tag-setting screen. OnCreate styles the toolbar and system bars from the current
 * theme, then either hands off to an app restart or loads the SetTagsViewModel named by the
 * "__vmr" intent extra and binds it through SetTagsViewModelBinder. Lifecycle callbacks become
 * navigation events: OnPause reports a forward departure that keeps the view model, OnResume
 * reports a return that calls its OnNavigatedTo, and OnDestroy reports a back departure that
 * removes it from the navigation stack. IsBound gates every view-model access, so menus and
 * navigation do nothing once the view model or binder is gone.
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
using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Common.Helpers;
using Color = Android.Graphics.Color;
using Configuration = Android.Content.Res.Configuration;

namespace BooruNav.Android
{
    [Activity(Label = "Set tags", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, WindowSoftInputMode = SoftInput.StateHidden, StateNotNeeded = true)]
    [Register("com.example.BooruNav.Android.SetTagsActivity")]
    public class SetTagsActivity : AppCompatActivity
    {
        /// <summary>
        /// Set from the navigation parameter in OnCreate, and cleared when a back navigation
        /// removes it from the stack.
        /// </summary>
        private SetTagsViewModel ViewModel;
        /// <summary>
        /// Created only after ViewModel is assigned in OnCreate, and disposed and nulled in
        /// OnDestroy.
        /// </summary>
        private SetTagsViewModelBinder ViewModelBinder;

        /// <summary>
        /// Set only when OnCreate hands off to an app restart. OnResume then skips navigation,
        /// because no view model was loaded.
        /// </summary>
        bool IsDestroying = false;
        /// <summary>
        /// Holds from binder creation in OnCreate until OnDestroy's back navigation nulls
        /// ViewModel, provided the intent named a view model.
        /// </summary>
        private bool IsBound { get => ViewModel != null && ViewModelBinder != null; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_set_tags);

            FindViewById<View>(Resource.Id.llActivityRootContainer).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var topBar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.tvTopBar);
            topBar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(topBar);

            // The status bar is tinted only when the device setting is on. Translucency is cleared
            // and system-bar drawing enabled so that SetStatusBarColor takes effect. The colour is
            // the menu bar colour blended toward opaque black by StatusBarBlendFactor.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ThemeManager.CurrentTheme.MainMenuBarColor.BlendColors(Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // The navigation bar is always recoloured. With the setting on, the menu bar colour is
            // blended toward black; otherwise the background colour is blended toward the theme's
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
                // IsInMultiWindowMode exists only from API 24. Below that, the arrow is set only
                // when the setting forces it; from API 24 it also appears in multi-window mode.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // On restart the activity finishes before any view model is loaded or bound.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;

                LifecycleHelper.RestartApp(this, ApplicationContext);

                Finish();

                return;
            }

            // The "__vmr" extra keys the view model in the navigation state, and defaults to -1
            // when it is absent. The binder is still null here, so IsBound is false and only the
            // field is assigned. The view model's own OnNavigatedTo first runs from OnResume.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<SetTagsViewModel>(Intent.GetIntExtra("__vmr", -1))));
            OnConfigurationChanged(null);

            // Binding comes after the field is set, because BindTo receives ViewModel. From here
            // on, IsBound holds.
            ViewModelBinder = new SetTagsViewModelBinder();
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false keeps the menu hidden, so miConfirm can't be tapped while nothing is
            // bound.
            if (!IsBound)
            {
                return false;
            }

            MenuInflater.Inflate(Resource.Menu.menu_set_tags, menu);

            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // A null argument marks an internal call, so the base handler is skipped.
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
                // Re-evaluated here so the back arrow follows multi-window changes reported as
                // configuration changes.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || (int)Build.VERSION.SdkInt >= 24)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();

            // Only activation replaces the view model. The Back-mode call from OnResume keeps the
            // loaded one and just notifies it.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (SetTagsViewModel)e.Parameter;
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

            // Forward mode, from OnPause, only notifies and keeps the view model for the next
            // resume. Back mode, from OnDestroy, also drops it from the stack and nulls it, which
            // makes IsBound false.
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

            if (IsDestroying)
            {
                return;
            }

            LifecycleHelper.DisableLazyInitialization();

            // On the first resume after OnCreate, this is the view model's first OnNavigatedTo
            // call.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // This must run before the binder is disposed, because OnNavigatedFrom does nothing
            // once IsBound is false.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Closes the screen only when SetTagsCommand can run. It returns true either way, so
            // an unrunnable confirm is consumed and the screen stays open.
            if (IsBound && item.ItemId == Resource.Id.miConfirm)
            {
                if (ViewModel.SetTagsCommand.CanExecute(null))
                {
                    ViewModel.SetTagsCommand.Execute(null);
                    base.OnBackPressed();
                }

                return true;
            }
            else
            {
                switch (item.ItemId)
                {
                    // The toolbar up arrow and the back item share one path.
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
                // The flag is raised before base restoration, so code run while restoring can see
                // it.
                State.IsInRestoreProcess = true;

                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If restoring throws, MainActivity is started with ClearTop and SingleTop. An
                // existing instance is therefore brought forward and the activities above it are
                // cleared, instead of a new copy being stacked.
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

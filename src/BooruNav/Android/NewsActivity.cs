/*
 * Shows the news screen. It colours the toolbar and system bars from the current theme and device
 * settings, takes its NewsViewModel from the shared Emvvm state using an index passed in the
 * intent, and binds the two with NewsViewModelBinder. Android lifecycle callbacks become
 * navigation events: OnResume and OnPause call the view model's navigated-to and navigated-from
 * hooks, and OnDestroy counts as back navigation, which drops the view model from the shared stack
 * before the binder is disposed. Most actions wait on IsBound, which is true only after binding in
 * OnCreate and until teardown in OnDestroy.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using Java.IO;
using Microsoft.Maui.ApplicationModel;
using BooruNav.Android.Binders;
using BooruNav.Android.PlatformUtils;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using IOException = Java.IO.IOException;
using Log = Android.Util.Log;
using View = Android.Views.View;
using BooruNav.Helpers;
using Android.Views;
using AndroidX.AppCompat.Widget;
using DalbeNia.Common.Helpers;
using Android.Graphics.Drawables;
using Android.OS;
using AView = Android.Views.View;
using Android.Graphics;
using DalbeNia.Common.Helpers;
using BooruNav.Android.PlatformEvents;
using DalbeNia.Emvvm;
using AndroidX.AppCompat.App;
using BooruNav.Android.Binders;
using BooruNav.Android.PlatformUtils;
using BooruNav.ViewModels;
using BooruNav.Services;

namespace BooruNav.Android;

/// <summary>
/// The listed configuration changes are sent to OnConfigurationChanged, so rotating or resizing
/// keeps this activity and its binding alive instead of recreating them.
/// </summary>
[Activity(Label = "News", Theme = "@style/Theme.AppCompat.NoActionBar", ResizeableActivity = true,
    StateNotNeeded = true, ConfigurationChanges =
        ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenLayout |
        ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize)]
[Register("com.dalbenia.BooruNav.Android.NewsActivity")]
public class NewsActivity : AppCompatActivity
{
    private NewsViewModel ViewModel;

    private NewsViewModelBinder ViewModelBinder;

    /// <summary>
    /// Set only when OnCreate hands off to an app restart, so OnResume does not navigate into a
    /// screen that was never bound.
    /// </summary>
    private bool IsDestroying;

    /// <summary>
    /// The binder is created only after ViewModel is assigned, so this is false during the early
    /// part of OnCreate, on the restart path, and after OnDestroy clears ViewModel.
    /// </summary>
    private bool IsBound => this.ViewModel != null && this.ViewModelBinder != null;

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        this.SetContentView(Resource.Layout.activity_news);
        var backgroundImageView = this.FindViewById<View>(Resource.Id.background);
        backgroundImageView.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

        Toolbar toolbar = this.FindViewById<Toolbar>(Resource.Id.settings_toolbar);
        toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
        this.SetSupportActionBar(toolbar);

        // The status bar gets the menu bar colour blended toward opaque black by the theme's
        // status-bar factor, so it is darker than the toolbar.
        if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
        {
            this.Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
            this.Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            this.Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
        }

        if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
        {
            this.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
        }
        else
        {
            // Without the coloured-navigation setting, the navigation bar follows the page
            // background, blended toward the theme's black instead.
            this.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor,
                ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
        }

        // On API 24 and later the arrow appears when the setting is on or the window is in
        // multi-window mode. Below 24 the arrow is set only when the setting forces it.
        if (State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true ||
            (int)Build.VERSION.SdkInt >= 24)
            this.SupportActionBar?.SetDisplayHomeAsUpEnabled(
                State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true || this.IsInMultiWindowMode);

        // A restart leaves this activity unbound: it is finished before any view model is fetched.
        if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
        {
            IsDestroying = true;

            LifecycleHelper.RestartApp(this, ApplicationContext);
            this.Finish();
            return;
        }

        // The view model is looked up by the integer stored under "__vmr" (-1 when the extra is
        // missing). OnNavigatedTo stores it only for Activation events. Its OnNavigatedTo hook
        // does not run here because the binder does not exist yet.
        OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<NewsViewModel>(
            this.Intent.GetIntExtra("__vmr", -1))));
        // Passing null skips the base call. The back-arrow refresh inside also needs IsBound,
        // which becomes true only once the binder below is set.
        this.OnConfigurationChanged(null);

        this.ViewModelBinder = new NewsViewModelBinder();
        this.ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
    }

    public override bool OnCreateOptionsMenu(IMenu menu)
    {
        if (!this.IsBound)
            return false;

        this.MenuInflater.Inflate(Resource.Menu.news_toolbar_menu, menu);

        return true;
    }

    public override void OnConfigurationChanged(Configuration newConfig)
    {
        // A null argument marks an internal call from OnCreate, not a real configuration change.
        if (newConfig != null)
            base.OnConfigurationChanged(newConfig);

        if (!this.IsBound)
            return;

        if (State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true ||
            (int)Build.VERSION.SdkInt >= 24)
            this.SupportActionBar?.SetDisplayHomeAsUpEnabled(
                State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true || this.IsInMultiWindowMode);
    }

    private void OnNavigatedTo(NavigationEventArgs e)
    {
        DalbeNia.Emvvm.State.NotifyNavigationCompleted();

        // Resume events use Back mode and keep the current view model. Only activation replaces
        // it.
        if (e.NavigationMode == NavigationMode.Activation)
            this.ViewModel = (NewsViewModel)e.Parameter;

        if (!this.IsBound)
            return;

        this.ViewModel.OnNavigatedTo();
    }

    private void OnNavigatedFrom(NavigationEventArgs e)
    {
        if (!this.IsBound)
            return;

        this.ViewModel.OnNavigatedFrom();

        // Back mode comes from OnDestroy. Pause uses Forward, so the view model stays on the
        // shared stack while the activity is paused.
        if (e.NavigationMode == NavigationMode.Back)
        {
            DalbeNia.Emvvm.State.RemoveFromStack(this.ViewModel);
            this.ViewModel = null!;
        }
    }

    protected override void OnPause()
    {
        base.OnPause();
        this.OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
    }

    protected override void OnResume()
    {
        base.OnResume();

        // The restart path already finished this activity, so lazy-initialization and navigation
        // setup are skipped.
        if (this.IsDestroying)
            return;

        LifecycleHelper.DisableLazyInitialization();

        this.OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
    }

    protected override void OnDestroy()
    {
        // This runs before the binder is disposed, so IsBound is still true and the view model
        // gets its navigated-from call and is removed from the stack.
        OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
        GCHelper.DisposeAndSetNull(ref this.ViewModelBinder!);

        base.OnDestroy();
    }

    public override void OnBackPressed()
    {
        // Marks the news as read, passing false, only when a view model is bound.
        if (this.IsBound)
            State.NewsManager.MarkAsRead(false);

        base.OnBackPressed();
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        if (this.IsBound)
            switch (item.ItemId)
            {
                case Resource.Id.action_patreon:
                    // The open call is not awaited, so the handler returns true straight away
                    // while the browser launches.
                    Browser.OpenAsync("https://patreon.com/examplestudio").ConfigureAwait(false);
                    return true;

                case Resource.Id.action_website:
                    Browser.OpenAsync("https://studio.example/booru-nav").ConfigureAwait(false);
                    return true;
            }

        // Home and the toolbar back button work even when unbound, and both go through
        // OnBackPressed so the read-marking runs.
        switch (item.ItemId)
        {
            case global::Android.Resource.Id.Home:
            case Resource.Id.settings_back_btn:
                this.OnBackPressed();
                return true;
        }

        return base.OnOptionsItemSelected(item);
    }

    protected override void OnRestoreInstanceState(Bundle savedInstanceState)
    {
        try
        {
            State.IsInRestoreProcess = true;
            base.OnRestoreInstanceState(savedInstanceState);
        }
        catch (Exception)
        {
            // If restoring saved state throws, the user is sent to MainActivity. ClearTop,
            // SingleTop and NewTask reuse an existing instance where there is one, instead of
            // stacking a new one.
            var i = new Intent(this, typeof(MainActivity));
            i.AddFlags(ActivityFlags.ClearTop);
            i.AddFlags(ActivityFlags.SingleTop);
            i.AddFlags(ActivityFlags.NewTask);
            this.StartActivity(i);
        }
    }
}

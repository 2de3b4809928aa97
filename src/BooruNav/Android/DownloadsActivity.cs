/*
 * Hosts the downloads screen for a DownloadsViewModel, with the same theming, restart check and
 * pause/resume navigation notices as the other activities. Setup is deferred to
 * InitializeViewIfRequired, which LifecycleHelper can postpone. When it proceeds, it fetches the
 * view model under the intent's "__vmr" extra and, unless called for disposal, binds it with a
 * DownloadsViewModelBinder. IsInitialized ensures this happens at most once per instance. The menu
 * offers a cancel-all command and back navigation.
 */
using System;

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Graphics;

using DalbeNia.Common.Helpers;

using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Services;
using BooruNav.ViewModels;

namespace BooruNav.Android
{
	/// <summary>
	/// Listed configuration changes reach OnConfigurationChanged rather than recreating the
	/// activity, so the bound view model persists across rotation and resizing.
	/// </summary>
	[Activity(Label = "Downloads", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, StateNotNeeded = true)]
	[Register("com.dalbenia.BooruNav.Android.DownloadsActivity")]
	public class DownloadsActivity : AppCompatActivity
	{
		private DownloadsViewModel? ViewModel;
		private DownloadsViewModelBinder? ViewModelBinder;
		private bool IsDestroying = false;
		private bool IsInitialized = false;

		private bool IsBound => ViewModel != null && ViewModelBinder != null;

		protected override void OnCreate(Bundle? savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.Downloads);
			FindViewById<View>(Resource.Id.boruProfileRootView)!.SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

			var toolbar = FindViewById<Toolbar>(Resource.Id.borupRVToolbar);
			toolbar!.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
			SetSupportActionBar(toolbar);

			if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
			{
				Window!.ClearFlags(WindowManagerFlags.TranslucentStatus);
				Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
				Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
			}

			if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
				Window!.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
			else Window!.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));

			if (State.SettingsSet != null)
			{
				if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow ||
					(int)Build.VERSION.SdkInt >= 24)
				{
					SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
				}
			}

			// A restart aborts setup, and IsDestroying keeps both InitializeViewIfRequired and
			// OnResume from doing further work on this instance.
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
		/// Proceeds only if the instance is not being destroyed, has not been set up yet, and
		/// LifecycleHelper says setup is needed for this view model state.
		/// </summary>
		private void InitializeViewIfRequired(bool forDisposal = false)
		{
			if ((!IsDestroying) &&
				(!IsInitialized) &&
				LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
			{
				// A lazy deferral returns without setting IsInitialized, so the next call from
				// OnResume tries again.
				if (LifecycleHelper.IsLazyInitialization(this, forDisposal))
				{
					return;
				}

				// Reads the "__vmr" int extra, or -1 when it is absent. Because the binder is
				// created after this, IsBound is still false, and the view model is only stored
				// here.
				OnNavigatedTo(new NavigationEventArgs(State.GetExtra<DownloadsViewModel>(Intent.GetIntExtra("__vmr", -1))));

				// When called for disposal, only the view model lookup happens and no binder is
				// created, yet the instance is still marked initialized.
				if (forDisposal == false)
				{
					OnConfigurationChanged(null);
					ViewModelBinder = new DownloadsViewModelBinder();
					ViewModelBinder.BindTo(this, ApplicationContext, ViewModel!);
				}

				IsInitialized = true;
			}
		}

		public override bool OnCreateOptionsMenu(IMenu? menu)
		{
			if (!IsBound)
				return false;

			MenuInflater!.Inflate(Resource.Menu.downloads_menu, menu);

			return true;
		}

		public override void OnConfigurationChanged(Configuration? newConfig)
		{
			// Null comes from setup code that only wants the back arrow reapplied, so the base
			// handler is skipped.
			if (newConfig != null)
				base.OnConfigurationChanged(newConfig);

			if (!IsBound)
				return;

			if (State.SettingsSet != null)
			{
				// IsInMultiWindowMode exists from API 24, hence the version check; the arrow shows
				// when the setting is on or the window is in multi-window mode.
				if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow ||
					(int)Build.VERSION.SdkInt >= 24)
				{
					SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
				}
			}
		}

		private void OnNavigatedTo(NavigationEventArgs e)
		{
			State.NotifyNavigationCompleted();
			// Only activation supplies a view model; the Back notice from OnResume keeps the
			// current one.
			if (e.NavigationMode == NavigationMode.Activation)
			{
				ViewModel = (DownloadsViewModel)e.Parameter!;
			}
			if (!IsBound)
				return;
			ViewModel!.OnNavigatedTo();
		}

		private void OnNavigatedFrom(NavigationEventArgs e)
		{
			if (!IsBound)
				return;
			ViewModel!.OnNavigatedFrom();

			// A Back notice, sent from OnDestroy, removes the view model from State's stack and
			// clears it, which turns IsBound false.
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
				return;

			// Completing any deferred setup first lets the following notice reach a bound view
			// model.
			InitializeViewIfRequired();
			OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
		}

		protected override void OnDestroy()
		{
			// Runs setup in disposal mode before the Back notice, so a view model can still be
			// resolved for an instance whose setup was deferred.
			InitializeViewIfRequired(true);
			OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
			GCHelper.DisposeAndSetNull(ref ViewModelBinder);
			base.OnDestroy();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			_ = this.IsBound;

			var id = item.ItemId;

			switch (id)
			{
				case Resource.Id.action_downloads_cancel_all:
					// The CanExecute check guards the call, and the item is reported handled
					// whether or not the command ran.
					if (ViewModel!.CancelAllDownloadsWithErrorCommand.CanExecute(null))
					{
						ViewModel!.CancelAllDownloadsWithErrorCommand.Execute(null);
					}
					return true;
				case global::Android.Resource.Id.Home:
				case Resource.Id.action_downloads_back:
					OnBackPressed();
					return true;
				default:
					return base.OnOptionsItemSelected(item);
			}
		}

		protected override void OnRestoreInstanceState(Bundle? savedInstanceState)
		{
			try
			{
				// The flag is set before the base restore. A failed restore restarts at
				// MainActivity, whose flags reuse an existing instance and clear the activities
				// above it.
				State.IsInRestoreProcess = true;
				base.OnRestoreInstanceState(savedInstanceState);
			}
			catch (Exception)
			{
				Intent intent = new Intent(this, typeof(MainActivity));
				intent.AddFlags(ActivityFlags.ClearTop);
				intent.AddFlags(ActivityFlags.SingleTop);
				intent.AddFlags(ActivityFlags.NewTask);
				StartActivity(intent);
			}
		}
	}
}

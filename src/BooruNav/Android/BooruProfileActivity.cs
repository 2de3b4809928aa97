/*
 * Hosts the BooruProfileViewModel screen. OnCreate colours the toolbar and system bars from
 * ThemeManager and State's device settings. It then fetches the view model that State keeps under
 * the intent's "__vmr" extra and binds it with a BooruProfileViewModelBinder. IsBound, meaning
 * both are present, gates the menu, configuration and navigation callbacks. OnPause and OnResume
 * become forward and back navigation notices to the view model, while OnDestroy removes the view
 * model from State's stack and disposes the binder.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;

using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Base;

using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Services;
using BooruNav.ViewModels;

namespace BooruNav.Android
{
	/// <summary>
	/// ConfigurationChanges routes rotation and resizing to OnConfigurationChanged instead of
	/// recreating the activity, so the same view model and binder survive those changes.
	/// </summary>
	[Activity(Label = "Add new profile", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, StateNotNeeded = true)]
	[Register("com.dalbenia.BooruNav.Android.BooruProfileActivity")]
	public class BooruProfileActivity : AppCompatActivity
	{
		private BooruProfileViewModel? ViewModel;
		private BooruProfileViewModelBinder? ViewModelBinder;
		private bool IsDestroying = false;
		private bool IsInitialized = false;

		private bool IsBound => ViewModel != null && ViewModelBinder != null;

		protected override void OnCreate(Bundle? savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.BooruProfile);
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
				// IsInMultiWindowMode needs API 24, so it is read only when the setting is off on
				// API 24 or later. For example, with the setting off, API 23 leaves the arrow
				// untouched, while API 26 shows it only in multi-window mode.
				if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow ||
					(int)Build.VERSION.SdkInt >= 24)
				{
					SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
				}
			}

			// Setup stops here on a restart, and IsDestroying makes OnResume skip navigation for
			// this instance.
			if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
			{
				IsDestroying = true;
				LifecycleHelper.RestartApp(this, ApplicationContext);
				Finish();
				return;
			}

			// Reads the "__vmr" int extra, or -1 when it is absent. The binder does not exist yet,
			// so this only stores the view model, and its own OnNavigatedTo first runs from
			// OnResume.
			OnNavigatedTo(new NavigationEventArgs(State.GetExtra<BooruProfileViewModel>(Intent.GetIntExtra("__vmr", -1))));
			OnConfigurationChanged(null);

			ViewModelBinder = new BooruProfileViewModelBinder();
			ViewModelBinder.BindTo(this, ApplicationContext, ViewModel!);

			Title = ViewModel!.Title;
		}

		public override bool OnCreateOptionsMenu(IMenu? menu)
		{
			if (!IsBound)
				return false;

			MenuInflater!.Inflate(Resource.Menu.booru_profile_menu, menu);
			// Hands the save item to the binder, and EnforceUpdate has the binder refresh its
			// bound state at once instead of waiting for a change.
			ViewModelBinder!.ActionSave = menu!.FindItem(Resource.Id.action_profile_save)!;
			ViewModelBinder!.EnforceUpdate();
			return true;
		}

		public override void OnConfigurationChanged(Configuration? newConfig)
		{
			if (newConfig != null)
				base.OnConfigurationChanged(newConfig);

			if (!IsBound)
				return;

			if (State.SettingsSet != null)
			{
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
			if (e.NavigationMode == NavigationMode.Activation)
			{
				ViewModel = (BooruProfileViewModel)e.Parameter!;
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

			// Forward, from OnPause, only notifies the view model. Back, from OnDestroy, also
			// removes it from State's stack and clears it, so IsBound is false from then on.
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

			LifecycleHelper.DisableLazyInitialization();
			OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
		}

		protected override void OnDestroy()
		{
			OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
			GCHelper.DisposeAndSetNull(ref ViewModelBinder);
			base.OnDestroy();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (IsBound)
			{
				var idWatch = item.ItemId;

				if (idWatch == Resource.Id.action_profile_save)
				{
					// The tap is consumed even when the command cannot run, but the screen closes
					// only after the save executed.
					if (ViewModel!.SaveProfileCommand.CanExecute(null))
					{
						ViewModel!.SaveProfileCommand.Execute(null);
						OnBackPressed();
					}
					return true;
				}
			}

			var id = item.ItemId;

			if (id == global::Android.Resource.Id.Home ||
				id == Resource.Id.action_profile_back)
			{
				OnBackPressed();
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		protected override void OnRestoreInstanceState(Bundle? savedInstanceState)
		{
			try
			{
				// The flag is set before the base restore. If restoring throws, MainActivity is
				// started with ClearTop, SingleTop and NewTask, which reuses an existing instance
				// and drops the activities above it.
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

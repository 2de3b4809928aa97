/*
 * Android application entry point. At startup it registers a table that pairs each saved
 * view-model key with a view-model type and a NavigateToView routine, then calls
 * NotifyStartInProgress on the Emvvm state. Each routine calls TryActivateAndAddToStack with two
 * callbacks. One builds an intent that carries the view model under "__vmr" and starts the
 * matching activity. The other activates the view model against a navigation context built from
 * State.ApplicationEngine's restoring engine. The class also listens to its own activities'
 * lifecycle to set or clear the secure window flag and to keep the engine running.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;

namespace BooruNav.Android
{
	/// <summary>
	/// Registered under a fixed Java name so the Android runtime can create this class as the
	/// process's Application.
	/// </summary>
	[Application(
		Debuggable = false,
		ResizeableActivity = true,
		LargeHeap = false)]
	[Register("com.dalbenia.BooruNav.Android.MainApplication")]
	public class MainApplication : Application, Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// .NET for Android needs this handle-and-ownership constructor to wrap the Java-created
		/// instance. The two discarded reads touch the MAUI Platform members during construction,
		/// before any OnCreate code runs.
		/// </summary>
		public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
			_ = Microsoft.Maui.ApplicationModel.Platform.AppContext;
			_ = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
		}

		public override void OnCreate()
		{
			base.OnCreate();

			// Passing this routes every activity's lifecycle events to the handlers below.
			// OnTerminate undoes it.
			RegisterActivityLifecycleCallbacks(this);
			// Each entry's action receives the current activity as Frame, the view model to show,
			// and whether animations are used when restoring.
			ViewModelManager.SetupMappings(new Dictionary<string, ViewModelMapping>
			{
				{
					"m", new ViewModelMapping()
					{
						ViewModelType = typeof(ViewModels.MainViewModel),
						NavigateToView = new Action<Activity, ObservableViewModel, bool>((Frame, ViewModel, UseAnimationsOnRestore) => {
							// For the main view, ClearTop with SingleTop reuses an existing
							// MainActivity and closes the activities above it instead of stacking
							// a new copy. Its activation starts a fresh NavigationContext over the
							// restoring engine and stores it in RestoringNavigationContext. Later
							// restores clone that stored context.
							DalbeNia.Emvvm.State.TryActivateAndAddToStack(
								(ViewModels.MainViewModel)ViewModel,
								(newViewModel) =>
								{
									var intent = new Intent(Frame.ApplicationContext, typeof(MainActivity));
									intent.AddFlags(ActivityFlags.ClearTop);
									intent.AddFlags(ActivityFlags.SingleTop);

									// The NoAnimation flag is added only when the caller does not
									// want animations on restore. Every mapping applies this same
									// rule.
									if (!UseAnimationsOnRestore)
										intent.AddFlags(ActivityFlags.NoAnimation);

									// The value MakeExtra builds from the activated view model
									// travels in the intent under "__vmr".
									intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
									Frame.StartActivity(intent);
									return true;
								},
								null,
								(newViewModel, onSuccess, onFail) => newViewModel
									.Activate(
										State.ApplicationEngine.RestoringNavigationContext = new Models.NavigationContext()
										{
											Engine = State.ApplicationEngine.RestoringNavigationEngine
										},
										false,
										false,
										onSuccess,
										onFail));
						})
					}
				},
				{
					"st", new ViewModelMapping()
					{
						ViewModelType = typeof(ViewModels.SetTagsViewModel),
						NavigateToView = new Action<Activity, ObservableViewModel, bool>((Frame, ViewModel, UseAnimationsOnRestore) => {
							// Without ClearTop, this activity opens on top of the current stack.
							// Activation clones the current restoring context unchanged and stores
							// the clone back as the new restoring context.
							DalbeNia.Emvvm.State.TryActivateAndAddToStack(
								(ViewModels.SetTagsViewModel)ViewModel,
								(newViewModel) =>
								{
									var intent = new Intent(Frame.ApplicationContext, typeof(SetTagsActivity));

									if (!UseAnimationsOnRestore)
										intent.AddFlags(ActivityFlags.NoAnimation);

									intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
									Frame.StartActivity(intent);
									return true;
								},
								null,
								(newViewModel, onSuccess, onFail) => newViewModel
									.Activate(
										State.ApplicationEngine.RestoringNavigationContext =
										State.ApplicationEngine.RestoringNavigationContext
											.Clone(),
										onSuccess,
										onFail));
						})
					}
				},
				{
					"p", new ViewModelMapping()
					{
						ViewModelType = typeof(ViewModels.PostViewModel),
						NavigateToView = new Action<Activity, ObservableViewModel, bool>((Frame, ViewModel, UseAnimationsOnRestore) => {
							// The clone's selected item is the restoring engine's item at the view
							// model's SelectedIndex. ElementAtOrDefault yields the default value,
							// not an exception, when the index is out of range. For example, index
							// 7 with 5 items, or a negative index, gives no item.
							DalbeNia.Emvvm.State.TryActivateAndAddToStack(
								(ViewModels.PostViewModel)ViewModel,
								(newViewModel) =>
								{
									var intent = new Intent(Frame.ApplicationContext, typeof(PostActivity));

									if (!UseAnimationsOnRestore)
										intent.AddFlags(ActivityFlags.NoAnimation);

									intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
									Frame.StartActivity(intent);
									return true;
								},
								null,
								(newViewModel, onSuccess, onFail) => newViewModel
									.Activate(
										State.ApplicationEngine.RestoringNavigationContext =
										State.ApplicationEngine.RestoringNavigationContext
											.Clone(
												selectedItem:
												State.ApplicationEngine.RestoringNavigationEngine.Items.ElementAtOrDefault(newViewModel.SelectedIndex)),
										onSuccess,
										onFail));
						})
					}
				},
				{
					"vt", new ViewModelMapping()
					{
						ViewModelType = typeof(ViewModels.ViewTagsViewModel),
						NavigateToView = new Action<Activity, ObservableViewModel, bool>((Frame, ViewModel, UseAnimationsOnRestore) => {
							// Activation works the same way as for the post view: clone the
							// context with the item at SelectedIndex selected.
							DalbeNia.Emvvm.State.TryActivateAndAddToStack(
								(ViewModels.ViewTagsViewModel)ViewModel,
								(newViewModel) =>
								{
									var intent = new Intent(Frame.ApplicationContext, typeof(ViewTagsActivity));

									if (!UseAnimationsOnRestore)
										intent.AddFlags(ActivityFlags.NoAnimation);

									intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
									Frame.StartActivity(intent);
									return true;
								},
								null,
								(newViewModel, onSuccess, onFail) => newViewModel
									.Activate(
										State.ApplicationEngine.RestoringNavigationContext =
										State.ApplicationEngine.RestoringNavigationContext
											.Clone(
												selectedItem:
												State.ApplicationEngine.RestoringNavigationEngine.Items.ElementAtOrDefault(newViewModel.SelectedIndex)),
										onSuccess,
										onFail));
						})
					}
				},
				{
					"icr", new ViewModelMapping()
					{
						ViewModelType = typeof(ViewModels.InappropriateContentReportViewModel),
						NavigateToView = new Action<Activity, ObservableViewModel, bool>((Frame, ViewModel, UseAnimationsOnRestore) => {
							// Activation works like the post view's, and also passes the device id
							// read through this application's ContentResolver.
							DalbeNia.Emvvm.State.TryActivateAndAddToStack(
								(ViewModels.InappropriateContentReportViewModel)ViewModel,
								(newViewModel) =>
								{
									var intent = new Intent(Frame.ApplicationContext, typeof(InappropriateContentReportActivity));

									if (!UseAnimationsOnRestore)
										intent.AddFlags(ActivityFlags.NoAnimation);

									intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
									Frame.StartActivity(intent);
									return true;
								},
								null,
								(newViewModel, onSuccess, onFail) => newViewModel
									.Activate(
										State.ApplicationEngine.RestoringNavigationContext =
										State.ApplicationEngine.RestoringNavigationContext
											.Clone(
												selectedItem:
												State.ApplicationEngine.RestoringNavigationEngine.Items.ElementAtOrDefault(newViewModel.SelectedIndex)),
										State.AppInfo.GetDeviceId(ContentResolver),
										onSuccess,
										onFail));
						})
					}
				},
				{
					"d", new ViewModelMapping()
					{
						ViewModelType = typeof(ViewModels.DownloadsViewModel),
						NavigateToView = new Action<Activity, ObservableViewModel, bool>((Frame, ViewModel, UseAnimationsOnRestore) => {
							// Activation builds a new context instead of cloning. Its engine is
							// the restoring engine with its items overridden by the download
							// items, and the same list is set as the context items.
							DalbeNia.Emvvm.State.TryActivateAndAddToStack(
								(ViewModels.DownloadsViewModel)ViewModel,
								(newViewModel) =>
								{
									var intent = new Intent(Frame.ApplicationContext, typeof(DownloadsActivity));

									if (!UseAnimationsOnRestore)
										intent.AddFlags(ActivityFlags.NoAnimation);

									intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
									Frame.StartActivity(intent);
									return true;
								},
								null,
								(newViewModel, onSuccess, onFail) => newViewModel
									.Activate(
										State.ApplicationEngine.RestoringNavigationContext =
										new Models.NavigationContext()
										{
											Engine = State.ApplicationEngine.RestoringNavigationEngine
												.ItemsOverride(Services.DownloadManager.DownloadsSummary.DownloadsItems),
											ContextItems = Services.DownloadManager.DownloadsSummary.DownloadsItems
										},
										onSuccess,
										onFail));
						})
					}
				},
			});

			// Called only after all mappings are registered.
			DalbeNia.Emvvm.State.NotifyStartInProgress();
		}

		public override void OnTerminate()
		{
			base.OnTerminate();
			// Stops the lifecycle callbacks registered in OnCreate.
			UnregisterActivityLifecycleCallbacks(this);
		}

		/// <summary>
		/// The handlers with empty bodies exist only to satisfy IActivityLifecycleCallbacks.
		/// </summary>
		public void OnActivityCreated(Activity activity, Bundle? savedInstanceState)
		{
		}

		public void OnActivityDestroyed(Activity activity)
		{
		}

		public void OnActivityPaused(Activity activity)
		{
			// The "!= false" test adds the flag whenever the setting is true, or whenever
			// SettingsSet, DeviceSettings or the value is null. Only an explicit false skips it.
			// Android's secure flag keeps window content out of screenshots and the recent-apps
			// preview.
			if (State.SettingsSet?.DeviceSettings?.PreventWindowLeaks != false)
				activity.Window.AddFlags(global::Android.Views.WindowManagerFlags.Secure);
		}

		public void OnActivityResumed(Activity activity)
		{
			// The null-conditional skips this call when no engine exists yet.
			State.ApplicationEngine?.EnsureRunning();

			// Clears the secure flag again on resume, under the same null-tolerant test as on
			// pause, so the flag is only set while the activity is paused.
			if (State.SettingsSet?.DeviceSettings?.PreventWindowLeaks != false)
				activity.Window.ClearFlags(global::Android.Views.WindowManagerFlags.Secure);
		}

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
		{
		}

		public void OnActivityStarted(Activity activity)
		{
		}

		public void OnActivityStopped(Activity activity)
		{
		}
	}
}

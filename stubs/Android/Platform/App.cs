// Stands in for Android.App of the Android platform: activities, the application, system managers.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using System.Reflection;

namespace Android.App
{
	/// <summary>A screen. The host drives its lifecycle; it keeps its content view and options menu.</summary>
	public class Activity : ContextThemeWrapper
	{
		/// <summary>
		/// Imitates Android activities, the application object, dialogs and two system managers.
		/// Lifecycle steps, finishing, menus, dialogs and records are all routed through Host.
		/// </summary>
		Window _window;
		string _title;
		internal ViewGroup Content;
		internal Menu OptionsMenu;
		internal bool MenuShown;
		internal LifeState State;
		internal bool Finishing;

		public Activity() { }
		public Activity(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

		/// <summary>The intent that started (or last reached) this activity.</summary>
		public virtual Intent Intent { get; set; }
		public virtual Window Window => _window ??= new Window(this);
		public virtual IWindowManager WindowManager => Android.Views.WindowManager.Instance;
		public virtual MenuInflater MenuInflater => new MenuInflater(this);
		public virtual LayoutInflater LayoutInflater => new LayoutInflater(this);
		public virtual Application Application => Host.Application;
		/// <summary>
		/// Always false here, unlike Android, where it is true while the activity shares the screen
		/// in multi-window mode.
		/// </summary>
		public virtual bool IsInMultiWindowMode => false;
		public virtual bool IsFinishing => Finishing || State == LifeState.Destroyed;
		public virtual string Title { get => _title ?? GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? GetType().Name; set => _title = value; }


		// The base lifecycle methods deliver the step to the application's lifecycle callbacks, as Android's do.
		protected virtual void OnCreate(Bundle savedInstanceState) => Host.Dispatch(this, LifeState.Created);
		protected virtual void OnStart() => Host.Dispatch(this, LifeState.Started);
		protected virtual void OnResume() => Host.Dispatch(this, LifeState.Resumed);
		protected virtual void OnPause() => Host.Dispatch(this, LifeState.Paused);
		protected virtual void OnStop() => Host.Dispatch(this, LifeState.Stopped);
		protected virtual void OnDestroy() => Host.Dispatch(this, LifeState.Destroyed);
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		public virtual void OnConfigurationChanged(Configuration newConfig) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		/// <summary>Back: finishes this activity, returning to the one below.</summary>
		public virtual void OnBackPressed() => Finish();
		public virtual void Finish() => Host.Finish(this);
		public virtual void FinishAfterTransition() => Finish();

		/// <summary>Rebuilds the options menu after the current UI message.</summary>
		public virtual void InvalidateOptionsMenu() { MenuShown = false; Host.Post(() => Host.EnsureMenu(this)); }

		/// <summary>Runs at once on the UI thread, else posts to it (as Android does).</summary>
		public void RunOnUiThread(Action action) { if (Host.IsUiThread) action(); else Host.Post(action); }

		public virtual void SetContentView(int layoutResID)
		{
			if (Content != null) Host.Detach(Content);
			Content = new FrameLayout(this) { Id = global::Android.Resource.Id.Content };
			LayoutInflater.Inflate(layoutResID, Content, true);
		}

		public virtual void SetContentView(View view)
		{
			if (Content != null) Host.Detach(Content);
			Content = new FrameLayout(this) { Id = global::Android.Resource.Id.Content };
			Content.AddView(view);
		}

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public virtual View FindViewById(int id) => Content?.FindViewById(id);

		internal void Call(LifeState state, Bundle bundle = null)
		{
			switch (state)
			{
				case LifeState.Created: OnCreate(bundle); break;
				case LifeState.Started: OnStart(); break;
				// Restarted only returns, and State keeps its previous value. There is no
				// OnRestart here, whereas Android calls onRestart before onStart.
				case LifeState.Restarted: return;
				case LifeState.Resumed: OnResume(); break;
				case LifeState.Paused: OnPause(); break;
				case LifeState.Stopped: OnStop(); break;
				case LifeState.Destroyed: OnDestroy(); break;
			}
			State = state;
		}

		internal void CallNewIntent(Intent intent) => OnNewIntent(intent);
	}

	internal enum LifeState { New, Created, Started, Restarted, Resumed, Paused, Stopped, Destroyed }

	/// <summary>The process-wide application object.</summary>
	public class Application : ContextWrapper
	{
		internal readonly List<IActivityLifecycleCallbacks> Callbacks = new();

		public Application() { }
		public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

		/// <summary>The application context.</summary>
		public static Context Context => Host.Application;

		public virtual void OnCreate() { }
		public virtual void OnTerminate() { }
		public override Context ApplicationContext => this;

		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (Callbacks) Callbacks.Add(callback); }
		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (Callbacks) Callbacks.Remove(callback); }

		public interface IActivityLifecycleCallbacks : IJavaObject
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityDestroyed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityStarted(Activity activity);
			void OnActivityStopped(Activity activity);
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public ConfigChanges ConfigurationChanges { get; set; }
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public bool ResizeableActivity { get; set; }
		public bool StateNotNeeded { get; set; }
		public string Theme { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public string Name { get; set; }
		public string Icon { get; set; }
	}

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public bool Debuggable { get; set; }
		public bool LargeHeap { get; set; }
		public bool ResizeableActivity { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
	}

	/// <summary>A dialog window; shown dialogs are listed on the host until dismissed.</summary>
	public class Dialog : Java.Lang.Object
	{
		public Dialog() { Owner = Host.CurrentActivity; }
		public Dialog(Context context) { Owner = context as Activity ?? Host.CurrentActivity; }

		internal Activity Owner { get; }
		public bool IsShowing { get; private set; }
		public virtual void Show() { IsShowing = true; Host.ShowDialog(this); }
		public virtual void Dismiss() { IsShowing = false; Host.DismissDialog(this); }
		public virtual void Cancel() => Dismiss();
	}

	/// <summary>Memory figures: a 4 GB phone with half of it free.</summary>
	public class ActivityManager : Java.Lang.Object
	{
		public void GetMemoryInfo(MemoryInfo outInfo)
		{
			// These figures are fixed on every call. Android reads them from the running system.
			outInfo.TotalMem = 4L << 30;
			outInfo.AvailMem = 2L << 30;
		}

		public class MemoryInfo : Java.Lang.Object
		{
			public long AvailMem;
			public long TotalMem;
		}
	}

	/// <summary>Wallpaper changes are recorded on the host.</summary>
	public class WallpaperManager : Java.Lang.Object
	{
		public static WallpaperManager GetInstance(Context context) => new WallpaperManager();

		/// <summary>
		/// The crop hint and backup flag are ignored, and 1 is always returned. Android returns the
		/// new wallpaper's id, or 0 on failure.
		/// </summary>
		public int SetBitmap(Bitmap fullImage, Rect visibleCropHint, bool allowBackup, WallpaperManagerFlags which)
		{
			Host.Record("wallpaper", which + " " + fullImage);
			return 1;
		}
	}

	[Flags]
	public enum WallpaperManagerFlags { System = 1, Lock = 2 }
}

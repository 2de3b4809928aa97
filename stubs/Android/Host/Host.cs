// Stands in for the Android system around the app: the UI thread and its message queue, the activity stack and
// lifecycle, permissions, toasts, dialogs and other recorded system calls. Used by the device program and tests.
using System.Collections.Concurrent;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.StandIn
{
	/// <summary>The stand-in phone: one app, one UI thread, one activity stack.</summary>
	public static partial class Host
	{
		static BlockingCollection<Action> _queue = new();
		static Thread _ui;
		static int _busy, _delayed, _background;
		static bool _layoutRequested;
		static readonly List<Activity> _stack = new();
		static View _focused;

		/// <summary>The folder that holds the device's storage (files, cache, external storage).</summary>
		public static string DeviceFolder { get; set; } = Path.GetFullPath("device-data");
		public static string PackageName { get; set; } = "com.standin.app";
		public static DisplayMetrics Metrics { get; } = new();
		public static Application Application { get; private set; }
		/// <summary>The activities, bottom first.</summary>
		public static IReadOnlyList<Activity> ActivityStack { get { lock (_stack) return _stack.ToList(); } }
		/// <summary>The foreground activity (top of the stack), or null once the app has closed.</summary>
		public static Activity CurrentActivity { get { lock (_stack) return _stack.Count > 0 ? _stack[^1] : null; } }
		public static bool IsUiThread => Thread.CurrentThread == _ui;
		internal static View Focused => _focused;

		/// <summary>Toast texts, in order shown.</summary>
		public static List<string> Toasts { get; } = new();
		/// <summary>Dialogs now showing, the last on top.</summary>
		public static List<Dialog> Dialogs { get; } = new();
		/// <summary>System calls the app made: browser, share, clipboard, wallpaper, broadcast, permission, intent.</summary>
		public static List<(string Kind, string Text)> Records { get; } = new();
		/// <summary>Exceptions the app let escape on the UI thread (the app would crash on a phone).</summary>
		public static List<Exception> Errors { get; } = new();
		public static PermissionPolicy Permissions { get; } = new();
		/// <summary>Echo log lines to stderr.</summary>
		public static bool Verbose { get; set; }

		/// <summary>Starts the app: creates the application (IntPtr, JniHandleOwnership ctor), calls OnCreate, launches the activity.</summary>
		public static void Start(Type applicationType, Type launcherActivity, string deviceFolder)
		{
			DeviceFolder = Path.GetFullPath(deviceFolder ?? DeviceFolder);
			Directory.CreateDirectory(DeviceFolder);
			ResourceLoader.AppAssembly ??= launcherActivity.Assembly;
			StartUiThread();
			RunOnUi(() =>
			{
				var ctor = applicationType.GetConstructor(new[] { typeof(IntPtr), typeof(JniHandleOwnership) });
				Application = (Application)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }) : Activator.CreateInstance(applicationType));
				Application.OnCreate();
				StartActivity(new Intent(Application, launcherActivity).AddFlags(ActivityFlags.NewTask));
			});
			WaitIdle(TimeSpan.FromSeconds(10));
		}

		/// <summary>Starts the app of an assembly: the class marked [Application] and the activity marked MainLauncher.</summary>
		public static void Start(Assembly app, string deviceFolder)
		{
			Type[] types;
			try { types = app.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
			var appType = types.First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
			var launcher = types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			ResourceLoader.AppAssembly = app;
			Start(appType, launcher, deviceFolder);
		}

		/// <summary>Closes every activity and stops the UI thread; the lists are cleared.</summary>
		public static void Stop()
		{
			if (_ui == null) return;
			try { RunOnUi(FinishAllNow); } catch (Exception e) { ReportError(e); }
			_queue.CompleteAdding();
			_ui.Join(5000);
			_ui = null;
			_queue = new();
			Application = null;
			_focused = null;
			lock (Toasts) Toasts.Clear();
			lock (Dialogs) Dialogs.Clear();
			lock (Records) Records.Clear();
			lock (Errors) Errors.Clear();
			_toastsSeen = _recordsSeen = _errorsSeen = 0;
		}

		static void StartUiThread()
		{
			if (_ui != null) return;
			_ui = new Thread(Loop) { Name = "main", IsBackground = true };
			_ui.Start();
		}

		static void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new UiContext());
			foreach (var action in _queue.GetConsumingEnumerable())
			{
				try
				{
					action();
					for (int i = 0; i < 4 && _layoutRequested; i++) LayoutPass();
				}
				catch (Exception e) { ReportError(e); }
				finally { Interlocked.Decrement(ref _busy); }
			}
		}

		sealed class UiContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => RunOnUi(() => d(state));
			public override SynchronizationContext CreateCopy() => this;
		}

		/// <summary>Queues work for the UI thread.</summary>
		public static void Post(Action action)
		{
			Interlocked.Increment(ref _busy);
			try { _queue.Add(action); }
			catch (InvalidOperationException) { Interlocked.Decrement(ref _busy); }
		}

		/// <summary>Queues work for the UI thread after a delay.</summary>
		public static void PostDelayed(Action action, long delayMillis)
		{
			// Only short delays count as pending work for WaitIdle; longer ones are timers.
			var soon = delayMillis <= 1000;
			if (soon) Interlocked.Increment(ref _delayed);
			_ = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis))).ContinueWith(_ => { Post(action); if (soon) Interlocked.Decrement(ref _delayed); });
		}

		/// <summary>Runs work on a worker thread; escaping exceptions are reported.</summary>
		public static void Background(Action action)
		{
			Interlocked.Increment(ref _background);
			Task.Run(() =>
			{
				try { action(); }
				catch (Exception e) { ReportError(e); }
				finally { Interlocked.Decrement(ref _background); }
			});
		}

		/// <summary>How long RunOnUi waits for the UI thread.</summary>
		public static TimeSpan UiTimeout { get; set; } = TimeSpan.FromSeconds(30);

		/// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown here.</summary>
		public static void RunOnUi(Action action)
		{
			if (IsUiThread || _ui == null) { action(); return; }
			Exception error = null;
			var done = new ManualResetEventSlim();
			Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
			if (!done.Wait(UiTimeout)) throw new TimeoutException("the UI thread did not answer in " + UiTimeout.TotalSeconds + " s (blocked?)");
			if (error != null) throw new TargetInvocationException(error.Message, error);
		}

		public static T RunOnUi<T>(Func<T> func)
		{
			T result = default;
			RunOnUi(() => { result = func(); });
			return result;
		}

		/// <summary>Waits until the UI queue is empty, the UI thread idle, and no stand-in background work or delayed post is pending.</summary>
		public static bool WaitIdle(TimeSpan timeout)
		{
			var end = DateTime.UtcNow + timeout;
			int quiet = 0;
			while (DateTime.UtcNow < end)
			{
				if (Volatile.Read(ref _busy) == 0 && Volatile.Read(ref _delayed) == 0 && Volatile.Read(ref _background) == 0) { if (++quiet >= 3) return true; }
				else quiet = 0;
				Thread.Sleep(15);
			}
			return false;
		}

		/// <summary>Records an exception the app let escape.</summary>
		public static void ReportError(Exception e)
		{
			if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
			lock (Errors) Errors.Add(e);
			Log("E", "AndroidRuntime", e.ToString());
		}

		/// <summary>Records a system call (browser, share, clipboard, wallpaper, broadcast, permission, intent).</summary>
		public static void Record(string kind, string text)
		{
			lock (Records) Records.Add((kind, text));
			Log("I", "Host", kind + ": " + text);
		}

		public static void Log(string level, string tag, string message)
		{
			if (Verbose) Console.Error.WriteLine($"{level}/{tag}: {message}");
		}

		internal static void ShowToast(string text) { lock (Toasts) Toasts.Add(text); Log("I", "Toast", text); }
		internal static void ShowDialog(Dialog d) { lock (Dialogs) if (!Dialogs.Contains(d)) Dialogs.Add(d); }
		internal static void DismissDialog(Dialog d) { lock (Dialogs) Dialogs.Remove(d); }

		/// <summary>A folder under the device folder, created on first use.</summary>
		public static Java.IO.File Folder(string sub)
		{
			var path = Path.Combine(DeviceFolder, sub);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		/// <summary>A stable device id kept in the device folder.</summary>
		public static string AndroidId
		{
			get
			{
				var f = Path.Combine(DeviceFolder, "android_id");
				if (!File.Exists(f)) { Directory.CreateDirectory(DeviceFolder); File.WriteAllText(f, Guid.NewGuid().ToString("N")[..16]); }
				return File.ReadAllText(f).Trim();
			}
		}

		internal static void SetFocus(View view)
		{
			var old = _focused;
			if (old == view) return;
			_focused = view;
			old?.RaiseFocusChange(false);
			view?.RaiseFocusChange(true);
		}

		// ---- activities ----

		/// <summary>Starts an activity (after the current UI message) or records a system intent.</summary>
		internal static void StartActivity(Intent intent)
		{
			if (intent.Component == null)
			{
				Record(intent.Action == Intent.ActionView ? "browser" : "intent", intent.Data?.ToString() ?? intent.ToString());
				return;
			}
			Post(() => Launch(intent));
		}

		static void Launch(Intent intent)
		{
			var type = intent.Component;
			var flags = intent.Flags;
			var top = CurrentActivity;
			var singleTop = flags.HasFlag(ActivityFlags.SingleTop) || type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop;
			Activity existing;
			lock (_stack) existing = flags.HasFlag(ActivityFlags.ClearTop) ? _stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing) : null;
			if (existing == null && singleTop && top != null && top.GetType() == type && !top.IsFinishing) existing = top;
			if (existing != null)
			{
				foreach (var above in ActivityStack.SkipWhile(a => a != existing).Skip(1).Reverse()) Destroy(above);
				if (singleTop)
				{
					var wasTop = existing == CurrentActivity && existing.State == LifeState.Resumed;
					if (wasTop) existing.Call(LifeState.Paused);
					existing.CallNewIntent(intent);
					Bring(existing);
					return;
				}
				Destroy(existing);
			}
			if (flags.HasFlag(ActivityFlags.ClearTask)) foreach (var a in ActivityStack.Reverse()) Destroy(a);

			top = CurrentActivity;
			if (top != null && top.State == LifeState.Resumed) top.Call(LifeState.Paused);
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			lock (_stack) _stack.Add(activity);
			activity.Call(LifeState.Created);
			activity.Call(LifeState.Started);
			activity.Call(LifeState.Resumed);
			Post(() => EnsureMenu(activity));
			if (top != null && !top.IsFinishing)
			{
				top.Call(LifeState.Stopped);
				if (top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true || flags.HasFlag(ActivityFlags.NoHistory)) Destroy(top);
			}
		}

		/// <summary>Restarts (if stopped) and resumes an activity.</summary>
		static void Bring(Activity a)
		{
			if (a.State == LifeState.Stopped) { a.Call(LifeState.Restarted); a.Call(LifeState.Started); }
			if (a.State != LifeState.Resumed) a.Call(LifeState.Resumed);
			Post(() => EnsureMenu(a));
		}

		/// <summary>Finishes an activity after the current UI message; the one below comes back.</summary>
		internal static void Finish(Activity a)
		{
			if (a.IsFinishing) return;
			a.Finishing = true;
			Post(() =>
			{
				var wasTop = a == CurrentActivity;
				if (wasTop && a.State == LifeState.Resumed) a.Call(LifeState.Paused);
				lock (_stack) _stack.Remove(a);
				var below = wasTop ? CurrentActivity : null;
				if (below != null)
				{
					Bring(below);
				}
				Destroy(a);
				if (wasTop && below == null) Log("I", "Host", "app closed (no activity left)");
			});
		}

		static void FinishAllNow() { foreach (var a in ActivityStack.Reverse()) Destroy(a); }

		/// <summary>Pauses, stops and destroys an activity and takes it off the stack.</summary>
		static void Destroy(Activity a)
		{
			if (a.State == LifeState.Destroyed) return;
			if (a.State == LifeState.Resumed) a.Call(LifeState.Paused);
			if (a.State is LifeState.Paused or LifeState.Started or LifeState.Created) a.Call(LifeState.Stopped);
			a.Call(LifeState.Destroyed);
			lock (_stack) _stack.Remove(a);
			if (a.Content != null) Detach(a.Content);
			lock (Dialogs) Dialogs.RemoveAll(d => d.Owner == a);
		}

		/// <summary>Creates the options menu if the activity has not shown one yet.</summary>
		internal static void EnsureMenu(Activity a)
		{
			if (a.MenuShown || a.State != LifeState.Resumed) return;
			var menu = new Menu(a);
			a.OptionsMenu = menu;
			try { if (a.OnCreateOptionsMenu(menu)) a.MenuShown = true; }
			catch (Exception e) { ReportError(e); }
		}

		/// <summary>Delivers an activity lifecycle step to the application's registered callbacks.</summary>
		internal static void Dispatch(Activity a, LifeState state)
		{
			var app = Application;
			if (app == null) return;
			Application.IActivityLifecycleCallbacks[] cbs;
			lock (app.Callbacks) cbs = app.Callbacks.ToArray();
			foreach (var c in cbs)
				switch (state)
				{
					case LifeState.Created: c.OnActivityCreated(a, null); break;
					case LifeState.Started: c.OnActivityStarted(a); break;
					case LifeState.Resumed: c.OnActivityResumed(a); break;
					case LifeState.Paused: c.OnActivityPaused(a); break;
					case LifeState.Stopped: c.OnActivityStopped(a); break;
					case LifeState.Destroyed: c.OnActivityDestroyed(a); break;
				}
		}

		// ---- views ----

		internal static bool IsWindowRoot(ViewGroup g) { lock (_stack) return _stack.Any(a => a.Content == g); }

		/// <summary>A view left the window: it (or a descendant) no longer holds focus.</summary>
		internal static void Detach(View v)
		{
			if (_focused != null && Walk(v).Contains(_focused)) _focused = null;
		}

		/// <summary>A view and all its descendants, depth-first.</summary>
		public static IEnumerable<View> Walk(View v)
		{
			yield return v;
			if (v is ViewGroup g) foreach (var c in g.Children.ToArray()) foreach (var d in Walk(c)) yield return d;
		}

		/// <summary>Asks for a layout pass after the current UI message (off the UI thread, one is queued).</summary>
		internal static void RequestLayout()
		{
			if (_layoutRequested) return;
			_layoutRequested = true;
			if (!IsUiThread && _ui != null) Post(() => { });
		}

		/// <summary>Sizes the foreground activity's views, lets them lay out (adapters bind here), then runs pre-draw listeners.</summary>
		static void LayoutPass()
		{
			_layoutRequested = false;
			var a = CurrentActivity;
			if (a?.Content == null) return;
			Layout.Measure(a.Content, Metrics.WidthPixels, Metrics.HeightPixels);
			a.Content.ViewTreeObserver.Draw();
		}

		/// <summary>Answers permission requests: granted unless a test or the device says otherwise.</summary>
		public sealed class PermissionPolicy
		{
			readonly HashSet<string> _granted = new();
			/// <summary>Whether requests are granted.</summary>
			public bool Grant { get; set; } = true;
			public bool IsGranted(string permission) { lock (_granted) return _granted.Contains(permission) || File.Exists(GrantsFile) && File.ReadLines(GrantsFile).Contains(permission); }
			// Grants are kept in the device folder, as a phone keeps them across the app's starts.
			static string GrantsFile => Path.Combine(DeviceFolder, "granted-permissions");

			internal void Request(Activity activity, string[] permissions, int requestCode)
			{
				Record("permission", string.Join(",", permissions) + (Grant ? " granted" : " denied"));
				if (Grant) lock (_granted) { _granted.UnionWith(permissions); File.WriteAllLines(GrantsFile, _granted); }
				var results = permissions.Select(p => IsGranted(p) ? Content.PM.Permission.Granted : Content.PM.Permission.Denied).ToArray();
				Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
			}
		}
	}
}

// Stands in for Android.Content (Context, Intent, ...) and Android.Content.PM / Android.Content.Res of the Android platform.
using Android.App;
using Android.Graphics;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Content
{
	/// <summary>Access to the app's environment; every context here shares the one host.</summary>
	public abstract class Context : Java.Lang.Object
	{
		public const string ActivityService = "activity";
		public const string InputMethodService = "input_method";
		public const string LayoutInflaterService = "layout_inflater";

		protected Context() { }
		protected Context(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

		public virtual Context ApplicationContext => Host.Application ?? this;
		public virtual ContentResolver ContentResolver { get; } = new ContentResolver();
		public virtual Res.Resources Resources => Res.Resources.Instance;
		public virtual string PackageName => Host.PackageName;
		public virtual Java.IO.File FilesDir => Host.Folder("files");
		public virtual Java.IO.File CacheDir => Host.Folder("cache");
		public virtual Java.IO.File GetExternalFilesDir(string type) => Host.Folder("external/Android/data/" + PackageName + "/files" + (type == null ? "" : "/" + type));

		/// <summary>The system services the app asks for.</summary>
		public virtual Java.Lang.Object GetSystemService(string name) => name switch
		{
			LayoutInflaterService => new LayoutInflater(this),
			InputMethodService => new InputMethodManager(),
			ActivityService => new ActivityManager(),
			_ => null,
		};

		/// <summary>Starts the activity the intent names (or records a system intent), after the current UI message.</summary>
		public virtual void StartActivity(Intent intent) => Host.StartActivity(intent);

		/// <summary>Recorded; the media scanner has nothing to do here.</summary>
		public virtual void SendBroadcast(Intent intent) => Host.Record("broadcast", intent.Action + " " + intent.Data);
	}

	/// <summary>A context that forwards to a base context.</summary>
	public class ContextWrapper : Context
	{
		public ContextWrapper() { }
		public ContextWrapper(Context baseContext) { }
		public ContextWrapper(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

	}

	public class ContentResolver : Java.Lang.Object { }

	/// <summary>Names an activity (by type) or a system action, with extras.</summary>
	public class Intent : Java.Lang.Object
	{
		public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";
		public const string ActionView = "android.intent.action.VIEW";

		readonly Dictionary<string, object> _extras = new();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, Type type) { Component = type; }

		/// <summary>The activity type to start, if any.</summary>
		public Type Component { get; set; }
		public string Action { get; set; }
		public Net.Uri Data { get; set; }
		public ActivityFlags Flags { get; set; }


		public virtual Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public virtual Intent SetData(Net.Uri data) { Data = data; return this; }
		public virtual Intent PutExtra(string name, int value) { _extras[name] = value; return this; }
		public virtual Intent PutExtra(string name, string value) { _extras[name] = value; return this; }
		public virtual int GetIntExtra(string name, int defaultValue) => _extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;

		public override string ToString() => Component != null ? Component.Name : Action + (Data != null ? " " + Data : "");
	}

	[Flags]
	public enum ActivityFlags
	{
		NoHistory = 0x40000000,
		SingleTop = 0x20000000,
		NewTask = 0x10000000,
		ClearTask = 0x8000,
		NoAnimation = 0x10000,
		ClearTop = 0x4000000,
	}

	/// <summary>Arguments of a dialog button click.</summary>
	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		KeyboardHidden = 0x20,
		ScreenLayout = 0x100,
		ScreenSize = 0x400,
		SmallestScreenSize = 0x800,
		UiMode = 0x200,
		Keyboard = 0x10,
		Locale = 0x4,
	}

	public enum Permission { Denied = -1, Granted = 0 }

	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}

namespace Android.Content.Res
{
	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2, Square = 3 }

	/// <summary>The device configuration: a portrait phone.</summary>
	public sealed class Configuration : Java.Lang.Object
	{
		public Orientation Orientation { get; set; } = Orientation.Portrait;
	}

	/// <summary>The resources of the app: display metrics, configuration.</summary>
	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Instance = new();

		public virtual Configuration Configuration { get; } = new Configuration();
		public virtual DisplayMetrics DisplayMetrics => Host.Metrics;
		/// <summary>A drawable resource of the app.</summary>
		public virtual Graphics.Drawables.Drawable GetDrawable(int id) => ResourceLoader.LoadDrawable(id);


		public class Theme : Java.Lang.Object { }

		public class NotFoundException : System.Exception
		{
			public NotFoundException(string message) : base(message) { }
		}
	}

	/// <summary>A colour per view state; the default colour stands for all.</summary>
	public class ColorStateList : Java.Lang.Object
	{
		public ColorStateList(int[][] states, int[] colors) { Colors = colors; }

		public int[] Colors { get; }
		public int DefaultColor => Colors is { Length: > 0 } ? Colors[^1] : 0;

		public static ColorStateList ValueOf(Color color) => new ColorStateList(new[] { new int[0] }, new[] { (int)color });
	}
}

// Stands in for Android.OS of the Android platform: Bundle, Build, Handler/Looper, Environment.
using Android.StandIn;

namespace Android.OS
{
	public class BaseBundle : Java.Lang.Object { }

	/// <summary>Saved state; the app reads none of it (the host passes null).</summary>
	public sealed class Bundle : BaseBundle { }

	/// <summary>The device: a plain stand-in phone on Android 13.</summary>
	public class Build
	{
		public static string Brand => "StandIn";
		public static string Product => "standin_phone";
		public static string Display => "standin-13";

		public class VERSION
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
			public static string Release => "13";
		}
	}

	public enum BuildVersionCodes
	{
		Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33,
	}

	/// <summary>The main looper is the host's UI thread.</summary>
	public class Looper : Java.Lang.Object
	{
		Looper() { }

		public static Looper MainLooper { get; } = new Looper();
		public static Looper MyLooper() => Host.IsUiThread ? MainLooper : null;
	}

	/// <summary>Posts work to the UI thread.</summary>
	public class Handler : Java.Lang.Object
	{
		public Handler() { }
		public Handler(Looper looper) { }

		public bool Post(Action action) { Host.Post(action); return true; }
		public bool PostDelayed(Action action, long delayMillis) { Host.PostDelayed(action, delayMillis); return true; }
	}

	/// <summary>Storage folders under the device folder.</summary>
	public static class Environment
	{
		public static string DirectoryDownloads => "Download";
		public static string DirectoryPictures => "Pictures";

		public static Java.IO.File ExternalStorageDirectory => Host.Folder("external");
		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Host.Folder("external/" + type);
	}
}

namespace Android.OS.Storage { public static class Placeholder { } }

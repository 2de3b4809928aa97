// Stands in for the smaller parts of the Android platform: Android.Text, .Util, .Net, .Provider, .Opengl, .Icu.Util,
// the system R (Android.Resource) and Android.Manifest, and namespaces the app imports without using.
using Android.Content;
using Android.StandIn;
using Java.Lang;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string WriteMediaStorage = "android.permission.WRITE_MEDIA_STORAGE";
		}
	}

	/// <summary>The system resources (android.R) with their real values.</summary>
	public sealed class Resource
	{
		public sealed class Attribute
		{
			public const int StateChecked = 16842912;
			public const int StateEnabled = 16842910;
			public const int StateFocused = 16842908;
		}

		public sealed class Drawable
		{
			public const int IcDialogAlert = 17301543;
		}

		public sealed class Id
		{
			public const int Background = 16908288;
			public const int Home = 16908332;
			public const int Progress = 16908301;
			public const int SecondaryProgress = 16908303;
			public const int Text1 = 16908308;
			public const int Content = 16908290;
		}

		public sealed class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
		}

	}
}

namespace Android.Text
{
	public class TextChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The before and after counts are dropped in this stub, unlike the Xamarin class, which
		/// also exposes BeforeCount and AfterCount.
		/// </summary>
		public TextChangedEventArgs(ICharSequence text, int start, int before, int after) { Text = text?.ToString() ?? ""; Start = start; }
		public IEnumerable<char> Text { get; }
		public int Start { get; }
	}


	public class SpannableString : Java.Lang.Object, ICharSequence
	{
		readonly string _s;
		public SpannableString(string source) { _s = source ?? ""; }
		public SpannableString(ICharSequence source) { _s = source?.ToString() ?? ""; }
		public int Length() => _s.Length;
		/// <summary>
		/// Ignores every argument in this stub; the real SpannableString records the span and
		/// throws on a start or end outside the text.
		/// </summary>
		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { }
		public override string ToString() => _s;
	}

	[Flags]
	public enum SpanTypes { InclusiveExclusive = 17, ExclusiveExclusive = 33, ExclusiveInclusive = 34, InclusiveInclusive = 18 }

	public static class TextUtils
	{
		public sealed class TruncateAt : Java.Lang.Object
		{
			public static TruncateAt End { get; } = new();
			public static TruncateAt Start { get; } = new();
		}
	}
}

namespace Android.Text.Style
{
	public class ForegroundColorSpan : Java.Lang.Object
	{
		/// <summary>
		/// The colour is discarded here, while the real span keeps it as its ForegroundColor.
		/// </summary>
		public ForegroundColorSpan(Android.Graphics.Color color) { }
	}

	public class StyleSpan : Java.Lang.Object
	{
		public StyleSpan(Android.Graphics.TypefaceStyle style) { Style = style; }
		public Android.Graphics.TypefaceStyle Style { get; }
	}
}

namespace Android.Text.Method { public static class Placeholder { } }

namespace Android.Util
{
	/// <summary>Display figures of a 1080x2340 phone at 420 dpi.</summary>
	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels = 1080;
		public int HeightPixels = 2340;
		public float Density = 2.625f;
		public float ScaledDensity = 2.625f;
		public int DensityDpi = 420;
		public float Xdpi = 420;
		public float Ydpi = 420;

		internal void CopyTo(DisplayMetrics m)
		{
			m.WidthPixels = WidthPixels; m.HeightPixels = HeightPixels; m.Density = Density; m.ScaledDensity = ScaledDensity;
			m.DensityDpi = DensityDpi; m.Xdpi = Xdpi; m.Ydpi = Ydpi;
		}
	}

	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }

	public class TypedValue : Java.Lang.Object
	{
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit switch
		{
			ComplexUnitType.Dip => value * metrics.Density,
			ComplexUnitType.Sp => value * metrics.ScaledDensity,
			ComplexUnitType.Pt => value * metrics.Xdpi / 72f,
			ComplexUnitType.In => value * metrics.Xdpi,
			ComplexUnitType.Mm => value * metrics.Xdpi / 25.4f,
			_ => value,
		};
	}

	/// <summary>Attributes of a view from layout XML (passed to the views' constructors).</summary>
	public interface IAttributeSet : Runtime.IJavaObject { }

	/// <summary>Log lines go to the host's log.</summary>
	public sealed class Log
	{
		public static int Debug(string tag, string msg) { Host.Log("D", tag, msg); return 0; }
		public static int Info(string tag, string msg) { Host.Log("I", tag, msg); return 0; }
		public static int Warn(string tag, string msg) { Host.Log("W", tag, msg); return 0; }
		public static int Error(string tag, string msg) { Host.Log("E", tag, msg); return 0; }
		public static int Verbose(string tag, string msg) { Host.Log("V", tag, msg); return 0; }
	}
}

namespace Android.Net
{
	/// <summary>A URI, kept as its string.</summary>
	public abstract class Uri : Java.Lang.Object
	{
		public static Uri Parse(string uriString) => new StringUri(uriString);
		public abstract string Scheme { get; }
		public abstract string Path { get; }
		public abstract string Host { get; }

		sealed class StringUri : Uri
		{
			readonly string _s;
			public StringUri(string s) { _s = s ?? ""; }
			System.Uri Parsed => System.Uri.TryCreate(_s, UriKind.Absolute, out var u) ? u : null;
			public override string Scheme => Parsed?.Scheme;
			/// <summary>
			/// Taken from System.Uri.AbsolutePath, which stays percent-encoded, whereas Android's
			/// getPath returns the decoded path.
			/// </summary>
			public override string Path => Parsed?.AbsolutePath ?? _s;
			/// <summary>
			/// System.Uri gives the host in lower case; Android's getHost keeps the case it was
			/// given.
			/// </summary>
			public override string Host => Parsed?.Host;
			public override string ToString() => _s;
			public override bool Equals(Java.Lang.Object obj) => obj is Uri u && u.ToString() == _s;
			public override int GetHashCode() => _s.GetHashCode();
		}
	}
}

namespace Android.Provider
{
	public sealed class MediaStore
	{
	}

	/// <summary>System settings of the stand-in phone.</summary>
	public sealed class Settings
	{
		public sealed class Global
		{
			public static string GetString(ContentResolver resolver, string name) => name == "device_name" ? "StandIn Phone" : null;
		}

		public sealed class Secure
		{
			public const string AndroidId = "android_id";
			public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? Host.AndroidId : null;
		}
	}
}

namespace Android.Opengl
{
	public class GLES10
	{
		public const int GlMaxTextureSize = 3379;

		/// <summary>No GL here: the value stays 0 and the app falls back to the screen size.</summary>
		public static void GlGetIntegerv(int pname, int[] @params, int offset) { }
	}
}

namespace Android.Icu.Util
{
	public sealed class LocaleData : Java.Lang.Object { }
}

namespace Android.InputMethodServices { public static class Placeholder { } }
namespace Android.Media { public static class Placeholder { } }
namespace Android.Telecom { public static class Placeholder { } }

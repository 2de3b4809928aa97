// Stands in for MAUI Essentials on Android (Microsoft.Maui.ApplicationModel, .DataTransfer, Microsoft.Maui.Storage):
// the platform hooks answer from the stand-in host; browser opens, shares and clipboard writes are recorded on it.
using Android.App;
using Android.Content;
using Android.OS;
using Android.StandIn;

namespace Microsoft.Maui.ApplicationModel
{
	/// <summary>
	/// The Android platform hooks.
	/// </summary>
	public static class Platform
	{
		private static Activity _initActivity;

		/// <summary>Initializes with the first activity.</summary>
		public static void Init(Activity activity, Bundle bundle) => _initActivity ??= activity;

		/// <summary>The foreground activity, or null when none is.</summary>
		public static Activity CurrentActivity => Host.CurrentActivity;

		/// <summary>The application context.</summary>
		public static Context AppContext => (Context)Host.Application ?? _initActivity?.ApplicationContext;
	}

	/// <summary>
	/// Opens web pages in the system browser (recorded).
	/// </summary>
	public static class Browser
	{
		/// <summary>Opens the URI; true once handed to the browser.</summary>
		public static Task<bool> OpenAsync(string uri)
		{
			Host.Record("browser", uri);
			return Task.FromResult(true);
		}
	}
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
	/// <summary>
	/// The system clipboard (writes are recorded).
	/// </summary>
	public static class Clipboard
	{
		/// <summary>Puts text on the clipboard.</summary>
		public static Task SetTextAsync(string text)
		{
			Host.Record("clipboard", text);
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// The system share sheet (requests are recorded).
	/// </summary>
	public static class Share
	{
		/// <summary>Shares text and a link.</summary>
		public static Task RequestAsync(ShareTextRequest request)
		{
			Host.Record("share", string.Join("\n", new[] { request.Title, request.Text, request.Uri }.Where(s => !string.IsNullOrEmpty(s))));
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// What to share.
	/// </summary>
	public class ShareTextRequest
	{
		/// <summary>The share sheet's title.</summary>
		public string Title { get; set; }

		/// <summary>The text.</summary>
		public string Text { get; set; }

		/// <summary>The link.</summary>
		public string Uri { get; set; }
	}
}

// Namespace the app imports without using anything from it.
namespace Microsoft.Maui.Storage { internal static class Placeholder { } }

// Stands in for Android.Webkit (WebView, WebViewClient, WebSettings): a WebView that loads its URL over HTTP off the
// UI thread, following redirects, and raises its client's page events on the UI thread. No page is rendered.
using Android.Content;
using Android.Graphics;
using Android.StandIn;
using Android.Util;
using Android.Widget;

namespace Android.Webkit
{
	/// <summary>
	/// A view showing web pages; keeps the URL of the page it loaded.
	/// </summary>
	public class WebView : AbsoluteLayout
	{
		private WebViewClient _client = new WebViewClient();
		private int _generation;

		/// <summary>Makes a web view.</summary>
		public WebView(Context context) : base(context) { }

		/// <summary>Makes a web view from layout attributes.</summary>
		public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>The page's settings.</summary>
		public virtual WebSettings Settings { get; } = new PageSettings();

		/// <summary>The URL of the current page (after redirects).</summary>
		public virtual string Url { get; private set; }

		/// <summary>Sets the client told of page events.</summary>
		public virtual void SetWebViewClient(WebViewClient client) => _client = client ?? new WebViewClient();

		/// <summary>
		/// Loads the URL: OnPageStarted now, then off the UI thread the page is fetched (each redirect first offered to
		/// ShouldOverrideUrlLoading), then OnReceivedError on failure and OnPageFinished, on the UI thread.
		/// A newer load supersedes this one.
		/// </summary>
		public virtual void LoadUrl(string url)
		{
			int generation = Interlocked.Increment(ref _generation);
			Url = url;
			_client.OnPageStarted(this, url, null);
			Host.Background(() =>
			{
				string current = url, error = null;
				try
				{
					for (int hops = 0; ; hops++)
					{
						using HttpResponseMessage response = LibraryHttp.Client.GetAsync(current).GetAwaiter().GetResult();
						Uri next = response.Headers.Location;
						if ((int)response.StatusCode is >= 300 and < 400 && next != null && hops < 10)
						{
							string target = new Uri(new Uri(current), next).AbsoluteUri;
							bool handled = false;
							Host.RunOnUi(() => { handled = generation != _generation || _client.ShouldOverrideUrlLoading(this, new ResourceRequest(target)); });
							if (handled)
							{
								break;
							}
							current = target;
							continue;
						}
						error = response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode}";
						break;
					}
				}
				catch (Exception e)
				{
					error = e.Message;
				}
				Host.Post(() =>
				{
					if (generation != _generation)
					{
						return;
					}
					Url = current;
					if (error != null)
					{
						_client.OnReceivedError(this, new ResourceRequest(current), new WebResourceError(error));
					}
					_client.OnPageFinished(this, current);
				});
			});
		}

		/// <inheritdoc/>
		public override string ToString() => Url ?? base.ToString();

		private sealed class PageSettings : WebSettings { }
	}

	/// <summary>
	/// Receives a web view's page events.
	/// </summary>
	public class WebViewClient : Java.Lang.Object
	{
		/// <summary>A page started loading.</summary>
		public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }

		/// <summary>A page finished loading.</summary>
		public virtual void OnPageFinished(WebView view, string url) { }

		/// <summary>A load failed.</summary>
		public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }

		/// <summary>Return true to stop the web view from going to the URL.</summary>
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
	}

	/// <summary>
	/// A request made by a web view.
	/// </summary>
	public interface IWebResourceRequest : global::Android.Runtime.IJavaObject
	{
		/// <summary>The requested URL.</summary>
		global::Android.Net.Uri Url { get; }
	}

	internal sealed class ResourceRequest : Java.Lang.Object, IWebResourceRequest
	{
		public ResourceRequest(string url) { Url = global::Android.Net.Uri.Parse(url); }
		public global::Android.Net.Uri Url { get; }
	}

	/// <summary>
	/// Why a load failed.
	/// </summary>
	public class WebResourceError : Java.Lang.Object
	{
		internal WebResourceError(string description) { Description = description; }

		/// <summary>The failure's description.</summary>
		public virtual string Description { get; }
	}

	/// <summary>
	/// A web view's settings (kept; pages are not run here).
	/// </summary>
	public abstract class WebSettings : Java.Lang.Object
	{
		/// <summary>Whether DOM storage is on.</summary>
		public virtual bool DomStorageEnabled { get; set; }

		/// <summary>Whether JavaScript is on.</summary>
		public virtual bool JavaScriptEnabled { get; set; }
	}
}

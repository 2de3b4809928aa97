// Stands in for the network stacks of Glide, ExoPlayer and WebView: one HTTP client they share, and reading a model
// (http(s) URL, file URL or path) into bytes.
using System.Net;

namespace Android.StandIn
{
	/// <summary>
	/// Fetches what the stand-in libraries load.
	/// </summary>
	internal static class LibraryHttp
	{
		/// <summary>
		/// The cookies the client keeps, as a device's network stack does.
		/// </summary>
		internal static readonly CookieContainer Cookies = new CookieContainer();

		/// <summary>
		/// The shared client; redirects are followed by <see cref="ReadAsync"/> so callers can see them.
		/// </summary>
		internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false });

		/// <summary>
		/// Reads an http(s) URL (following redirects), a file URL or a local path into bytes.
		/// </summary>
		internal static async Task<byte[]> ReadAsync(string location, string userAgent = null, CancellationToken cancel = default)
		{
			if (string.IsNullOrEmpty(location))
			{
				throw new ArgumentException("No location to load");
			}
			if (!Uri.TryCreate(location, UriKind.Absolute, out Uri uri) || uri.IsFile)
			{
				return await File.ReadAllBytesAsync(uri?.LocalPath ?? location, cancel);
			}
			for (int hops = 0; ; hops++)
			{
				using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
				if (userAgent != null)
				{
					request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
				}
				using HttpResponseMessage response = await Client.SendAsync(request, cancel);
				if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location != null && hops < 10)
				{
					uri = new Uri(uri, response.Headers.Location);
					continue;
				}
				response.EnsureSuccessStatusCode();
				return await response.Content.ReadAsByteArrayAsync(cancel);
			}
		}
	}
}

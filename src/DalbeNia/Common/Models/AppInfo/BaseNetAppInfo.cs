using System;
using System.Net.Http;
using System.Threading.Tasks;
using DalbeNia.Common.Services;
using Newtonsoft.Json;

namespace DalbeNia.Common.Models.AppInfo
{
    /// <summary>
    /// The app's name and version, and one shared client for reaching its services.
    /// </summary>
    public abstract partial class BaseNetAppInfo
    {
        private HttpClient _httpClient;
        private string _userAgent;

        /// <summary>The app's name as shown and sent.</summary>
        public abstract string AppName { get; }

        /// <summary>Text added after the version; empty by default.</summary>
        public virtual string AppVersionSuffix => string.Empty;

        public string AppNameWithoutSpaces => AppName.Replace(" ", string.Empty);

        public virtual string AppPlatform => "Android";

        /// <summary>The app's version (major.minor.build).</summary>
        public virtual string AppVersion => (GetType().Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        /// <summary>The User-Agent sent on every request.</summary>
        public string UserAgent => _userAgent ??= BuildUserAgent();

        /// <summary>The client shared by the app's service calls, made on first use.</summary>
        public HttpClient HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    var client = Web.GetNewHttpClient(null);
                    client.DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgent);
                    _httpClient = client;
                }
                return _httpClient;
            }
        }

        /// <summary>Rebuilds the User-Agent (the name may change with the ad-free status).</summary>
        public void RefreshUserAgent()
        {
            _userAgent = BuildUserAgent();
            var client = _httpClient;
            if (client == null) return;
            client.DefaultRequestHeaders.UserAgent.Clear();
            client.DefaultRequestHeaders.UserAgent.TryParseAdd(_userAgent);
        }

        /// <summary>Drops the shared client so the next use makes one with the current settings.</summary>
        internal void ResetHttpClient() => _httpClient = null;

        protected virtual string BuildUserAgent() => $"{AppNameWithoutSpaces}/{AppVersion}{(string.IsNullOrWhiteSpace(AppVersionSuffix) ? "" : "-" + AppVersionSuffix.Replace(" ", ""))} ({AppPlatform})";

        /// <summary>A plain GET request to uri.</summary>
        public HttpRequestMessage GetHttpRequestTo(Uri uri) => new HttpRequestMessage(HttpMethod.Get, uri);

        /// <summary>A GET request that carries no credentials, used to test the connection and its certificates.</summary>
        protected HttpRequestMessage GetInsecureHttpRequestTo(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // A cached or reused answer would not prove the handshake works.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue() { NoCache = true };
            return request;
        }

        /// <summary>A plain POST request with body as JSON.</summary>
        internal HttpRequestMessage PostHttpRequestTo(Uri uri, object body) => new HttpRequestMessage(HttpMethod.Post, uri) { Content = Web.ToJsonContent(body) };

        /// <summary>Sends the request; unless acceptAnyStatus is set, a failed status throws.</summary>
        public async Task<Web.DisposableResponseStream> ResolveHttpRequest(HttpRequestMessage request, bool acceptAnyStatus)
        {
            if (!acceptAnyStatus) return await Web.GetUrlContentStreamV2(HttpClient, request).ConfigureAwait(false);
            var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            return new Web.DisposableResponseStream(response, await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
        }

        /// <summary>Sends the request and parses its JSON answer; a failed status throws.</summary>
        public async Task<T> ResolveHttpRequestAndParseJson<T>(HttpRequestMessage request)
        {
            using (request)
                return JsonConvert.DeserializeObject<T>(await Web.GetUrlContentV2(HttpClient, request, request.RequestUri?.Host).ConfigureAwait(false));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using DalbeNia.Common.Models.AppInfo;
using Newtonsoft.Json;

namespace DalbeNia.Common.Services
{
    /// <summary>
    /// HTTP helpers: clients that check certificates the app's way, and requests resolved into
    /// text, streams, JSON objects or <see cref="RestResponse{T}"/>.
    /// </summary>
    public static class Web
    {
        /// <summary>How long the connection test may take before it counts as timed out.</summary>
        private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(15);

        private static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> _certificateValidation;

        /// <summary>The app whose client and session are used by <see cref="PostItemToUrl"/>.</summary>
        internal static BaseNetAppInfo AppInfo { get; private set; }

        /// <summary>
        /// A response body kept open for reading, disposed together with its response.
        /// </summary>
        public class DisposableResponseStream : IDisposable
        {
            internal DisposableResponseStream(HttpResponseMessage response, Stream stream)
            {
                Response = response;
                Stream = stream;
            }

            public HttpResponseMessage Response { get; }

            public Stream Stream { get; }

            public void Dispose()
            {
                Stream?.Dispose();
                Response?.Dispose();
            }
        }

        /// <summary>Sets the app whose client is used, and the check every TLS handshake goes through.</summary>
        public static void Initialize(BaseNetAppInfo appInfo, Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> certificateValidation)
        {
            _certificateValidation = certificateValidation;
            AppInfo = appInfo;
            // A client made before the check was set would not use it.
            appInfo?.ResetHttpClient();
        }

        /// <summary>A new client that decompresses answers and checks certificates through the app's check.</summary>
        public static HttpClient GetNewHttpClient(CookieContainer cookieContainer)
        {
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            };
            if (_certificateValidation != null)
                handler.ServerCertificateCustomValidationCallback = _certificateValidation;
            if (cookieContainer != null)
                handler.CookieContainer = cookieContainer;
            return new HttpClient(handler);
        }

        /// <summary>The answer's text; a failed status goes to onError and then throws.</summary>
        public static async Task<string> GetUrlContentV2(HttpClient client, HttpRequestMessage request, string siteName, Action<HttpResponseMessage, string> onError = null)
        {
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                EnsureSuccess(response, siteName, onError);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>The answer's body as a stream; a failed status throws.</summary>
        public static async Task<DisposableResponseStream> GetUrlContentStreamV2(HttpClient client, HttpRequestMessage request)
        {
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                EnsureSuccess(response, request.RequestUri?.Host, null);
                return new DisposableResponseStream(response, await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        /// <summary>The answer parsed as JSON into T, with its status; a failed status also goes to onError.</summary>
        public static async Task<RestResponse<T>> GetRestResponseFromJson<T>(HttpClient client, HttpRequestMessage request, string siteName, Action<HttpResponseMessage, string> onError = null)
        {
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) onError?.Invoke(response, siteName);
                return await ToRestResponse<T>(response).ConfigureAwait(false);
            }
        }

        /// <summary>The answer's raw bytes with its status (for files such as favicons).</summary>
        public static async Task<RestResponse<byte[]>> GetRestResponseFromJson(HttpClient client, HttpRequestMessage request, string siteName)
        {
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                var result = NewResponse<byte[]>(response);
                if (response.IsSuccessStatusCode) result.Result = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return result;
            }
        }

        /// <summary>The answer parsed as JSON into T; default when it failed.</summary>
        public static async Task<T> GetUrlJsonAs<T>(HttpClient client, HttpRequestMessage request)
        {
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) return default;
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        /// <summary>Sends the request and gives its status, parsed JSON result and action-required code; network failures give status 0.</summary>
        public static async Task<RestResponse<T>> ResolveRequestAsRestResponse<T>(HttpClient client, HttpRequestMessage request)
        {
            try
            {
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
                    return await ToRestResponse<T>(response).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException)
            {
                return new RestResponse<T>() { Status = 0, Message = e.Message };
            }
        }

        /// <summary>Sends the request, ignoring its body.</summary>
        public static Task<RestResponse<string>> ResolveRequestAsRestResponse(HttpClient client, HttpRequestMessage request) => ResolveRequestAsStringRestResponse(client, request);

        /// <summary>Sends the request and gives its body as plain text.</summary>
        public static async Task<RestResponse<string>> ResolveRequestAsStringRestResponse(HttpClient client, HttpRequestMessage request)
        {
            try
            {
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
                {
                    var result = NewResponse<string>(response);
                    result.Result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return result;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException)
            {
                return new RestResponse<string>() { Status = 0, Message = e.Message };
            }
        }

        /// <summary>
        /// A connection test: (success, timed out, the exception caught). Success means a 2xx answer
        /// within the time allowed.
        /// </summary>
        public static async Task<(bool Success, bool TimedOut, Exception Exception)> SendTestRequestAndBench(HttpClient client, HttpRequestMessage request)
        {
            var stopwatch = Stopwatch.StartNew();
            using (var cts = new CancellationTokenSource(TestTimeout))
            {
                try
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        Debug.WriteLine($"Connection test to {request.RequestUri} answered {(int)response.StatusCode} in {stopwatch.ElapsedMilliseconds} ms.");
                        return (response.IsSuccessStatusCode, false, null);
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    return (false, true, null);
                }
                catch (Exception e)
                {
                    return (false, false, e);
                }
            }
        }

        /// <summary>Posts payload as JSON with the app's client, signed in when authenticated is set and a session exists.</summary>
        public static async Task<DisposableResponseStream> PostItemToUrl(Uri url, object payload, bool authenticated)
        {
            var appInfo = AppInfo ?? throw new InvalidOperationException("Web is not initialized.");
            var request = authenticated && appInfo is BaseAuthenticatedAppInfo authenticatedAppInfo && authenticatedAppInfo.AuthenticationTypeSet != AuthenticationType.None
                ? authenticatedAppInfo.PostAuthenticatedHttpRequestTo(url, payload, JwtTokenKind.AccessToken)
                : appInfo.PostHttpRequestTo(url, payload);
            using (request)
                return await GetUrlContentStreamV2(appInfo.HttpClient, request).ConfigureAwait(false);
        }

        /// <summary>JSON content of an object.</summary>
        internal static StringContent ToJsonContent(object payload) => new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        private static void EnsureSuccess(HttpResponseMessage response, string siteName, Action<HttpResponseMessage, string> onError)
        {
            if (response.IsSuccessStatusCode) return;
            onError?.Invoke(response, siteName);
            throw new HttpRequestException($"{siteName ?? "The site"} answered {(int)response.StatusCode} ({response.ReasonPhrase}).", null, response.StatusCode);
        }

        private static RestResponse<T> NewResponse<T>(HttpResponseMessage response)
        {
            return new RestResponse<T>()
            {
                Status = response.StatusCode,
                Message = response.ReasonPhrase,
                ActionRequiredCode = response.Headers.TryGetValues(RestResponse<T>.ActionRequiredHeader, out var values) ? string.Join(",", values) : null,
            };
        }

        private static async Task<RestResponse<T>> ToRestResponse<T>(HttpResponseMessage response)
        {
            var result = NewResponse<T>(response);
            if (response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A plain-text answer may stand for a string result.
                if (!string.IsNullOrWhiteSpace(text))
                    result.Result = typeof(T) == typeof(string) && !text.TrimStart().StartsWith('"') ? (T)(object)text : JsonConvert.DeserializeObject<T>(text);
            }
            return result;
        }
    }
}

using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalbeNia.AuthClient.Models;
using DalbeNia.AuthClient.Models.Responses;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using DalbeNia.Common.Models.AppInfo;
using DalbeNia.Common.Services;

namespace DalbeNia.AuthClient.Services
{
    /// <summary>
    /// The app's client of its sign-in service (under <c>{ApiUrl}/auth</c>): signs in through a
    /// request the user completes on the login page, keeps and renews the session's tokens, and
    /// hands them to the app info for its backend calls.
    /// </summary>
    public class AuthManager
    {
        /// <summary>Where the session is kept between runs (Local folder).</summary>
        private const string SessionFile = "___as";

        /// <summary>How long before a token runs out it is renewed.</summary>
        private static readonly TimeSpan RenewalMargin = TimeSpan.FromSeconds(60);

        /// <summary>The longest single wait Task.Delay takes; longer-lived tokens are renewed early.</summary>
        private static readonly TimeSpan MaxWait = TimeSpan.FromDays(20);

        private readonly BaseAuthenticatedAppInfo _appInfo;
        private readonly bool _keepSessionInMemoryOnly;
        private readonly SemaphoreSlim _renewLock = new SemaphoreSlim(1, 1);
        private AuthSession _session;
        private CancellationTokenSource _renewalCts;

        /// <summary>Raised after a sign-in through the login page.</summary>
        public event Func<Task> LoggedIn;

        /// <summary>Raised when a saved session is taken up again at start.</summary>
        public event Func<Task> RestoredSession;

        /// <summary>Raised after the session ended.</summary>
        public event Func<Task> LoggedOut;

        /// <param name="appInfo">The app whose requests get the session's tokens.</param>
        /// <param name="keepSessionInMemoryOnly">When set, the session is not saved for later runs.</param>
        public AuthManager(BaseAuthenticatedAppInfo appInfo, bool keepSessionInMemoryOnly)
        {
            _appInfo = appInfo;
            _keepSessionInMemoryOnly = keepSessionInMemoryOnly;
            _appInfo.SetTokenSource(GetToken);
        }

        private string AuthUrl => _appInfo.ApiUrl + "/auth";

        /// <summary>Whether the session comes from a full sign-in whose id token is still valid.</summary>
        public bool HasElevatedPermissions
        {
            get
            {
                var session = _session;
                if (session == null || !session.Elevated || string.IsNullOrEmpty(session.IdToken)) return false;
                var expiry = AuthSession.GetExpiry(session.IdToken);
                return expiry == null || expiry > DateTimeOffset.UtcNow;
            }
        }

        private string GetToken(JwtTokenKind kind)
        {
            var session = _session;
            return kind switch
            {
                JwtTokenKind.AccessToken or JwtTokenKind.User => session?.AccessToken,
                JwtTokenKind.IdToken => session?.IdToken,
                JwtTokenKind.RefreshToken => session?.RefreshToken,
                _ => null,
            };
        }

        /// <summary>Takes up the saved session, renewing it when its access token ran out.</summary>
        public async Task LoadCredentials()
        {
            if (_keepSessionInMemoryOnly || _session != null) return;
            var presence = await SettingsManager.ExistsAsync(SessionFile).ConfigureAwait(false);
            var saved = await SettingsManager.TryLoadingJson<AuthSession>(SessionFile, presence, CompressionAlgorithm.GZIP).ConfigureAwait(false);
            if (string.IsNullOrEmpty(saved?.AccessToken)) return;
            _session = saved;
            if (AuthSession.GetExpiry(saved.AccessToken) <= DateTimeOffset.UtcNow + RenewalMargin)
            {
                // A session the service no longer knows ends here; an unreachable service keeps it.
                if (await RenewAsync().ConfigureAwait(false) == false) return;
            }
            ScheduleRenewal();
            await RaiseAsync(RestoredSession).ConfigureAwait(false);
        }

        /// <summary>Starts a sign-in request; null when the service refused it.</summary>
        public async Task<AuthRequestCreated> CreateAuthRequest(string appName)
        {
            using (var request = _appInfo.PostHttpRequestTo(new Uri(AuthUrl + "/requests"), new { app = appName, platform = _appInfo.AppPlatform }))
            {
                var response = await Web.ResolveRequestAsRestResponse<AuthRequestCreated>(_appInfo.HttpClient, request).ConfigureAwait(false);
                return response.IsSuccessStatusCode && !string.IsNullOrEmpty(response.Result?.RequestId) ? response.Result : null;
            }
        }

        /// <summary>The request's state; null when it could not be read.</summary>
        public async Task<AuthRequestStatus> CheckAuthRequest(AuthRequestCreated authRequest)
        {
            if (authRequest == null) return null;
            using (var request = _appInfo.GetHttpRequestTo(new Uri($"{AuthUrl}/requests/{Uri.EscapeDataString(authRequest.RequestId)}")))
            {
                var response = await Web.ResolveRequestAsRestResponse<AuthRequestStatus>(_appInfo.HttpClient, request).ConfigureAwait(false);
                return response.IsSuccessStatusCode ? response.Result : null;
            }
        }

        /// <summary>Collects the session of a signed-in request: true when logged in, false when refused, null to ask again later.</summary>
        public async Task<bool?> CompleteAuthRequest(AuthRequestCreated authRequest)
        {
            if (authRequest == null) return false;
            using (var request = _appInfo.PostHttpRequestTo(new Uri($"{AuthUrl}/requests/{Uri.EscapeDataString(authRequest.RequestId)}/complete"), new { secret = authRequest.Secret }))
            {
                var response = await Web.ResolveRequestAsRestResponse<AuthSession>(_appInfo.HttpClient, request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(response.Result?.AccessToken))
                {
                    await SetSessionAsync(response.Result).ConfigureAwait(false);
                    await RaiseAsync(LoggedIn).ConfigureAwait(false);
                    return true;
                }
                return response.Status is HttpStatusCode.Forbidden or HttpStatusCode.Gone ? false : null;
            }
        }

        /// <summary>Turns the session into one for the given device; false when the service refused.</summary>
        public async Task<bool> TryLoggingInWithDeviceAsync(long deviceId)
        {
            if (_session == null) return false;
            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(AuthUrl + "/device"), new { deviceId }, JwtTokenKind.IdToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<AuthSession>(_appInfo.HttpClient, request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(response.Result?.AccessToken)) return false;
                response.Result.RefreshToken ??= _session?.RefreshToken;
                await SetSessionAsync(response.Result).ConfigureAwait(false);
                return true;
            }
        }

        /// <summary>Renews the tokens after the user's permissions changed.</summary>
        public async Task PermissionsChangedRenewCredentials(JwtTokenKind tokenKind)
        {
            // Every token comes from the refresh token, so any kind asked for renews them all.
            await RenewAsync().ConfigureAwait(false);
        }

        /// <summary>Ends the session, telling the service when it can be reached; false when there was none.</summary>
        public async Task<bool> TryLoggingOut()
        {
            var session = _session;
            if (session == null) return false;
            try
            {
                using (var request = _appInfo.PostHttpRequestTo(new Uri(AuthUrl + "/logout"), new { refreshToken = session.RefreshToken }))
                    await Web.ResolveRequestAsStringRestResponse(_appInfo.HttpClient, request).ConfigureAwait(false);
            }
            catch (Exception) { /* The session is forgotten anyway. */ }
            await EndSessionAsync().ConfigureAwait(false);
            return true;
        }

        /// <summary>Renews the session: true when renewed, false when the service ended it, null when it could not be reached.</summary>
        private async Task<bool?> RenewAsync()
        {
            await _renewLock.WaitAsync().ConfigureAwait(false);
            RestResponse<AuthSession> response;
            try
            {
                var session = _session;
                if (string.IsNullOrEmpty(session?.RefreshToken)) return false;
                using (var request = _appInfo.PostHttpRequestTo(new Uri(AuthUrl + "/token"), new { refreshToken = session.RefreshToken }))
                    response = await Web.ResolveRequestAsRestResponse<AuthSession>(_appInfo.HttpClient, request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(response.Result?.AccessToken))
                {
                    response.Result.RefreshToken ??= session.RefreshToken;
                    await SetSessionAsync(response.Result).ConfigureAwait(false);
                    return true;
                }
            }
            finally
            {
                _renewLock.Release();
            }
            if (response.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                await EndSessionAsync().ConfigureAwait(false);
                return false;
            }
            return null;
        }

        private async Task SetSessionAsync(AuthSession session)
        {
            _session = session;
            if (!_keepSessionInMemoryOnly)
                await SettingsManager.TrySavingJson(session, SessionFile, CompressionAlgorithm.GZIP).ConfigureAwait(false);
            _appInfo.RefreshUserAgent();
            ScheduleRenewal();
        }

        private async Task EndSessionAsync()
        {
            Interlocked.Exchange(ref _renewalCts, null)?.Cancel();
            _session = null;
            await SettingsManager.ForceDeleteAsync(SessionFile).ConfigureAwait(false);
            _appInfo.RefreshUserAgent();
            await RaiseAsync(LoggedOut).ConfigureAwait(false);
        }

        /// <summary>Renews the tokens shortly before the access token runs out.</summary>
        private void ScheduleRenewal()
        {
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _renewalCts, cts)?.Cancel();
            var expiry = AuthSession.GetExpiry(_session?.AccessToken);
            if (expiry == null) return;
            var delay = expiry.Value - RenewalMargin - DateTimeOffset.UtcNow;
            _ = Task.Run(async () =>
            {
                // A failed renewal (service unreachable) is tried again a minute later.
                for (var wait = delay; !cts.IsCancellationRequested; wait = TimeSpan.FromMinutes(1))
                {
                    if (wait > TimeSpan.Zero) await Task.Delay(wait < MaxWait ? wait : MaxWait, cts.Token).ContinueWith(_ => { }).ConfigureAwait(false);
                    if (cts.IsCancellationRequested || await RenewAsync().ConfigureAwait(false) != null) return;
                }
            });
        }

        private static async Task RaiseAsync(Func<Task> handlers)
        {
            if (handlers == null) return;
            foreach (Func<Task> handler in handlers.GetInvocationList())
                await handler().ConfigureAwait(false);
        }
    }
}

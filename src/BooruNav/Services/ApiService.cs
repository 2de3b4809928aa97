/*
 * Keeps the signed-in user's profile, synced settings, device registrations and favorite/download
 * history in step with the app's authenticated backend under ApiUrl. AuthManager events drive the
 * user-info lifecycle: login clears the cached user files and trackers and then reloads, restore
 * only reloads, and logout only clears. Two generic SettingsSyncTracker instances, built by
 * ResetTrackers, run the settings pull/push protocol. Each is serialized by its own semaphore and
 * uses a timestamp file plus an MD5 of sanitized JSON to decide when to transfer. Favorite and
 * download submissions are written to cache queue files before the request and deleted on success,
 * so SubmitQueuedItemsAsync can resend them. In-memory post sets, with persisted deltas, answer
 * "already favorited" queries, and the sync entry points read syncSettingsCache, so
 * FetchSyncSettings (called by InitializeSync) has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using DalbeNia.AuthClient.Models;
using DalbeNia.AuthClient.Services;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Services;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Extensions;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Interfaces;
using DalbeNia.Common.Interfaces.AppInfo;
using DalbeNia.Common.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BooruNav.Services
{
    /// <summary>
    /// Single service object shared by the login, sync, device and favorites code paths; it derives
    /// from ObservableObject so UserInfo changes raise property notifications.
    /// </summary>
    internal sealed class ApiService : ObservableObject
    {
        /// <summary>
        /// Supplies the base API URL, the shared HttpClient, the current authentication type and
        /// the builders for authenticated GET/POST requests used by every network call below.
        /// </summary>
        private IAuthenticatedServiceAppInfo _appInfo;
        /// <summary>
        /// Raises the login, restore and logout events this service reacts to, and performs logout
        /// and forced credential renewal on its behalf.
        /// </summary>
        private AuthManager _authManager;
        /// <summary>
        /// Starts as an empty response so UserInfo is never null before the first load;
        /// ClearUserInfo resets it the same way.
        /// </summary>
        private UserInfoResponse userInfo = new UserInfoResponse();
        /// <summary>
        /// One-shot guard for the permissions-changed retry in GetUserShortInfo; this code sets it
        /// once and never clears it, so at most one forced renewal happens per ApiService instance.
        /// </summary>
        private bool attemptedForcedTokenRenewal = false;
        /// <summary>
        /// Post ids already recorded in download history, keyed by booru Fqdn; the dictionary
        /// object also serves as the lock for reads and writes, and ClearState replaces it with a
        /// fresh instance.
        /// </summary>
        private Dictionary<string, List<long>> DownloadedPosts = new();
        /// <summary>
        /// Post ids known to be favorited, keyed by booru Fqdn; filled by server check results, by
        /// successful submissions and by replaying the persisted deltas in LoadState.
        /// </summary>
        private Dictionary<string, List<long>> FavoritedPosts = new();
        /// <summary>
        /// Persisted part of the favorites tracking (the add and remove deltas), written to the
        /// cache file "aps" by SaveState and read back by LoadState.
        /// </summary>
        private ApiServiceState state = new();

        /// <summary>
        /// Needs an AuthManager that outlives this service, because its events keep references to
        /// these handlers.
        /// </summary>
        internal ApiService(IAuthenticatedServiceAppInfo appInfo, AuthManager authManager)
        {
            _appInfo = appInfo;
            _authManager = authManager;
            // The three subscriptions are the only places that start loading or clearing user info
            // automatically.
            _authManager.LoggedIn += OnLoggedIn;
            _authManager.RestoredSession += OnRestoredSession;
            _authManager.LoggedOut += OnLoggedOut;
            // Creates both settings trackers up front so the sync methods never see a null
            // tracker, even before any login.
            ResetTrackers();
        }

        /// <summary>
        /// Every backend endpoint of this service hangs off this prefix, e.g. "/user/short-info" or
        /// "/settings/{id}/timestamp".
        /// </summary>
        private string ApiUrl => _appInfo.ApiUrl + "/booru-nav";
        /// <summary>
        /// SetProperty raises change notification only through this setter, so internal code
        /// assigns UserInfo rather than the backing field when the UI must update.
        /// </summary>
        public UserInfoResponse UserInfo { get => userInfo; set => SetProperty(ref userInfo, value); }

        /// <summary>
        /// Clearing first wipes files, trackers and post sets left by any previous account before
        /// the new account's info is loaded.
        /// </summary>
        private async Task OnLoggedIn()
        {
            // Must finish before LoadUserInfo, otherwise the freshly loaded "___usi" file could be
            // deleted by the clear.
            await ClearUserInfo().ConfigureAwait(false);
            await LoadUserInfo().ConfigureAwait(false);
        }

        /// <summary>
        /// A restored session keeps the cached files, so only a reload is needed.
        /// </summary>
        private async Task OnRestoredSession()
        {
            await LoadUserInfo().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Logging out only wipes local data; no request is sent from here.
        /// </summary>
        private async Task OnLoggedOut()
        {
            await ClearUserInfo().ConfigureAwait(false);
        }

        /// <summary>
        /// Shows the cached profile immediately and then refreshes it from the server, so the UI
        /// has data even when the request fails.
        /// </summary>
        private async Task LoadUserInfo()
        {
            // Without an authentication type there is no user, so neither the cache nor the server
            // is consulted.
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return;
            
            // The same FilePresence result is handed to TryLoadingJson so the file is not probed
            // twice.
            FilePresence fileExistsSetting = await SettingsManager.ExistsAsync("___usi").ConfigureAwait(false);
            if (fileExistsSetting != FilePresence.NonExistent)
            {
                UserInfoResponse loadedUserInfo = await SettingsManager.TryLoadingJson<UserInfoResponse>("___usi", fileExistsSetting, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                if (loadedUserInfo != null)
                {
                    // The cached copy is always marked as a standard user before use, whatever
                    // kind it was saved with.
                    loadedUserInfo.Kind = UserKind.Standard;
                    await ApplyUserInfo(loadedUserInfo).ConfigureAwait(false);
                }
            }

            // The server response replaces the cached profile only when the request returns 200
            // OK; any other status leaves the cached one in place.
            await GetUserShortInfo().ConfigureAwait(false);
        }

        /// <summary>
        /// Central point for changing the profile: persists it, publishes it and refreshes the user
        /// agent in that order.
        /// </summary>
        private async Task ApplyUserInfo(UserInfoResponse userInfo)
        {
            // A null profile is published but not saved, so the previous "___usi" file stays on
            // disk.
            if (userInfo != null)
                await SaveUserInfo(userInfo).ConfigureAwait(false);
            UserInfo = userInfo;
            // Called after UserInfo has been assigned, so the refresh sees the new profile.
            _appInfo.RefreshUserAgent();
        }

        /// <summary>
        /// Gzip-compressed JSON under "___usi", the same name and compression LoadUserInfo reads
        /// back.
        /// </summary>
        private static Task SaveUserInfo(UserInfoResponse userInfo)
        {
            return SettingsManager.TrySavingJson(userInfo, "___usi", CompressionAlgorithm.GZIP);
        }

        /// <summary>
        /// Resets all per-account local data: profile, sync settings file, both tracker timestamp
        /// files, tracker state, favorites state and both submission queues.
        /// </summary>
        private async Task ClearUserInfo()
        {
            UserInfo = new UserInfoResponse();
            // Removing the sync settings and tracker timestamp files forces the next sync to start
            // as a first-time pull instead of reusing another account's server ids.
            await SettingsManager.ForceDeleteAsync("___ss").ConfigureAwait(false);
            await SettingsManager.ForceDeleteAsync("___cst").ConfigureAwait(false);
            await SettingsManager.ForceDeleteAsync("___pst").ConfigureAwait(false);
            await SettingsManager.ForceDeleteAsync("___dst").ConfigureAwait(false);
            // Trackers are recreated after their files are gone, so a new tracker cannot reload a
            // stale timestamp.
            ResetTrackers();
            await SettingsManager.ForceDeleteAsync("___usi").ConfigureAwait(false);
            // Drops the in-memory post sets and the delta state so the next account starts with
            // empty favorite and download knowledge.
            ClearState();
            _appInfo.RefreshUserAgent();
            // Pending favorite ("fq") and download ("dq") submissions belong to the old account
            // and are discarded rather than sent later.
            await SettingsManager.ForceDeleteAsync(AppFolder.Cache, "fq");
            await SettingsManager.ForceDeleteAsync(AppFolder.Cache, "dq");
        }

        /// <summary>
        /// Fetches the current user's profile and applies it; returns null when unauthenticated, on
        /// a non-OK status or after a forced logout.
        /// </summary>
        private async Task<UserInfoResponse> GetUserShortInfo()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return null;
         
            using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri((this.ApiUrl + "/user/short-info")), JwtTokenKind.AccessToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<UserInfoResponse>(_appInfo.HttpClient, request).ConfigureAwait(false);

                switch (response.Status)
                {
                    case HttpStatusCode.OK:
                        // When the server reports changed permissions, the access token is renewed
                        // from the refresh token and the call is retried once; the retry applies
                        // the result even if the flag is still set, because
                        // attemptedForcedTokenRenewal is now true.
                        if (!attemptedForcedTokenRenewal && response.Result.PermissionsChanged)
                        {
                            attemptedForcedTokenRenewal = true;
                            // Renewal must complete before the retry so the new request is built
                            // with the new access token.
                            await _authManager.PermissionsChangedRenewCredentials(JwtTokenKind.RefreshToken);
                            // Recursion depth is bounded to one extra call by the guard set just
                            // above.
                            return await this.GetUserShortInfo();
                        }
                        else
                        {
                            await ApplyUserInfo(response.Result).ConfigureAwait(false);
                            return response.Result;
                        }
                    // A rejected access token ends the session through AuthManager instead of
                    // keeping a profile that can no longer be used.
                    case HttpStatusCode.Unauthorized:
                        await _authManager.TryLoggingOut().ConfigureAwait(false);
                        return null;
                    // Other statuses leave the current UserInfo untouched.
                    default:
                        return null;
                }
            }
        }

        #region Sync

        /// <summary>
        /// Result of GetAccessToAsync: a ready-to-use booru profile for the favorites or downloads
        /// gallery, plus the service status explaining why it may be missing.
        /// </summary>
        internal class FavoritesAccessResponse
        {
            internal bool IsSuccessful => ServiceStatusCode == ServiceStatusCode.Ok;
            internal ServiceStatusCode ServiceStatusCode { get; set; }
            internal BooruProfile BooruProfile { get; set; }
        }

        /// <summary>
        /// Flags combine a phase with a qualifier, e.g. Pulling | FirstTime or Polling |
        /// ErrorDuringSync; callers test single phases with a bitwise AND, and 0 means no phase at
        /// all.
        /// </summary>
        [Flags]
        internal enum SettingsSyncStatus
        {
            Disabled = 0,
            /// <summary>
            /// None and Disabled share the value 0, so a status of either means no flag is set.
            /// </summary>
            None = Disabled,
            Polling = 1,
            Pulling = 2,
            Pushing = 4,
            FirstTime = 8,
            Synchronized = 16,
            OutOfSync = 32,
            Diverged = 64,
            ErrorDuringSync = 128
        }

        /// <summary>
        /// Per-settings-kind sync state plus delegates that read, clean, merge and write that kind
        /// of settings, so one generic pull/push routine serves both cloud and device settings.
        /// </summary>
        private class SettingsSyncTracker<T> where T : class
        {
            private ApiService _apiService;
            
            /// <summary>
            /// MD5 of the last sanitized settings JSON known to match the server; the empty initial
            /// value never equals a real checksum, so the first push after a reset always compares
            /// as changed.
            /// </summary>
            internal string LatestJsonMD5 = string.Empty;
            /// <summary>
            /// Returns the live settings object from State.SettingsSet; it may return null when no
            /// settings set exists yet.
            /// </summary>
            internal Func<T> FetchSettings;
            internal Action<T> ApplySettings;
            /// <summary>
            /// Produces the copy that is uploaded and checksummed, with device-local fields
            /// removed, so changes to those fields alone never trigger a push.
            /// </summary>
            internal Func<T, T> SanitizeSettings;
            /// <summary>
            /// Puts device-local fields from the current settings back into downloaded settings
            /// before they are applied.
            /// </summary>
            internal Func<T, T> PrepareToApplySettings;
            /// <summary>
            /// Replaces the local settings with defaults; called on both trackers when the server
            /// demands a reset.
            /// </summary>
            internal Action ResetSettings;

            internal SettingsSyncTracker(ApiService apiService)
            {
                _apiService = apiService;
            }
            
            #region Sync State
            
            /// <summary>
            /// One permit per tracker: a pull and a push of the same tracker never run at once, but
            /// cloud and device trackers run independently; the permit is not reentrant.
            /// </summary>
            internal SemaphoreSlim Semaphore = new (1, 1);
            /// <summary>
            /// Null means not yet loaded from disk or the server; a non-null value with a null
            /// SettingsId means the server holds nothing yet and the next push creates the record.
            /// </summary>
            internal SettingsTimestamp Timestamp;
            internal string Filename;
            /// <summary>
            /// Flag value matched against each server record's Target in the first pull, so only
            /// records for this kind are considered.
            /// </summary>
            internal SettingsTarget Target;
            /// <summary>
            /// When true, any update-time conflict makes the push create a separate server record;
            /// both trackers set it to false.
            /// </summary>
            internal bool DivergeOnConflict;
            /// <summary>
            /// Sent as the Global field of every push request.
            /// </summary>
            internal bool SettingsAreGlobal;
            /// <summary>
            /// False until a pull has compared local and server state at least once since the
            /// tracker was created; it decides whether the checksum baseline is computed and
            /// whether the next push is skipped.
            /// </summary>
            internal bool FirstPollCompleted;
            /// <summary>
            /// One-shot flag consumed by the next push that sees changed settings, so that push
            /// records the new checksum without uploading.
            /// </summary>
            internal bool SkipNextPush;

            private SettingsSyncStatus status;

            /// <summary>
            /// Changing the status also mirrors it to the device-information object registered
            /// through NotifySyncStatusAt, if any.
            /// </summary>
            internal SettingsSyncStatus Status
            {
                get => status;
                set
                {
                    // Repeated assignments of the same value neither notify nor reschedule
                    // anything.
                    if (status != value)
                    {
                        // Both trackers forward to the same device-information object, so
                        // whichever changed last is shown.
                        if (_apiService?.notifySyncStatusDeviceInfo != null && _apiService?.notifySyncStatusDeviceInfo?.SyncStatus != value)
                            Marshaller.MarshalTask(() =>
                            {
                                // Checked again inside the marshalled action because the
                                // registered object or its status may have changed before the
                                // action runs.
                                if (_apiService?.notifySyncStatusDeviceInfo != null && _apiService?.notifySyncStatusDeviceInfo?.SyncStatus != value)
                                    _apiService.notifySyncStatusDeviceInfo.SyncStatus = value;
                            });
                        status = value;
                    }
                }
            }
            
            #endregion
        }

        /// <summary>
        /// Builds fresh trackers with null timestamps, empty checksums and FirstPollCompleted
        /// false; called from the constructor and from ClearUserInfo.
        /// </summary>
        private void ResetTrackers()
        {
            // Cloud settings are account-wide (global) and use the timestamp file "___cst".
            CloudSettingsTracker = new SettingsSyncTracker<CloudSettings>(this)
            {
                Status = SettingsSyncStatus.Disabled,
                Target = SettingsTarget.Cloud,
                SettingsAreGlobal = true,
                Filename = "___cst",
                DivergeOnConflict = false,
                FetchSettings = () => State.SettingsSet?.CloudSettings,
                ApplySettings = newSettings =>
                {
                    State.SettingsSet.CloudSettings = newSettings;
                    SettingsHelper.ClearCache();
                },
                SanitizeSettings = originalSettings =>
                {
                    // The JSON round trip makes a detached copy, so the edits below never touch
                    // the live settings the app is using.
                    CloudSettings sanitizedSettings = JsonConvert.DeserializeObject<CloudSettings>(JsonConvert.SerializeObject(originalSettings));
                    
                    // Shared booru settings are never uploaded; the copy carries a fresh empty
                    // instance instead.
                    sanitizedSettings.SharedBoorusSettings = new SharedBoorusSettings();
                    foreach (var booruProfile in sanitizedSettings.BooruProfiles ?? Enumerable.Empty<BooruProfile>())
                    {
                        booruProfile.HasFavIco = false;
                        // Favicon flag, tag-bundle check time and ETag are reset to fixed values
                        // so they neither leak device state to the server nor change the checksum.
                        booruProfile.NextTagBundleCheckTime = new DateTime(2012, 12, 12);
                        booruProfile.TagBundleETag = null;
                        // Only handlers that implement IAuthenticableAPIHandler have credentials,
                        // and only those lose username and password in the uploaded copy.
                        if (booruProfile.BooruAPIHandler is IAuthenticableAPIHandler authenticableAPIHandler)
                        {
                            authenticableAPIHandler.Username = null;
                            authenticableAPIHandler.Password = null;
                        }
                    }
                    
                    return sanitizedSettings;
                },
                PrepareToApplySettings = sanitizedSettings =>
                {
                    // Reads the settings currently in use; their device-local values win over the
                    // downloaded ones.
                    var currentSettings = State.SettingsSet.CloudSettings;
                    
                    // Keeps the local shared booru settings when there are any, otherwise the
                    // empty instance from the download.
                    sanitizedSettings.SharedBoorusSettings = currentSettings.SharedBoorusSettings ?? sanitizedSettings.SharedBoorusSettings;
                    
                    foreach (var booruProfile in sanitizedSettings.BooruProfiles)
                    {
                        // A downloaded profile is matched to a local one only when both ID and
                        // UUID agree; unmatched profiles keep the reset values, including a
                        // handler without credentials.
                        var originalBooruProfile = currentSettings.BooruProfiles.FirstOrDefault(x => x.ID == booruProfile.ID && x.UUID == booruProfile.UUID);
                        if (originalBooruProfile != null)
                        {
                            booruProfile.HasFavIco = originalBooruProfile.HasFavIco;
                            booruProfile.NextTagBundleCheckTime = originalBooruProfile.NextTagBundleCheckTime;
                            booruProfile.TagBundleETag = originalBooruProfile.TagBundleETag;
                            // The whole local API handler object is reused, which is how local
                            // credentials survive a pull.
                            booruProfile.BooruAPIHandler = originalBooruProfile.BooruAPIHandler;
                        }
                    }
                    
                    return sanitizedSettings;
                },
                ResetSettings = () => {
                    // The previewing settings set receives the same new instance as the active
                    // one.
                    State.SettingsSet.CloudSettings = State.PreviewingSettingsSet.CloudSettings = new CloudSettings();
                },
            };

            // Device settings belong to one device (not global) and use the timestamp file
            // "___dst".
            DeviceSettingsTracker = new SettingsSyncTracker<DeviceSettings>(this)
            {
                Status = SettingsSyncStatus.Disabled,
                Target = SettingsTarget.Device,
                SettingsAreGlobal = false,
                Filename = "___dst",
                DivergeOnConflict = false,
                FetchSettings = () => State.SettingsSet?.DeviceSettings,
                ApplySettings = newSettings =>
                {
                    State.SettingsSet.DeviceSettings = newSettings;
                    SettingsHelper.ClearCache();
                },
                SanitizeSettings = originalSettings =>
                {
                    // Same detached-copy technique as the cloud tracker, so the live device
                    // settings stay untouched.
                    DeviceSettings sanitizedSettings = JsonConvert.DeserializeObject<DeviceSettings>(JsonConvert.SerializeObject(originalSettings));
                    
                    // Storage location and token are device-specific and are uploaded only as "/"
                    // and null.
                    sanitizedSettings.StoragePath = "/";
                    sanitizedSettings.StorageToken = null;
                    return sanitizedSettings;
                },
                PrepareToApplySettings = sanitizedSettings =>
                {
                    var currentSettings = State.SettingsSet.DeviceSettings;
                    
                    // Local non-null storage path and token take precedence over whatever was
                    // downloaded.
                    sanitizedSettings.StoragePath = currentSettings.StoragePath ?? sanitizedSettings.StoragePath;
                    sanitizedSettings.StorageToken = currentSettings.StorageToken ?? sanitizedSettings.StorageToken;
                    
                    return sanitizedSettings;
                },
                ResetSettings = () => {
                    // The active and previewing settings sets receive the same new instance.
                    State.SettingsSet.DeviceSettings = State.PreviewingSettingsSet.DeviceSettings = new DeviceSettings();
                },
            };
        }

        /// <summary>
        /// Starts sync after login: loads the sync choices, pulls each enabled settings kind, warms
        /// up gallery access and finally marks sync as initialized.
        /// </summary>
        internal async Task InitializeSync()
        {
            // Must complete first, because the checks below and every other sync entry point
            // dereference syncSettingsCache.
            await FetchSyncSettings().ConfigureAwait(false);

            if (syncSettingsCache.SyncAppSettings)
                await PullSettingsAsync(CloudSettingsTracker).ConfigureAwait(false);
            
            if (syncSettingsCache.SyncDeviceSettings)
                await PullSettingsAsync(DeviceSettingsTracker).ConfigureAwait(false);

            // Both calls run without being awaited; the first one to find favoritesInfo null
            // requests it through GetGalleriesInfo.
            _ = GetAccessToFavoritesAsync();
            _ = GetAccessToDownloadsAsync();

            // Set before the discarded tasks above finish; CanRunSync becomes true from here on,
            // given the other conditions hold.
            InitializedSync = true;
        }
        
        /// <summary>
        /// Pulls only cloud settings, and only when app-settings sync is on; requires
        /// FetchSyncSettings to have run.
        /// </summary>
        internal async Task PullSettingsAsync()
        {
            if (syncSettingsCache.SyncAppSettings)
                await PullSettingsAsync(CloudSettingsTracker).ConfigureAwait(false);
        }

        /// <summary>
        /// Pushes each enabled kind in turn, cloud first; each push returns early when its
        /// sanitized settings checksum is unchanged.
        /// </summary>
        internal async Task PushSettingsAsync()
        {
            if (syncSettingsCache.SyncAppSettings)
                await PushSettingsAsync(CloudSettingsTracker).ConfigureAwait(false);
            if (syncSettingsCache.SyncDeviceSettings)
                await PushSettingsAsync(DeviceSettingsTracker).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Registers the object that receives status updates from the trackers and seeds it with
        /// the cloud tracker's current status; passing null stops further updates.
        /// </summary>
        internal void NotifySyncStatusAt(DeviceInformation deviceInfo)
        {
            // The seed value is assigned through the marshaller, like the updates sent from the
            // Status setter.
            if (deviceInfo != null)
                Marshaller.MarshalTask(() => deviceInfo.SyncStatus = CloudSettingsTracker.Status);
            // Stored after scheduling the seed, so later status changes are forwarded to the new
            // object.
            notifySyncStatusDeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Both the logged-in flag and the account's sync flag must be true; a missing UserInfo
        /// counts as false.
        /// </summary>
        internal bool IsSyncEnabled => (UserInfo?.IsLoggedIn ?? false) && (UserInfo?.IsSyncEnabled ?? false);

        /// <summary>
        /// Also requires InitializeSync to have finished and the global State to be initialized and
        /// not restoring, so sync never runs against half-loaded settings.
        /// </summary>
        internal bool CanRunSync => IsSyncEnabled && InitializedSync && State.IsInitialized && !State.IsInRestoreProcess;

        internal bool CanSyncFavorites => CanRunSync && syncSettingsCache.SyncFavoritePosts;

        internal bool CanSyncDownloads => CanRunSync && syncSettingsCache.SyncAppSettings;

        /// <summary>
        /// Never returns null: returns the cached value, else the "___ss" file, else a new default
        /// SyncSettings, and caches whichever it returns.
        /// </summary>
        internal async Task<SyncSettings> FetchSyncSettings()
        {
            // Once cached, the file is not read again; only SaveSyncSettings replaces the cached
            // value.
            if (syncSettingsCache != null)
                return syncSettingsCache;

            SyncSettings syncSettings = null;
            FilePresence filePresence = await SettingsManager.ExistsAsync("___ss").ConfigureAwait(false);
            if (filePresence != FilePresence.NonExistent)
                syncSettings = await SettingsManager.TryLoadingJson<SyncSettings>("___ss", filePresence, CompressionAlgorithm.GZIP).ConfigureAwait(false);

            // A missing or unreadable file becomes default settings, which are cached but not
            // written back.
            return syncSettingsCache = syncSettings ?? new SyncSettings();
        }

        /// <summary>
        /// Updates the cache before writing, so readers see the new choices immediately.
        /// </summary>
        internal Task SaveSyncSettings(SyncSettings syncSettings)
        {
            // Later CanSync* checks and InitializeSync use this value right away.
            syncSettingsCache = syncSettings;
            return SettingsManager.TrySavingJson(syncSettings, "___ss", CompressionAlgorithm.GZIP);
        }

        /// <summary>
        /// Reads the account's sync choices from the server; it does not touch syncSettingsCache.
        /// </summary>
        internal async Task<SyncSettings> PullSyncSettings()
        {
            using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri(ApiUrl + "/sync-settings"), JwtTokenKind.AccessToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<SyncSettings>(_appInfo.HttpClient, request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return response.Result;
                // A failed request yields default settings rather than null.
                return new SyncSettings();
            }
        }

        /// <summary>
        /// Uploads the sync choices; the response is not inspected.
        /// </summary>
        internal async Task PushSyncSettings(SyncSettings syncSettings)
        {
            using (HttpRequestMessage request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(ApiUrl + "/sync-settings"), syncSettings, JwtTokenKind.AccessToken))
            {
                await Web.ResolveRequestAsRestResponse(_appInfo.HttpClient, request).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// Brings one settings kind up to date from the server in three stages: first-time
        /// discovery when no timestamp exists, a cheap timestamp poll, then a full download only
        /// when the server copy is newer.
        /// </summary>
        private async Task PullSettingsAsync<T>(SettingsSyncTracker<T> tracker) where T : class
        {
            // Without authentication no request is attempted and the tracker status is left as is.
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return;
            
            // Serializes this pull with any push of the same tracker; the finally block releases
            // the permit on every exit, including the early returns.
            await tracker.Semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // The timestamp is read from disk at most once; after that the in-memory copy is
                // used.
                if (tracker.Timestamp == null)
                {
                    FilePresence fp = await SettingsManager.ExistsAsync(tracker.Filename).ConfigureAwait(false);
                    if (fp != FilePresence.NonExistent)
                    {
                        // A saved timestamp shows that syncing happened before, so a disabled
                        // tracker is moved to Polling.
                        if (tracker.Status == SettingsSyncStatus.Disabled)
                            tracker.Status = SettingsSyncStatus.Polling;
                        tracker.Timestamp = await SettingsManager.TryLoadingJson<SettingsTimestamp>(tracker.Filename, fp, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                    }
                }

                // No timestamp anywhere means this device has never synced this kind: list all
                // server records and either adopt the newest one or mark the kind for a first
                // push.
                if (tracker.Timestamp == null)
                {
                    using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/settings"), JwtTokenKind.AccessToken))
                    {
                        var response = await Web.ResolveRequestAsRestResponse<List<SettingsResponse<T>>>(_appInfo.HttpClient, request).ConfigureAwait(false);

                        // "RS" asks for a reset: the session is ended and both trackers' settings,
                        // plus the global settings, go back to defaults.
                        if (response.ActionRequiredCode == "RS")
                        {
                            await _authManager.TryLoggingOut().ConfigureAwait(false);
                            CloudSettingsTracker.ResetSettings();
                            DeviceSettingsTracker.ResetSettings();
                            await SettingsHelper.ResetSettings().ConfigureAwait(false);
                        }
                        else if (response.IsSuccessStatusCode)
                        {
                            // A record is kept when its Target shares at least one flag with this
                            // tracker's Target.
                            var settings = response.Result.Where(x => (x.Target & tracker.Target) != 0);
                            if (settings.Any())
                            {
                                tracker.Status = SettingsSyncStatus.Pulling | SettingsSyncStatus.FirstTime;
                                // Keeps the record with the latest UpdatedAt; on equal times the
                                // later element in the list wins, because the comparison is
                                // strict.
                                var latestSettings = settings.Aggregate((i1, i2) => i1.UpdatedAt > i2.UpdatedAt ? i1 : i2);
                                tracker.Timestamp = new SettingsTimestamp
                                {
                                    SettingsId = latestSettings.SettingsId,
                                    UpdatedAt = latestSettings.UpdatedAt,
                                };
                                // Prepare restores device-local fields before the downloaded
                                // settings replace the current ones.
                                tracker.ApplySettings(tracker.PrepareToApplySettings != null ? tracker.PrepareToApplySettings(latestSettings.Json) : latestSettings.Json);
                                tracker.Status = SettingsSyncStatus.Synchronized;
                            }
                            else
                            {
                                // Nothing on the server yet: the next push will create the record.
                                tracker.Status = SettingsSyncStatus.Pushing | SettingsSyncStatus.FirstTime;
                                // A saved timestamp with a null SettingsId makes later pulls stop
                                // at the SettingsId check below until a push assigns an id.
                                tracker.Timestamp = new SettingsTimestamp { SettingsId = null, UpdatedAt = null };
                            }

                            // Stores the checksum of the now-current sanitized settings as the
                            // baseline, so a push right after this pull uploads nothing unless
                            // settings change again.
                            var latestJsonMD5 = ChecksumHelper.GetChecksumFor(JObject.FromObject(tracker.SanitizeSettings != null ? tracker.SanitizeSettings(tracker.FetchSettings()) : tracker.FetchSettings()).ToString(Formatting.None), ChecksumAlgorithm.MD5);
                            tracker.LatestJsonMD5 = latestJsonMD5;
                            tracker.FirstPollCompleted = true;
                            
                            // Saves the whole settings set, including anything just applied,
                            // before the timestamp; a failed list request skips both saves and
                            // leaves Timestamp null for the next attempt.
                            await SettingsHelper.SaveSettings(State.SettingsSet);

                            // Persisting the timestamp is what lets the next run skip this
                            // discovery stage.
                            await SettingsManager.TrySavingStatefulAsJson(tracker.Timestamp, AppFolder.Local, tracker.Filename, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                        }
                    }
                    // Discovery ends here; polling starts on the next call. A loaded timestamp
                    // with a null SettingsId also ends the pull, since there is no server record
                    // to poll.
                    return;
                }
                else if (tracker.Timestamp.SettingsId == null)
                    return;
                
                // Enters Polling unless a poll or pull phase is already shown, so Pulling |
                // FirstTime keeps its qualifier.
                if ((tracker.Status & SettingsSyncStatus.Polling) == 0 && (tracker.Status & SettingsSyncStatus.Pulling) == 0)
                    tracker.Status = SettingsSyncStatus.Polling;
                
                // Asks only for the record's timestamp, which avoids downloading settings that
                // have not changed.
                using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/settings/{tracker.Timestamp.SettingsId}/timestamp"), JwtTokenKind.AccessToken))
                {
                    var response = await Web.ResolveRequestAsRestResponse<SettingsTimestamp>(_appInfo.HttpClient, request).ConfigureAwait(false);

                    // Same reset as in the discovery stage, with the tracker then marked
                    // OutOfSync.
                    if (response.ActionRequiredCode == "RS")
                    {
                        await _authManager.TryLoggingOut().ConfigureAwait(false);
                        CloudSettingsTracker.ResetSettings();
                        DeviceSettingsTracker.ResetSettings();
                        await SettingsHelper.ResetSettings().ConfigureAwait(false);
                        tracker.Status = SettingsSyncStatus.OutOfSync;
                        return;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        // Only a strictly later server time leads to a download; equal times, or a
                        // null on either side, count as up to date.
                        if (response.Result.UpdatedAt > tracker.Timestamp.UpdatedAt)
                        {
                            if ((tracker.Status & SettingsSyncStatus.Pulling) == 0)
                                tracker.Status = SettingsSyncStatus.Pulling;
                        }
                        else
                        {
                            // Up to date: on the first poll the baseline checksum is taken from
                            // the local settings so the following push is a no-op.
                            tracker.Status = SettingsSyncStatus.Synchronized;
                            if (!tracker.FirstPollCompleted)
                            {
                                var latestJsonMD5 = ChecksumHelper.GetChecksumFor(JObject.FromObject(tracker.SanitizeSettings != null ? tracker.SanitizeSettings(tracker.FetchSettings()) : tracker.FetchSettings()).ToString(Formatting.None), ChecksumAlgorithm.MD5);
                                tracker.LatestJsonMD5 = latestJsonMD5;
                                tracker.FirstPollCompleted = true;
                            }
                            return;
                        }
                    }
                    else
                    {
                        // A failed poll keeps the existing timestamp and returns, so the next call
                        // polls again.
                        tracker.Status = SettingsSyncStatus.Polling | SettingsSyncStatus.ErrorDuringSync;
                        return;
                    }
                }

                // True when this is the tracker's first poll since it was created; it decides
                // below whether the next push is skipped.
                bool firstPollCompleted = !tracker.FirstPollCompleted;
                // Set before the download so a failing download still counts as the first poll.
                tracker.FirstPollCompleted = true;

                // The qualifier from an earlier status is dropped when entering Pulling from
                // another phase.
                if ((tracker.Status & SettingsSyncStatus.Pulling) == 0)
                    tracker.Status = SettingsSyncStatus.Pulling;
                
                // Downloads the full record only after the poll reported a newer server time.
                using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/settings/{tracker.Timestamp.SettingsId}"), JwtTokenKind.AccessToken))
                {
                    var response = await Web.ResolveRequestAsRestResponse<SettingsResponse<T>>(_appInfo.HttpClient, request).ConfigureAwait(false);

                    if (response.ActionRequiredCode == "RS")
                    {
                        await _authManager.TryLoggingOut().ConfigureAwait(false);
                        CloudSettingsTracker.ResetSettings();
                        DeviceSettingsTracker.ResetSettings();
                        await SettingsHelper.ResetSettings().ConfigureAwait(false);
                        tracker.Status = SettingsSyncStatus.OutOfSync;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        // Compared again because the record may differ from what the poll saw;
                        // e.g. a local time T with a server time later than T applies the
                        // download, while an equal time only marks the tracker Synchronized.
                        if (response.Result.UpdatedAt > tracker.Timestamp.UpdatedAt)
                        {
                            tracker.ApplySettings(tracker.PrepareToApplySettings != null ? tracker.PrepareToApplySettings(response.Result.Json) : response.Result.Json);
                            tracker.Timestamp.SettingsId = response.Result.SettingsId;
                            tracker.Timestamp.UpdatedAt = response.Result.UpdatedAt;

                            await SettingsHelper.SaveSettings(State.SettingsSet);

                            await SettingsManager.TrySavingStatefulAsJson(tracker.Timestamp, AppFolder.Local, tracker.Filename, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                            
                            tracker.Status = SettingsSyncStatus.Synchronized;
                        }
                        else
                            tracker.Status = SettingsSyncStatus.Synchronized;
                        
                        // After the first poll's download, LatestJsonMD5 still describes the
                        // settings from before it, so the next push would see a change;
                        // SkipNextPush makes that push record the new checksum without uploading.
                        if (firstPollCompleted)
                            tracker.SkipNextPush = true;
                    }
                    else if (response.Status == HttpStatusCode.NotFound)
                    {
                        // The server no longer has this record: the saved timestamp is deleted and
                        // Timestamp cleared, so the next pull restarts with discovery.
                        await SettingsManager.ForceDeleteAsync(tracker.Filename).ConfigureAwait(false);
                        tracker.Timestamp = null;
                        tracker.Status = SettingsSyncStatus.FirstTime | SettingsSyncStatus.OutOfSync;
                    }
                    else
                    {
                        // Other failures keep the timestamp, so a later pull retries the same
                        // record.
                        tracker.Status = SettingsSyncStatus.OutOfSync | SettingsSyncStatus.ErrorDuringSync;
                    }
                }
            }
            finally
            {
                // Released here rather than after each branch so early returns cannot keep the
                // tracker locked.
                tracker.Semaphore.Release();
            }
        }

        /// <summary>
        /// Uploads one settings kind when its sanitized JSON changed, sending the last known id and
        /// time so the server can detect a conflicting update; a conflict that favors the server
        /// ends with a pull.
        /// </summary>
        private async Task PushSettingsAsync<T>(SettingsSyncTracker<T> tracker) where T : class
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return;
            
            // Recorded inside the locked section and acted on only after the permit is released,
            // because PullSettingsAsync waits on the same non-reentrant semaphore.
            bool pullRequired = false;
            await tracker.Semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // The request is built from the sanitized copy, so credentials and device-local
                // fields never leave the device.
                SettingsSyncRequest request = new SettingsSyncRequest
                {
                    Global = tracker.SettingsAreGlobal,
                    Json = JObject.FromObject(tracker.SanitizeSettings != null ? tracker.SanitizeSettings(tracker.FetchSettings()) : tracker.FetchSettings()),
                    Target = tracker.Target,
                };
                
                // Same one-time disk load as in the pull, for a push that runs before any pull.
                if (tracker.Timestamp == null)
                {
                    FilePresence filePresence = await SettingsManager.ExistsAsync(tracker.Filename).ConfigureAwait(false);
                    if (filePresence != FilePresence.NonExistent)
                        tracker.Timestamp = await SettingsManager.TryLoadingJson<SettingsTimestamp>(tracker.Filename, filePresence, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                }

                // Without a timestamp the request carries no id or time and the server treats it
                // as new.
                if (tracker.Timestamp != null)
                {
                    request.SettingsId = tracker.Timestamp.SettingsId;
                    request.UpdatedAt = tracker.Timestamp.UpdatedAt;
                }

                // Compact formatting keeps the checksum aligned with the one computed by the pull,
                // which uses the same formatting.
                var newJsonMd5 = ChecksumHelper.GetChecksumFor(request.Json.ToString(Formatting.None), ChecksumAlgorithm.MD5);
                // Identical content means nothing to upload, and the status is left untouched.
                if (string.Compare(newJsonMd5, tracker.LatestJsonMD5, StringComparison.Ordinal) == 0)
                    return;
                // The checksum is recorded before the request is sent, whatever the request's
                // outcome.
                tracker.LatestJsonMD5 = newJsonMd5;

                // Consumes the flag set after the first pull, so only this single upload is
                // skipped.
                if (tracker.SkipNextPush)
                {
                    tracker.SkipNextPush = false;
                    return;
                }
                
                // FirstTime is added when no server record id is known yet.
                tracker.Status = (tracker.Timestamp != null && tracker.Timestamp.SettingsId != null) ? SettingsSyncStatus.Pushing : (SettingsSyncStatus.Pushing | SettingsSyncStatus.FirstTime);
                using (HttpRequestMessage httpRequest = _appInfo.PostAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/settings"), request, JwtTokenKind.AccessToken))
                {
                    var response = await Web.ResolveRequestAsRestResponse<SettingsTimestamp>(_appInfo.HttpClient, httpRequest).ConfigureAwait(false);

                    // "UT" signals an update-time conflict; the response then carries the server's
                    // timestamp for comparison.
                    if (response.ActionRequiredCode == "UT")
                    {
                        // The nullable comparison is false when either time is null, so a request
                        // without a known time falls through to the pull branch.
                        if (tracker.DivergeOnConflict || response.Result.UpdatedAt < request.UpdatedAt)
                        {
                            // Clearing the id makes the second post create a separate record
                            // instead of overwriting the newer server one.
                            request.SettingsId = null;
                            tracker.Status = SettingsSyncStatus.Pushing | SettingsSyncStatus.Diverged;
                            using (HttpRequestMessage httpRequest2 = _appInfo.PostAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/settings"), request, JwtTokenKind.AccessToken))
                            {
                                var response2 = await Web.ResolveRequestAsRestResponse<SettingsTimestamp>(_appInfo.HttpClient, httpRequest2).ConfigureAwait(false);

                                if (response2.IsSuccessStatusCode)
                                {
                                    tracker.Status = SettingsSyncStatus.Synchronized | SettingsSyncStatus.Diverged;
                                    if (tracker.Timestamp == null)
                                        tracker.Timestamp = response2.Result;
                                    else
                                    {
                                        tracker.Timestamp.SettingsId = response2.Result.SettingsId;
                                        tracker.Timestamp.UpdatedAt = response2.Result.UpdatedAt;
                                    }
                                    await SettingsManager.TrySavingStatefulAsJson(tracker.Timestamp, AppFolder.Local, tracker.Filename, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                                }
                                else
                                {
                                    tracker.Status = SettingsSyncStatus.Diverged | SettingsSyncStatus.ErrorDuringSync;
                                }
                            }
                        }
                        else
                        {
                            // The server copy is newer: the local change is not uploaded and the
                            // server settings are pulled once the permit is released.
                            tracker.Status = SettingsSyncStatus.Pulling | SettingsSyncStatus.OutOfSync;
                            // Acted on after the finally block below.
                            pullRequired = true;
                        }
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        // The returned timestamp becomes the new base for later conflict checks
                        // and polls, and is persisted.
                        tracker.Status = SettingsSyncStatus.Synchronized;
                        if (tracker.Timestamp == null)
                            tracker.Timestamp = response.Result;
                        else
                        {
                            tracker.Timestamp.SettingsId = response.Result.SettingsId;
                            tracker.Timestamp.UpdatedAt = response.Result.UpdatedAt;
                        }
                        await SettingsManager.TrySavingStatefulAsJson(tracker.Timestamp, AppFolder.Local, tracker.Filename, CompressionAlgorithm.GZIP).ConfigureAwait(false);
                    }
                    else
                    {
                        // The id tells whether an update or a first creation failed; the timestamp
                        // is left unchanged either way.
                        if (request.SettingsId != null)
                            tracker.Status = SettingsSyncStatus.OutOfSync | SettingsSyncStatus.ErrorDuringSync;
                        else
                            tracker.Status = SettingsSyncStatus.FirstTime | SettingsSyncStatus.ErrorDuringSync;
                    }
                }
            }
            finally
            {
                // Released before the follow-up pull so that pull can acquire the permit.
                tracker.Semaphore.Release();
            }

            // The follow-up pull takes its own permit; a push and its pull are therefore not
            // atomic with respect to other callers.
            if (pullRequired)
                await PullSettingsAsync(tracker).ConfigureAwait(false);
        }

        #endregion
        
        #region Device Management

        /// <summary>
        /// Built by ResetTrackers and replaced on every user-info clear; code that keeps a tracker
        /// reference across awaits may hold an outdated instance.
        /// </summary>
        SettingsSyncTracker<CloudSettings> CloudSettingsTracker;
        SettingsSyncTracker<DeviceSettings> DeviceSettingsTracker;
        /// <summary>
        /// Becomes true at the end of InitializeSync; this code never sets it back to false, even
        /// in ClearUserInfo.
        /// </summary>
        private bool InitializedSync = false;
        /// <summary>
        /// Target of status updates from both trackers, set by NotifySyncStatusAt; null means
        /// updates go nowhere.
        /// </summary>
        private DeviceInformation notifySyncStatusDeviceInfo;
        /// <summary>
        /// Null until FetchSyncSettings or SaveSyncSettings runs.
        /// </summary>
        private SyncSettings syncSettingsCache;
        
        /// <summary>
        /// Describes the current Android device for registration and device matching; the Key comes
        /// from the platform's secure Android ID setting, so it stays the same across calls on the
        /// same device.
        /// </summary>
        private DeviceInformation GetCurrentDeviceRegistrationRequest(string deviceName = null)
        {
            // Name falls back to the system "device_name" setting when no name is passed; the OS
            // version combines the SDK level with the release string.
            return new DeviceInformation
            {
                Key = global::Android.Provider.Settings.Secure.GetString(Microsoft.Maui.ApplicationModel.Platform.AppContext.ContentResolver, global::Android.Provider.Settings.Secure.AndroidId),
                Manufacturer = global::Android.OS.Build.Brand,
                Model = global::Android.OS.Build.Product,
                OperatingSystemKind = "Android",
                Name = deviceName ?? global::Android.Provider.Settings.Global.GetString(Microsoft.Maui.ApplicationModel.Platform.AppContext.ContentResolver, "device_name"),
                OperatingSystemName = global::Android.OS.Build.Display ?? "Android",
                OperatingSystemVersion = $"Android {(global::Android.OS.Build.VERSION.SdkInt)} ({(global::Android.OS.Build.VERSION.Release)})",
            };
        }

        /// <summary>
        /// Registers a device record for the account using the ID token rather than the access
        /// token; the raw response is returned for the caller to inspect.
        /// </summary>
        internal async Task<IRestResponse<DeviceInformationId>> RegisterDeviceAsync(DeviceInformation deviceInfo)
        {
            // Unauthenticated calls return a synthetic Unauthorized response without sending
            // anything.
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return new RestResponse<DeviceInformationId> { Status = HttpStatusCode.Unauthorized, Message = "NG" };
            
            // The device info is posted as given; this method does not fill it from
            // GetCurrentDeviceRegistrationRequest.
            using (HttpRequestMessage request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri((this.ApiUrl + "/user/device")), deviceInfo, JwtTokenKind.IdToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<DeviceInformationId>(_appInfo.HttpClient, request).ConfigureAwait(false);

                return response;
            }
        }

        /// <summary>
        /// Reads the server's record for the device tied to the current session.
        /// </summary>
        internal async Task<RestResponse<DeviceInformation>> GetCurrentDeviceInformationAsync()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return new RestResponse<DeviceInformation> { Status = HttpStatusCode.Unauthorized, Message = "NG" };

            // Uses the access token, unlike the registration and listing calls, which use the ID
            // token.
            using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri((this.ApiUrl + "/user/device")), JwtTokenKind.AccessToken))
            {
                return await Web.ResolveRequestAsRestResponse<DeviceInformation>(_appInfo.HttpClient, request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lists the account's devices, ranks each against this device and, on request, wraps the
        /// list with the choices a device-setup screen needs.
        /// </summary>
        internal async Task<(RestResponse<List<DeviceInformation>>, IEnumerable<DeviceInformation>)> GetDevicesInformationAsync(bool forSetupDevice, bool addNewAndAnonymousDeviceOptions)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return (new RestResponse<List<DeviceInformation>> { Status = HttpStatusCode.Unauthorized, Message = "NG" }, null);

            // Supplies the key for the query and the fields compared below.
            var deviceInfo = GetCurrentDeviceRegistrationRequest();
            
            // The current device key goes in the query so the server can set IsMatchingKey on the
            // record that has it.
            using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri((this.ApiUrl + "/user/devices?k=" + deviceInfo.Key)), JwtTokenKind.IdToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<List<DeviceInformation>>(_appInfo.HttpClient, request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // The checks run in priority order, so an entry named "Anonymous device" is
                    // never a Match; entries that satisfy none keep their MatchKind as received.
                    foreach (var deviceInfoItem in response.Result)
                    {
                        // Manufacturer, model and OS kind are compared case-insensitively, e.g.
                        // "Samsung" matches "samsung"; a null field on either side throws.
                        if (deviceInfoItem.Name == "Anonymous device")
                            deviceInfoItem.MatchKind = DeviceMatchKind.Anonymous;
                        else if (deviceInfoItem.IsMatchingKey)
                            deviceInfoItem.MatchKind = DeviceMatchKind.Match;
                        else if (deviceInfoItem.Manufacturer.ToLowerInvariant() == deviceInfo.Manufacturer.ToLowerInvariant() && deviceInfoItem.Model.ToLowerInvariant() == deviceInfo.Model.ToLowerInvariant() && deviceInfoItem.OperatingSystemKind.ToLowerInvariant() == deviceInfo.OperatingSystemKind.ToLowerInvariant())
                            deviceInfoItem.MatchKind = DeviceMatchKind.Similar;
                        else if (deviceInfoItem.OperatingSystemKind.ToLowerInvariant() == deviceInfo.OperatingSystemKind.ToLowerInvariant())
                            deviceInfoItem.MatchKind = forSetupDevice ? DeviceMatchKind.Compatible : DeviceMatchKind.NotMatching;
                    }

                    // Adds the synthetic options: a New entry for this device first, then the
                    // server list, an anonymous entry when none exists, and a "Do not sync" entry
                    // last.
                    if (addNewAndAnonymousDeviceOptions)
                    {
                        List<DeviceInformation> userServices = new List<DeviceInformation>();
                        // The New entry copies this device's details and is the only entry with
                        // MatchKind New; casting -1 sets every bit of its SyncSettingsReduced
                        // flags.
                        userServices.Add(new DeviceInformation
                        {
                            DeviceId = deviceInfo.DeviceId,
                            HasPin = false,
                            IsMatchingKey = true,
                            Key = deviceInfo.Key,
                            LastTimeSync = null,
                            Manufacturer = deviceInfo.Manufacturer,
                            MatchKind = DeviceMatchKind.New,
                            Model = deviceInfo.Model,
                            Name = deviceInfo.Name,
                            OperatingSystemKind = deviceInfo.OperatingSystemKind,
                            OperatingSystemName = deviceInfo.OperatingSystemName,
                            OperatingSystemVersion = deviceInfo.OperatingSystemVersion,
                            SyncSettingsReduced = (SettingsTarget)(-1),
                        });
                        // Sorted by the numeric MatchKind value; OrderBy is stable, so equal kinds
                        // keep the server's order.
                        userServices.AddRange(response.Result.OrderBy(x => (int)x.MatchKind));
                        // Only one anonymous entry is ever shown: the synthetic one is added only
                        // when the server list lacks it.
                        if (!userServices.Any(x => x.Name == "Anonymous device"))
                        {
                            userServices.Add(new DeviceInformation
                            {
                                HasPin = false,
                                IsMatchingKey = false,
                                Key = "anonymous",
                                LastTimeSync = null,
                                Manufacturer = "Unknown",
                                MatchKind = DeviceMatchKind.Anonymous,
                                Model = "device",
                                Name = "Anonymous device",
                                OperatingSystemKind = "???",
                                OperatingSystemName = "Unknown",
                                OperatingSystemVersion = "OS",
                                SyncSettingsReduced = (SettingsTarget)(-1),
                            });
                        }
                        // DeviceId 0 with MatchKind None stands for the opt-out choice.
                        userServices.Add(new DeviceInformation
                        {
                            DeviceId = 0,
                            HasPin = false,
                            IsMatchingKey = false,
                            LastTimeSync = null,
                            Manufacturer = "",
                            MatchKind = DeviceMatchKind.None,
                            Model = "",
                            Name = "Do not sync",
                            OperatingSystemKind = "",
                            OperatingSystemName = "",
                            OperatingSystemVersion = "",
                        });
                        return (response, userServices);
                    }
                }

                // Reached on failure or when no wrapping was asked for; the list is the server
                // result unchanged apart from MatchKind.
                return (response, response.Result);
            }
        }

        #endregion

        #region Device Access

        /// <summary>
        /// Loads the gallery summary that the favorites calls need and caches it in favoritesInfo;
        /// returns false when unauthenticated, without a galleries URL, or on any failed request.
        /// </summary>
        internal async Task<bool> GetGalleriesInfo()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return false;
            
            // The galleries URL comes from the loaded profile, so this only works after user info
            // with service URLs has been applied.
            if (userInfo.ServicesUrls.Galleries.Url == null)
                return false;
            
            using (HttpRequestMessage request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri(userInfo.ServicesUrls.Galleries.Url + "/short-info"), JwtTokenKind.AccessToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<FavoritesInfoResponse>(_appInfo.HttpClient, request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // Cached for later calls, which request it again only while it is still null.
                    favoritesInfo = response.Result;
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Gallery summary from GetGalleriesInfo; used to find the system "Default" gallery for
        /// every add, delete, check and access call.
        /// </summary>
        private FavoritesInfoResponse favoritesInfo;
        /// <summary>
        /// Both delta properties read through state, so they follow whichever ApiServiceState
        /// LoadState or ClearState installed.
        /// </summary>
        private Dictionary<string, List<long>> FavoritedPostsDelta => state.FavoritedPostsDelta;
        private Dictionary<string, List<long>> UnfavoritedPostsDelta => state.UnfavoritedPostsDelta;

        /// <summary>
        /// Only members marked JsonProperty are serialized, under the short keys "fpd" and "ufpd".
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private class ApiServiceState : IStatefulAsJson
        {
            /// <summary>
            /// Used by the SettingsManager stateful save and load helpers and excluded from the
            /// file itself.
            /// </summary>
            [JsonIgnore] string IStatefulAsJson.StateJson { get; set; }
            [JsonProperty("fpd")] internal Dictionary<string, List<long>> FavoritedPostsDelta { get; set; } = new Dictionary<string, List<long>>();
            [JsonProperty("ufpd")] internal Dictionary<string, List<long>> UnfavoritedPostsDelta { get; set; } = new Dictionary<string, List<long>>();
            /// <summary>
            /// False means memory has changes that are not yet on disk; AcknowledgeAs and
            /// AcknowledgeAsNot clear it when they record deltas.
            /// </summary>
            [JsonIgnore] internal bool IsMaterialized { get; private set; } = false;

            internal void NotifyStateChanged() => IsMaterialized = false;
            internal void NotifyStateMaterialized() => IsMaterialized = true;
        }
        
        /// <summary>
        /// Writes the delta state to the cache file "aps" only when it changed since the last save
        /// or load.
        /// </summary>
        internal async Task SaveState()
        {
            // Skipping unchanged state avoids rewriting the cache file on every call.
            if (!state.IsMaterialized)
            {
                string jsonString = null;
                bool jsonMaterialized;
                // Step 1 serializes while holding the lock object that AcknowledgeAs and
                // AcknowledgeAsNot use for FavoritedPostsDelta; the file write in step 2 runs
                // after the lock is released.
                lock (FavoritedPostsDelta)
                {
                    jsonMaterialized = SettingsManager.TrySavingLockedStatefulAsJsonStep1(state, ref jsonString);
                }

                // Step 2 runs only when step 1 reported produced JSON; the state is marked
                // materialized in either case.
                if (jsonMaterialized)
                    await SettingsManager.TrySavingLockedStatefulAsJsonStep2(state, jsonString, AppFolder.Cache, "aps", CompressionAlgorithm.None).ConfigureAwait(false);
                
                // A delta recorded between step 1 and this line is marked as saved without having
                // been written.
                state.NotifyStateMaterialized();
            }
        }
        
        /// <summary>
        /// Restores the persisted deltas and replays them into FavoritedPosts, so favorite marks
        /// made before a restart show again without a server check.
        /// </summary>
        internal async Task LoadState()
        {
            FilePresence filePresence = await SettingsManager.ExistsAsync(AppFolder.Cache, "aps").ConfigureAwait(false);
            if (filePresence != FilePresence.NonExistent)
            {
                var loadedState = await SettingsManager.TryLoadingStatefulAsJson<ApiServiceState>(AppFolder.Cache, "aps", filePresence, CompressionAlgorithm.None).ConfigureAwait(false);
                // The loaded object replaces the current state, so FavoritedPostsDelta and
                // UnfavoritedPostsDelta now read from it.
                state = loadedState;
                // Adds are replayed before removes, so a post present in both deltas ends up
                // absent from FavoritedPosts.
                foreach (var favoritedPostSet in FavoritedPostsDelta)
                {
                    if (!FavoritedPosts.TryGetValue(favoritedPostSet.Key, out var list))
                        FavoritedPosts.Add(favoritedPostSet.Key, list = new List<long>());
                    
                    foreach (var post in favoritedPostSet.Value)
                        list.AddBValue(post);
                }
                // Unfavorite deltas remove ids from FavoritedPosts, creating an empty list for an
                // unknown Fqdn.
                foreach (var unfavoritedPostSet in UnfavoritedPostsDelta)
                {
                    if (!FavoritedPosts.TryGetValue(unfavoritedPostSet.Key, out var list))
                        FavoritedPosts.Add(unfavoritedPostSet.Key, list = new List<long>());
                    
                    foreach (var post in unfavoritedPostSet.Value)
                        list.RemoveBValue(post);
                }
                // The state now matches the file, so the next SaveState does not rewrite it.
                loadedState.NotifyStateMaterialized();
            }
        }

        /// <summary>
        /// Replaces the post sets and state with new empty instances rather than clearing them in
        /// place.
        /// </summary>
        internal void ClearState()
        {
            FavoritedPosts = new Dictionary<string, List<long>>();
            DownloadedPosts = new Dictionary<string, List<long>>();
            state = new ApiServiceState();
        }
        
        /// <summary>
        /// Submits one post to the favorites or download history service; unauthenticated calls, a
        /// missing gallery summary, a missing service URL or a missing default gallery all return a
        /// synthetic Unauthorized response with -1 counts.
        /// </summary>
        private async Task<RestResponse<SubmitFavoritesResponse>> AddPostToAsync(ImageDataItem idi, HistoryKind historyKind)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return new RestResponse<SubmitFavoritesResponse> { Status = HttpStatusCode.Unauthorized, Message = "NG", Result = new SubmitFavoritesResponse { AddedPostsCount = -1, GalleryId = -1 } };

            // Queued before anything else, so the item stays on disk for SubmitQueuedItemsAsync
            // until a success removes it.
            await QueueForSubmissionAsync(historyKind, new ImageDataItem[] { idi });

            // The gallery summary is fetched lazily the first time any favorites call needs it.
            if (favoritesInfo == null)
            {
                if (!await GetGalleriesInfo())
                {
                    return new RestResponse<SubmitFavoritesResponse> { Status = HttpStatusCode.Unauthorized, Message = "NG", Result = new SubmitFavoritesResponse { AddedPostsCount = -1, GalleryId = -1 } };
                }
            }
            
            // The target gallery is the system gallery whose name is exactly "Default" by ordinal
            // comparison.
            var defaultGallery = favoritesInfo.Galleries.Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0).FirstOrDefault();

            // The kind selects which service URL receives the post.
            var parameters = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);
            if (parameters.Url == null || defaultGallery == null)
            {
                return new RestResponse<SubmitFavoritesResponse> { Status = HttpStatusCode.Unauthorized, Message = "NG", Result = new SubmitFavoritesResponse { AddedPostsCount = -1, GalleryId = -1 } };
            }
            
            // The request carries the current search tags, minus blacklisted, read-only and
            // separator tags.
            var favoriteRequest = new SubmitFavoritesRequest
            {
                Booru = new BooruReference { Name = idi.BooruProfile.Name, Fqdn = idi.BooruProfile.Fqdn },
                GalleryId = defaultGallery.GalleryId,
                OwnerId = defaultGallery.OwnerId,
                Post = idi,
                Search = State.SettingsSet.RuntimeSettings.Tags.Where(x => !x.IsBlacklisted && !x.IsReadOnly && !x.IsTagSeparator).ToArray(),
            };
            using (HttpRequestMessage request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(parameters.Url + "/add-post"), favoriteRequest, JwtTokenKind.AccessToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<SubmitFavoritesResponse>(_appInfo.HttpClient, request).ConfigureAwait(false);

                // A failed response leaves the queue file in place and the local sets unchanged.
                if (response.IsSuccessStatusCode)
                {
                    // Recorded as a delta so the favorite survives a restart through SaveState and
                    // LoadState.
                    AcknowledgeAs(historyKind, new ImageDataItem[] { idi }, true);
                    // Dequeued only after the server accepted the post.
                    await DequeueForSubmissionAsync(historyKind, new ImageDataItem[] { idi }).ConfigureAwait(false);
                }

                return response;
            }
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> AddPostToFavoritesAsync(ImageDataItem idi)
        {
            return AddPostToAsync(idi, HistoryKind.Favorite);
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> AddPostToDownloadsHistoryAsync(ImageDataItem idi)
        {
            return AddPostToAsync(idi, HistoryKind.Download);
        }
        
        /// <summary>
        /// Removes one post from favorites or download history; the guards and synthetic failure
        /// responses are the same as in AddPostToAsync.
        /// </summary>
        private async Task<RestResponse<SubmitFavoritesResponse>> DeletePostFromAsync(ImageDataItem idi, HistoryKind historyKind)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return new RestResponse<SubmitFavoritesResponse> { Status = HttpStatusCode.Unauthorized, Message = "NG", Result = new SubmitFavoritesResponse { AddedPostsCount = -1, GalleryId = -1 } };

            // Any queued add for this post is dropped first, so SubmitQueuedItemsAsync cannot
            // re-add it after the delete.
            await DequeueForSubmissionAsync(historyKind, new ImageDataItem[] { idi });

            if (favoritesInfo == null)
            {
                if (!await GetGalleriesInfo())
                {
                    return new RestResponse<SubmitFavoritesResponse> { Status = HttpStatusCode.Unauthorized, Message = "NG", Result = new SubmitFavoritesResponse { AddedPostsCount = -1, GalleryId = -1 } };
                }
            }
            
            var defaultGallery = favoritesInfo.Galleries.Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0).FirstOrDefault();

            var parameters = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);
            if (parameters.Url == null || defaultGallery == null)
            {
                return new RestResponse<SubmitFavoritesResponse> { Status = HttpStatusCode.Unauthorized, Message = "NG", Result = new SubmitFavoritesResponse { AddedPostsCount = -1, GalleryId = -1 } };
            }
            
            var deleteFavoriteRequest = new DeleteFavoriteRequest
            {
                Booru = new BooruReference { Name = idi.BooruProfile.Name, Fqdn = idi.BooruProfile.Fqdn },
                GalleryId = defaultGallery.GalleryId,
                OwnerId = defaultGallery.OwnerId,
                PostId = idi.PostId,
                Search = State.SettingsSet.RuntimeSettings.Tags.Where(x => !x.IsBlacklisted && !x.IsReadOnly && !x.IsTagSeparator).ToArray(),
            };
            using (HttpRequestMessage request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(parameters.Url + "/delete-post"), deleteFavoriteRequest, JwtTokenKind.AccessToken))
            {
                var response = await Web.ResolveRequestAsRestResponse<SubmitFavoritesResponse>(_appInfo.HttpClient, request).ConfigureAwait(false);

                // A failed delete leaves the local sets unchanged even though the queued add was
                // already dropped.
                if (response.IsSuccessStatusCode)
                {
                    // For favorites this removes the id from FavoritedPosts and its delta and adds
                    // it to the unfavorite delta; for downloads only DownloadedPosts changes.
                    AcknowledgeAsNot(historyKind, new ImageDataItem[] { idi }, true);
                }

                return response;
            }
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> DeletePostFromFavoritesAsync(ImageDataItem idi)
        {
            return DeletePostFromAsync(idi, HistoryKind.Favorite);
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> DeletePostFromDownloadsHistoryAsync(ImageDataItem idi)
        {
            return DeletePostFromAsync(idi, HistoryKind.Download);
        }

        /// <summary>
        /// Marks posts as present in local sets: collections[0] lists dictionaries to add into,
        /// collections[1] dictionaries to remove from.
        /// </summary>
        private void AcknowledgeAs(HistoryKind historyKind, IEnumerable<ImageDataItem> idis, bool asDelta = false)
        {
            // Favorites with asDelta add to FavoritedPosts and FavoritedPostsDelta and remove from
            // UnfavoritedPostsDelta; favorites without it touch only FavoritedPosts; downloads
            // touch only DownloadedPosts, whatever asDelta is.
            Dictionary<string, List<long>>[][] collections = historyKind == HistoryKind.Favorite
                ? asDelta ? new Dictionary<string, List<long>>[][] { new Dictionary<string, List<long>>[] { FavoritedPosts, FavoritedPostsDelta }, new Dictionary<string, List<long>>[] { UnfavoritedPostsDelta } } 
                    : new Dictionary<string, List<long>>[][] { new Dictionary<string, List<long>>[] { FavoritedPosts }, new Dictionary<string, List<long>>[] { } }
                : new Dictionary<string, List<long>>[][] { new Dictionary<string, List<long>>[] { DownloadedPosts }, new Dictionary<string, List<long>>[] { } };
            
            // Each dictionary is locked on its own, so the additions become visible set by set
            // rather than all at once.
            foreach (var collection in collections[0]) //[AddedCollections]
            {
                lock (collection)
                {
                    foreach (var idi in idis)
                    {
                        if (!collection.TryGetValue(idi.BooruProfile.Fqdn, out var list))
                            collection.Add(idi.BooruProfile.Fqdn, list = new List<long>());
                        list.AddBValue(idi.PostId);
                    }
                }
            }
            // Removing from the opposite delta keeps a post from being both favorited and
            // unfavorited in the persisted state.
            foreach (var collection in collections[1]) //[RemovedCollections]
            {
                lock (collection)
                {
                    foreach (var idi in idis)
                    {
                        if (!collection.TryGetValue(idi.BooruProfile.Fqdn, out var list))
                            collection.Add(idi.BooruProfile.Fqdn, list = new List<long>());
                        list.RemoveBValue(idi.PostId);
                    }
                }
            }

            // Only delta changes make the state dirty; plain acknowledgements are not persisted.
            if (asDelta)
                state.NotifyStateChanged();
        }

        /// <summary>
        /// Mirror image of AcknowledgeAs: ids are removed from the sets in collections[0] and added
        /// to those in collections[1].
        /// </summary>
        private void AcknowledgeAsNot(HistoryKind historyKind, IEnumerable<ImageDataItem> idis, bool asDelta = false)
        {
            // The same collection choice as in AcknowledgeAs, so favorites with asDelta add the id
            // to UnfavoritedPostsDelta and remove it from both favorite sets.
            Dictionary<string, List<long>>[][] collections = historyKind == HistoryKind.Favorite
                ? asDelta ? new Dictionary<string, List<long>>[][] { new Dictionary<string, List<long>>[] { FavoritedPosts, FavoritedPostsDelta }, new Dictionary<string, List<long>>[] { UnfavoritedPostsDelta } } 
                    : new Dictionary<string, List<long>>[][] { new Dictionary<string, List<long>>[] { FavoritedPosts }, new Dictionary<string, List<long>>[] { } }
                : new Dictionary<string, List<long>>[][] { new Dictionary<string, List<long>>[] { DownloadedPosts }, new Dictionary<string, List<long>>[] { } };
            
            foreach (var collection in collections[0]) //[AddedCollections]
            {
                // This added-collections loop takes the same lock as the matching loop in
                // AcknowledgeAs.
                lock (collection)
                {
                    foreach (var idi in idis)
                    {
                        if (!collection.TryGetValue(idi.BooruProfile.Fqdn, out var list))
                            collection.Add(idi.BooruProfile.Fqdn, list = new List<long>());
                        list.RemoveBValue(idi.PostId);
                    }
                }
            }
            // For favorites with asDelta this records the unfavorite, which LoadState replays
            // after a restart.
            foreach (var collection in collections[1]) //[RemovedCollections]
            {
                lock (collection)
                {
                    foreach (var idi in idis)
                    {
                        if (!collection.TryGetValue(idi.BooruProfile.Fqdn, out var list))
                            collection.Add(idi.BooruProfile.Fqdn, list = new List<long>());
                        list.AddBValue(idi.PostId);
                    }
                }
            }

            // Marks the state dirty so SaveState persists the changed deltas.
            if (asDelta)
                state.NotifyStateChanged();
        }

        /// <summary>
        /// Non-delta acknowledgement: only the in-memory FavoritedPosts changes and nothing is
        /// persisted.
        /// </summary>
        internal void AcknowledgeAsFavorited(IEnumerable<ImageDataItem> idis)
        {
            AcknowledgeAs(HistoryKind.Favorite, idis);
        }

        internal void AcknowledgeAsNotFavorited(IEnumerable<ImageDataItem> idis)
        {
            AcknowledgeAsNot(HistoryKind.Favorite, idis);
        }

        /// <summary>
        /// Answers from local knowledge only, without a request; false means not known as
        /// favorited, not confirmed absent.
        /// </summary>
        internal bool HadAlreadyBeenFavorited(ImageDataItem idi)
        {
            lock (FavoritedPosts)
            {
                // A missing booru profile is looked up under the empty key.
                return FavoritedPosts.TryGetValue(idi.BooruProfile?.Fqdn ?? "", out var list) && list.Contains(idi.PostId);
            }
        }

        internal bool HadAlreadyBeenDownloaded(ImageDataItem idi)
        {
            lock (DownloadedPosts)
            {
                return DownloadedPosts.TryGetValue(idi.BooruProfile?.Fqdn ?? "", out var list) && list.Contains(idi.PostId);
            }
        }
        
        /// <summary>
        /// Builds a booru profile that browses the account's favorites or downloads gallery through
        /// the standard API handler, or returns the status explaining why it cannot.
        /// </summary>
        private async Task<FavoritesAccessResponse> GetAccessToAsync(HistoryKind historyKind)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return new FavoritesAccessResponse { ServiceStatusCode = ServiceStatusCode.Unauthorized };

            if (favoritesInfo == null)
            {
                if (!await GetGalleriesInfo())
                {
                    return new FavoritesAccessResponse { ServiceStatusCode = ServiceStatusCode.Unavailable };
                }
            }
            
            // Found before the status check, the same way as in the add and delete calls.
            var defaultGallery = favoritesInfo.Galleries.Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0).FirstOrDefault();

            var parameters = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);
            // Any status other than Ok is passed back to the caller without a profile.
            if (parameters.ServiceStatusCode != ServiceStatusCode.Ok)
                return new FavoritesAccessResponse { ServiceStatusCode = parameters.ServiceStatusCode };

            var result = new BooruProfile
            {
                Name = historyKind == HistoryKind.Favorite ? "Favorites" : "Downloads",
                Fqdn = parameters.Url.Replace("https://", "") ?? "",
                Protocols = new List<string> { "https" },
                BooruAPIHandler = new StandardAPIHandler
                {
                    IsPersonalFavorites = historyKind == HistoryKind.Favorite,
                    IsGalleryMode = true,
                    GalleryId = defaultGallery.GalleryId,
                    OwnerId = defaultGallery.OwnerId,
                }
            };
            // Initializes the handler against the profile it belongs to before the profile is
            // handed out.
            result.BooruAPIHandler.Initialize(null, result);

            // Ok is the only status that reaches this line, so IsSuccessful is true here.
            return new FavoritesAccessResponse { BooruProfile = result, ServiceStatusCode = parameters.ServiceStatusCode };
        }

        internal Task<FavoritesAccessResponse> GetAccessToFavoritesAsync()
        {
            return GetAccessToAsync(HistoryKind.Favorite);
        }

        internal Task<FavoritesAccessResponse> GetAccessToDownloadsAsync()
        {
            return GetAccessToAsync(HistoryKind.Download);
        }

        /// <summary>
        /// Groups posts by booru Fqdn and sorts each group by descending post id; the server's
        /// check result lists its flags in exactly this group and item order.
        /// </summary>
        private IEnumerable<PostsGroup> GetGroupedForCheck(IEnumerable<ImageDataItem> idis)
        {
            var groups = new List<PostsGroup>();
            PostsGroup currentGroup = null;
            foreach (var idi in idis)
            {
                // A new run starts whenever the Fqdn changes from the previous item; the finished
                // run is merged into an existing group with the same Fqdn or added as a new group.
                if (currentGroup == null || !string.Equals(currentGroup.Booru.Fqdn, idi.BooruProfile.Fqdn))
                {
                    if (currentGroup != null)
                    {
                        // Merging keeps one group per Fqdn, e.g. items A:1, B:2, A:3 give groups A
                        // [1,3] and B [2], in order of first appearance.
                        var foundGroup = groups.Find(x => string.Equals(x.Booru.Fqdn, currentGroup.Booru.Fqdn));
                        if (foundGroup != null)
                        {
                            foundGroup.PostIds.AddRange(currentGroup.PostIds);
                            foundGroup.SourceItems.AddRange(currentGroup.SourceItems);
                        } 
                        else
                        {
                            groups.Add(currentGroup);
                        }
                        currentGroup = null;
                    }
                    // The group's booru reference carries only the Fqdn.
                    currentGroup = new PostsGroup
                    {
                        PostIds = new List<long>(),
                        SourceItems = new List<ImageDataItem>(),
                        Booru = new BooruReference { Fqdn = idi.BooruProfile.Fqdn },
                    };
                }
                currentGroup.PostIds.Add(idi.PostId);
                currentGroup.SourceItems.Add(idi);
            }
            // The last run is merged the same way after the loop ends.
            if (currentGroup != null)
            {
                var foundGroup = groups.Find(x => string.Equals(x.Booru.Fqdn, currentGroup.Booru.Fqdn));
                if (foundGroup != null)
                {
                    foundGroup.PostIds.AddRange(currentGroup.PostIds);
                    foundGroup.SourceItems.AddRange(currentGroup.SourceItems);
                } 
                else
                {
                    groups.Add(currentGroup);
                }
                currentGroup = null;
            }
            // Sorting gives A [3,1] for the example above; SourceItems are reordered to match
            // PostIds, so flags line up with items.
            foreach (var group in groups)
            {
                group.PostIds = group.PostIds.OrderByDescending(x => x).ToList();
                group.SourceItems = group.SourceItems.OrderByDescending(x => x.PostId).ToList();
            }
            
            return groups;
        }
        
        /// <summary>
        /// Marks posts as favorited from a server check result: one bit per source item, read in
        /// group order.
        /// </summary>
        private void ApplyCheckResult(IEnumerable<PostsGroup> postGroups, string result) {
            List<ImageDataItem> favoritedIdis = new List<ImageDataItem>();
            int index = 0;
            // Each decoded byte expands to eight flags, most significant bit first; trailing bits
            // beyond the item count are ignored.
            bool[] resultFlags = Convert.FromBase64String(result).SelectMany(x => GetBits(x)).ToArray();
            // Walks groups and items in the same order GetGroupedForCheck produced, consuming one
            // flag per item.
            foreach (var pg in postGroups)
            {
                foreach (var idi in pg.SourceItems)
                {
                    if (resultFlags[index++])
                        favoritedIdis.Add(idi);
                }
            }
            // Only positive flags are applied; a cleared bit does not remove a post that is
            // already marked.
            this.AcknowledgeAsFavorited(favoritedIdis);
        }

        /// <summary>
        /// Asks the server which of the given posts are in the gallery and applies the answer;
        /// returns the raw result so the caller can cache it, an empty string when no item can be
        /// favorited, or null when the check was not done.
        /// </summary>
        private async Task<string> CheckIfAre(HistoryKind historyKind, IEnumerable<ImageDataItem> idis, string cache = null)
        {
            if (idis == null || !idis.Any() || idis.First().F)
                return null;
            
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
                return null;
            
            if (favoritesInfo == null)
            {
                if (!await GetGalleriesInfo())
                {
                    return null;
                }
            }
            
            // Only non-null items whose booru handler can favorite are checked; the list is
            // materialized so the grouping and the later flag walk see the same items.
            idis = idis.Where(x => x != null && x.BooruProfile?.BooruAPIHandler?.CanFavorite == true).ToList();
            
            // An empty string means nothing to check, as opposed to null for a check that could
            // not run.
            if (!idis.Any())
                return string.Empty;
            
            var defaultGallery = favoritesInfo.Galleries.Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0).FirstOrDefault();
            
            // Only an Ok service status lets the check proceed.
            var parameters = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);
            if (parameters.ServiceStatusCode != ServiceStatusCode.Ok)
                return null;

            // Grouped once and reused for the request and for ApplyCheckResult, so the flag order
            // matches the order sent.
            var postGroups = GetGroupedForCheck(idis);

            // Checks against the system "Default" gallery, the same one used for adds and deletes.
            var checkIfFavoritedRequest = new CheckIfFavoriteRequest
            {
                GalleryId = defaultGallery.GalleryId,
                OwnerId = defaultGallery.OwnerId,
                PostsGroups = postGroups,
            };
            using (HttpRequestMessage request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(parameters.Url + "/check-if-present"), checkIfFavoritedRequest, JwtTokenKind.AccessToken))
            {
                // The result is read as a plain string and decoded later in ApplyCheckResult.
                var response = await Web.ResolveRequestAsStringRestResponse(_appInfo.HttpClient, request).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // Applied before returning, so local favorite marks update even if the caller
                    // ignores the result.
                    ApplyCheckResult(postGroups, response.Result);
                    return response.Result;
                }

                return null;
            }
        }

        /// <summary>
        /// Yields a byte's bits from most to least significant, e.g. 5 (00000101) gives false five
        /// times, then true, false, true.
        /// </summary>
        private static IEnumerable<bool> GetBits(byte b)
        {
            // The shift moves bit i to the lowest position and the remainder by two tests it.
            for (int i = 7; i >= 0; --i)
                yield return ((b >> i) % 2 == 0 ? 0 : 1) != 0;
        }
        
        /// <summary>
        /// Favorites variant of CheckIfAre; the returned string can later be replayed through
        /// CheckIfAreFavoritesWithCache.
        /// </summary>
        internal Task<string> CheckIfAreFavorites(IEnumerable<ImageDataItem> idis, string cache = null) 
        {
            return CheckIfAre(HistoryKind.Favorite, idis, cache);
        }
        
        /// <summary>
        /// Replays cached check results without a request: each (count, result) pair covers the
        /// next count items of the filtered list, regrouped the way the original check grouped
        /// them.
        /// </summary>
        internal void CheckIfAreFavoritesWithCache(IList<ImageDataItem> idis, IEnumerable<(int, string)> favoriteFlags) 
        {
            if (idis == null || !idis.Any())
                return;
            
            idis = idis.Where(x => x != null && x.BooruProfile?.BooruAPIHandler?.CanFavorite == true).ToList();
            
            if (!idis.Any())
                return;

            // Running offset into the filtered list, e.g. pairs (4, r1) and (6, null) over ten
            // items apply r1 to items 0–3 and skip items 4–9.
            int skips = 0;
            foreach (var flagset in favoriteFlags)
            {
                // Stops once every item has been covered, even if more pairs remain.
                if (skips >= idis.Count)
                    return;
                
                // A null result means that chunk was never checked, so it is skipped while the
                // offset still advances.
                if (flagset.Item2 != null)
                    ApplyCheckResult(GetGroupedForCheck(idis.Skip(skips).Take(flagset.Item1)), flagset.Item2);
                // Advancing by the pair's count keeps later chunks aligned with the item slices
                // they were checked against.
                skips += flagset.Item1;
            }
        }

        #endregion

        #region Queue for Submission

        /// <summary>
        /// Writes each item to a cache file so a submission that fails or never finishes can be
        /// sent later by SubmitQueuedItemsAsync.
        /// </summary>
        private async Task QueueForSubmissionAsync(HistoryKind historyKind, IEnumerable<ImageDataItem> idis)
        {
            try
            {
                // Favorites queue under "fq", downloads under "dq", the same folders ClearUserInfo
                // deletes and SubmitQueuedItemsAsync reads.
                string dir = historyKind == HistoryKind.Favorite ? "fq" : "dq";

                foreach (var idi in idis)
                {
                    string filename = dir + "/" + new Uri(idi.BooruProfile.URL).Host.Replace(".", "-") + "_" + idi.PostId.ToString();
                    // The item is written unless its existing file is reported as zero-sized.
                    if (await SettingsManager.ExistsAsync(AppFolder.Cache, filename) != FilePresence.SizeZero)
                        await SettingsManager.TrySavingJson(idi, AppFolder.Cache, filename, CompressionAlgorithm.BROTLI);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Deletes the queue files for the given posts; file names are built exactly as in
        /// QueueForSubmissionAsync, so both must stay in step.
        /// </summary>
        private async Task DequeueForSubmissionAsync(HistoryKind historyKind, IEnumerable<ImageDataItem> idis)
        {
            try
            {
                string dir = historyKind == HistoryKind.Favorite ? "fq" : "dq";

                foreach (var idi in idis)
                {
                    // The name depends on the profile URL's host; a profile URL different from the
                    // one used at queue time leaves the old file in place.
                    string filename = dir + "/" + new Uri(idi.BooruProfile.URL).Host.Replace(".", "-") + "_" + idi.PostId.ToString();
                    await SettingsManager.ForceDeleteAsync(AppFolder.Cache, filename);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Resends queued submissions, favorites first, with one counter shared by both queues so
        /// at most four posts are sent per call.
        /// </summary>
        internal async Task SubmitQueuedItemsAsync()
        {
            try
            {
                // Shared across both loops: e.g. with three favorites queued, only one download is
                // sent in the same call.
                int submittedItems = 0;
                
                // Only the deserialized items are kept from the folder read.
                var favoriteItems = (await FileManager.ReadObjectsFromJsonFolderAsync<ImageDataItem>(AppFolder.Cache, "fq", CompressionAlgorithm.BROTLI).ConfigureAwait(false))
                    .Select(x => x.Item2);
                // Gives the queued items a booru profile to use before they are submitted.
                DownloadManager.SetOptimalBooruProfileForView(favoriteItems, null);
                foreach (var idi in favoriteItems)
                {
                    // The fifth increment stops the loop; the download loop then stops on its
                    // first item as well.
                    if (++submittedItems > 4)
                        break;
                    await AddPostToFavoritesAsync(idi);
                }
                
                // Read only after the favorites loop, so favorite submissions made above are
                // already removed from the "fq" folder.
                var downloadItems = (await FileManager.ReadObjectsFromJsonFolderAsync<ImageDataItem>(AppFolder.Cache, "dq", CompressionAlgorithm.BROTLI).ConfigureAwait(false))
                    .Select(x => x.Item2);
                DownloadManager.SetOptimalBooruProfileForView(downloadItems, null);
                foreach (var idi in downloadItems)
                {
                    // Each submission re-queues its item, and only a success removes it.
                    if (++submittedItems > 4)
                        break;
                    await AddPostToDownloadsHistoryAsync(idi);
                }
            }
            catch (Exception)
            {
                
            }
        }

        #endregion

        #region Enums

        /// <summary>
        /// Selects the queue folder, service URL and local post set used by the shared add, delete,
        /// check and access routines.
        /// </summary>
        enum HistoryKind
        {
            Favorite = 0,
            Download
        }

        #endregion
    }
}

/*
 * Holds which data kinds a device syncs and converts between these booleans and the packed
 * SettingsTarget value stored on DeviceInformation.
 */
using BooruNav.Models.ApiService;
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class SyncSettings
    {
        [JsonProperty("as")]
        internal bool SyncAppSettings { get; set; } = false;
        [JsonProperty("ds")]
        internal bool SyncDeviceSettings { get; set; } = false;
        [JsonProperty("fp")]
        internal bool SyncFavoritePosts { get; set; } = false;
        /// <summary>
        /// Downloads and tags history always read true and drop writes, so the constructor's
        /// assignments to them have no effect and both bits are always packed.
        /// </summary>
        [JsonProperty("dh")] // reserved, but not used.
        internal bool SyncDownloadsHistory { get => true; set { } }
        [JsonProperty("th")] // reserved, but not used.
        internal bool SyncTagsHistory { get => true; set { } }

        public SyncSettings() { }

        internal SyncSettings(SettingsTarget syncSettingsReduced) 
        { 
            SyncAppSettings = syncSettingsReduced.HasFlag(SettingsTarget.Cloud);
            SyncDeviceSettings = syncSettingsReduced.HasFlag(SettingsTarget.Device);
            SyncFavoritePosts = syncSettingsReduced.HasFlag(SettingsTarget.Favorites);
            SyncDownloadsHistory = syncSettingsReduced.HasFlag(SettingsTarget.Downloads);
            SyncTagsHistory = syncSettingsReduced.HasFlag(SettingsTarget.Tags);
        }

        /// <summary>
        /// Shifts each flag to its bit (app 0, device 2, favorites 12, downloads 13, tags 14); e.g.
        /// app plus favorites gives 1 | 4096 | 8192 | 16384 = 28673.
        /// </summary>
        internal SettingsTarget ToSyncSettingsReduced() =>
            (SettingsTarget)(((SyncAppSettings ? 1 : 0) << 0) | ((SyncDeviceSettings ? 1 : 0) << 2)
                | ((SyncFavoritePosts ? 1 : 0) << 12) | ((SyncDownloadsHistory ? 1 : 0) << 13) | ((SyncTagsHistory ? 1 : 0) << 14));

        /// <summary>
        /// Copies by packing and unpacking rather than field by field.
        /// </summary>
        internal SyncSettings Clone() => new(ToSyncSettingsReduced());
    }
}

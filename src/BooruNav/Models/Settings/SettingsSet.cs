/*
 * Root settings object that owns five sections (cloud, device, local, roaming, runtime) and links
 * each back to itself whenever it is created or replaced. Only the first four are serialized,
 * because RuntimeSettings is ignored. The class also serves the tag identifier, super safe filter
 * and booru client interfaces by reading and writing values in those sections, mostly through
 * LocalSettings.SelectedBooruProfileItem, so those consumers never touch the sections directly.
 */
using BooruNav.Services;
using DalbeNia.AndroidCommon.Helpers;
using DalbeNia.Booru.Interfaces;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using Newtonsoft.Json;
using BooruNav.Interfaces;
using BooruNav.Helpers;
using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SettingsSet : ObservableObject, ITagIdentifierSettings, ISuperSafeFilterSettings, IBooruClientSettings
    {
        private CloudSettings cloudSettings = new();
        private DeviceSettings deviceSettings = new();
        private LocalSettings localSettings = new();
        private RoamingSettings roamingSettings = new();
        private RuntimeSettings runtimeSettings = new();

        /// <summary>
        /// Each section setter stores the value, then points the new section's SettingsSet back
        /// here; a null section is stored but left unlinked.
        /// </summary>
        [JsonProperty]
        public CloudSettings CloudSettings
        {
            get => cloudSettings;
            set
            {
                SetProperty(ref cloudSettings, value);
                if (cloudSettings != null)
                {
                    cloudSettings.SettingsSet = this;
                }
            }
        }

        [JsonProperty]
        public DeviceSettings DeviceSettings
        {
            get => deviceSettings;
            set
            {
                SetProperty(ref deviceSettings, value);
                if (deviceSettings != null)
                {
                    deviceSettings.SettingsSet = this;
                }
            }
        }

        [JsonProperty]
        public LocalSettings LocalSettings
        {
            get => localSettings;
            set
            {
                SetProperty(ref localSettings, value);
                if (localSettings != null)
                {
                    localSettings.SettingsSet = this;
                }
            }
        }

        [JsonProperty]
        public RoamingSettings RoamingSettings
        {
            get => roamingSettings;
            set
            {
                SetProperty(ref roamingSettings, value);
                if (roamingSettings != null)
                {
                    roamingSettings.SettingsSet = this;
                }
            }
        }

        /// <summary>
        /// Runtime data such as the current tags is kept out of JSON, yet it is linked like the
        /// other sections.
        /// </summary>
        [JsonIgnore]
        public RuntimeSettings RuntimeSettings
        {
            get => runtimeSettings;
            set
            {
                SetProperty(ref runtimeSettings, value);
                if (runtimeSettings != null)
                {
                    runtimeSettings.SettingsSet = this;
                }
            }
        }

        /// <summary>
        /// The field initializers bypass the property setters, so the back-links for the initial
        /// sections must be set here or those sections would not refer to this set.
        /// </summary>
        public SettingsSet()
        {
            cloudSettings.SettingsSet = this;
            deviceSettings.SettingsSet = this;
            localSettings.SettingsSet = this;
            roamingSettings.SettingsSet = this;
            runtimeSettings.SettingsSet = this;
        }

        #region Tag Identifier

        /// <summary>
        /// Explicit interface members are reachable only through an ITagIdentifierSettings
        /// reference, keeping them off the public surface of SettingsSet.
        /// </summary>
        [JsonIgnore]
        bool ITagIdentifierSettings.IsEnabled => DeviceSettings.UseTagIdentifier;
        [JsonIgnore]
        bool ITagIdentifierSettings.IsAnyProfileSelected => this.LocalSettings.SelectedBooruProfileItem != null;
        [JsonIgnore]
        string ITagIdentifierSettings.Fqdn => this.LocalSettings.SelectedBooruProfileItem?.FQDN ?? string.Empty;
        [JsonIgnore]
        bool ITagIdentifierSettings.SafeMode => SettingsHelper.IsDefaultSafebooru(this.LocalSettings.SelectedBooruProfileItem);
        [JsonIgnore]
        string ITagIdentifierSettings.SpecificTBETag
        {
            // Per-profile value: reads fall back to an empty string when no profile is selected,
            // and writes are then silently dropped.
            get
            {
                return this.LocalSettings.SelectedBooruProfileItem?.TagBundleETag ?? string.Empty;
            }
            set
            {
                if (this.LocalSettings.SelectedBooruProfileItem != null)
                {
                    this.LocalSettings.SelectedBooruProfileItem.TagBundleETag = value;
                }
            }
        }
        [JsonIgnore]
        DateTime ITagIdentifierSettings.SpecificTBTimestamp
        {
            get
            {
                // Without a selected profile this returns seven days before now, computed afresh
                // on each read, and writes are dropped.
                return this.LocalSettings.SelectedBooruProfileItem?.NextTagBundleCheckTime ?? DateTime.Now.AddDays(-7);
            }
            set
            {
                if (this.LocalSettings.SelectedBooruProfileItem != null)
                {
                    this.LocalSettings.SelectedBooruProfileItem.NextTagBundleCheckTime = value;
                }
            }
        }
        [JsonIgnore]
        string ITagIdentifierSettings.DefaultTBETag
        {
            get
            {
                // Default and macro bundle values live on LocalSettings itself, so they do not
                // change when the selected profile changes.
                return this.LocalSettings.DefaultTBETag ?? string.Empty;
            }
            set
            {
                this.LocalSettings.DefaultTBETag = value;
            }
        }
        [JsonIgnore]
        DateTime ITagIdentifierSettings.DefaultTBTimestamp 
        { 
            get
            {
                return this.LocalSettings.DefaultTBTimestamp;
            }
            set
            {
                this.LocalSettings.DefaultTBTimestamp = value;
            }
        }
        [JsonIgnore]
        string ITagIdentifierSettings.MacroTBETag
        {
            get
            {
                return this.LocalSettings.MacroTBETag ?? string.Empty;
            }
            set
            {
                this.LocalSettings.MacroTBETag = value;
            }
        }
        [JsonIgnore]
        DateTime ITagIdentifierSettings.MacroTBTimestamp
        {
            get
            {
                return this.LocalSettings.MacroTBTimestamp;
            }
            set
            {
                this.LocalSettings.MacroTBTimestamp = value;
            }
        }
        /// <summary>
        /// Both server maps come from State.NewsManager at read time rather than from stored
        /// settings.
        /// </summary>
        [JsonIgnore]
        IDictionary<string, string> ITagIdentifierSettings.AvailableTagsBundlesServers => State.NewsManager.AvailableTagsBundlesServers;
        [JsonIgnore]
        IDictionary<string, string> ITagIdentifierSettings.AvailableTagSuggestionsServers => State.NewsManager.AvailableTagsSuggestionsServers;

        /// <summary>
        /// Saves the whole set through SettingsHelper.SaveSettings, not just the tag identifier
        /// values.
        /// </summary>
        async Task ITagIdentifierSettings.SaveAsync() => await SettingsHelper.SaveSettings(this);
        #endregion

        #region Local Tag Suggestions
        [JsonIgnore]
        bool ITagIdentifierSettings.UseLocalTagSuggestions => DeviceSettings.UseLocalTagSuggestions;
        #endregion

        #region Super Safe Filter
        [JsonIgnore]
        bool ISuperSafeFilterSettings.IsEnabled
        {
            // Checks in order: the default Safebooru profile is always enabled; a Standard or
            // Danbooru handler returns the negation of its Explicit flag, so a Standard filter
            // without Explicit returns true and with it returns false without reaching later
            // checks; any handler implementing either filtered interface returns true. Everything
            // else, including the exception thrown when no profile is selected and BooruAPIHandler
            // is read from null, ends as false.
            get 
            {
                try
                {
                    if (SettingsHelper.IsDefaultSafebooru(this.LocalSettings.SelectedBooruProfileItem)) 
                        return true;

                    var boorusProfile = LocalSettings.SelectedBooruProfileItem;

                    if (boorusProfile.BooruAPIHandler.ContentFilterType == ContentFilterType.Standard
                        && boorusProfile.BooruAPIHandler as IStandardContentFilterableAPIHandler is { } standardContentFilterableAPIHandler)
                        return !standardContentFilterableAPIHandler.StandardContentFilter.HasFlag(StandardContentFilter.Explicit);

                    if (boorusProfile.BooruAPIHandler.ContentFilterType == ContentFilterType.Danbooru
                        && boorusProfile.BooruAPIHandler as IDanbooruContentFilterableAPIHandler is { } danbooruContentFilterableAPIHandler)
                        return !danbooruContentFilterableAPIHandler.DanbooruContentFilter.HasFlag(DanbooruContentFilter.Explicit);

                    if (boorusProfile.BooruAPIHandler as ISuperSafeFilteredAPIHandler != null || boorusProfile.BooruAPIHandler as IStrengthenedFilteringAPIHandler != null)
                        return true;
                }
                catch (Exception)
                {
                }

                return false;
            }
        }
        string ISuperSafeFilterSettings.Fqdn => this.LocalSettings.SelectedBooruProfileItem?.FQDN ?? string.Empty;
        /// <summary>
        /// Null-conditional on both LocalSettings and the profile, so this yields null when either
        /// is missing.
        /// </summary>
        SuperSafeFilterDataDefinition ISuperSafeFilterSettings.SSFD => this.LocalSettings?.SelectedBooruProfileItem?.SSFD;
        #endregion

        #region Dapi rguments
        /// <summary>
        /// Booru client values map onto sections: content filters are shared across boorus through
        /// CloudSettings.SharedBoorusSettings, and Tags come from RuntimeSettings, so this class
        /// does not persist them.
        /// </summary>
        bool IBooruClientSettings.UseATagForContentFiltering { get => DeviceSettings.UseATagForContentFiltering; }
        bool IBooruClientSettings.FilterBlacklistsLocally { get => CloudSettings.FilterBlacklistsLocally; }
        IList<TagReference> IBooruClientSettings.Tags => RuntimeSettings.Tags;
        StandardContentFilter IBooruClientSettings.StandardContentFilter { get => CloudSettings.SharedBoorusSettings.StandardContentFilter; set => CloudSettings.SharedBoorusSettings.StandardContentFilter = value; }
        DanbooruContentFilter IBooruClientSettings.DanbooruContentFilter { get => CloudSettings.SharedBoorusSettings.DanbooruContentFilter; set => CloudSettings.SharedBoorusSettings.DanbooruContentFilter = value; }
        #endregion
    }
}

/*
 * Persisted settings for one booru site: name, host, protocol list and API handler, written to
 * JSON under short keys. Write-only long-named properties still read the same values from the long
 * keys. The profile owns its handler: assigning one detaches the old handler and initializes the
 * new one with this profile. It also fetches and caches the site's favicon under a hashed file
 * name and derives lazy identifiers. It works out a starting page and skip count from a filter
 * definition that is looked up once per host.
 */
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.BooruClient.Helpers;
using static DalbeNia.BooruClient.Helpers.LanguageHelper;
using System.IO;
using BooruNav.Services;
using DalbeNia.Common.Enums;

namespace DalbeNia.BooruClient.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BooruProfile : ObservableObject
    {
        internal bool IsDefaultSafebooru => FQDN == "safebooru.org";

        internal bool IsBlank { get; set; }
        internal bool IsCommand { get; set; }

        /// <summary>
        /// A new Uri is built on every read, from FavIcoPath resolved inside the app-specific
        /// folder.
        /// </summary>
        internal Uri FavIcoUri => new Uri(FileManager.GetItemPath(AppFolder.AppSpecific, FavIcoPath, true));

        /// <summary>
        /// Hashing the host gives each profile its own favicon file under Cache, and the same host
        /// always maps to the same name.
        /// </summary>
        internal string FavIcoPath => "Cache" + System.IO.Path.DirectorySeparatorChar + ChecksumHelper.GetChecksumFor(FQDN + "-favicon.ico", ChecksumAlgorithm.SHA1B) + "-favicon.ico";

        private string FavIcoSource
        {
            get
            {
                if(this.Protocols?.Count > 0 && !string.IsNullOrEmpty(this.FQDN)) return this.Protocols[0] + "://" + this.FQDN.Split('/')[0] + "/favicon.ico";
                return null;
            }
        }

        internal bool TriedFetchingFavico { get; set; }

        private bool hasFavIco = false;
        [JsonProperty(PropertyName = "ico")]
        internal bool HasFavIco
        {
            get
            {
                return hasFavIco;
            }
            set
            {
                // Setting true also marks the fetch as tried. Only a real change raises
                // notifications for FavIcoPath and FavIcoUri, so observers re-read the icon
                // location.
                if(value && !TriedFetchingFavico) TriedFetchingFavico = true;

                if(SetProperty(ref hasFavIco, value))
                {
                    OnPropertyChanged(nameof(FavIcoPath));
                    OnPropertyChanged(nameof(FavIcoUri));
                }
            }
        }

        internal async Task TryUpdateParametersAsync()
        { // Try to get parameters.
            // Returns quietly unless there is a handler, a non-blank host and at least one
            // protocol on the handler's own profile.
            if(BooruAPIHandler == null || string.IsNullOrWhiteSpace(FQDN) || !(BooruAPIHandler?.BooruProfile?.Protocols?.Count > 0)) return;

            try
            {
                // Parameters are fetched only while the filter type is still Unknown, so once it
                // is detected later calls do nothing. PrepareIfNeeded must run before
                // UpdateParametersAsync.
                if(BooruAPIHandler.DetectedContentFilterType == BooruContentFilterType.Unknown)
                {
                    await BooruAPIHandler.PrepareIfNeeded();
                    await BooruAPIHandler.UpdateParametersAsync();
                }
            }
            catch(Exception) { /* Discard faults. */ }
        }

        internal async Task<bool> TryFetchFavIco()
        {
            // The same guard as TryUpdateParametersAsync. Because it rejects a blank host and an
            // empty protocol list, FavIcoSource is never null when it is used below.
            if(BooruAPIHandler == null || string.IsNullOrWhiteSpace(FQDN) || !(BooruAPIHandler?.BooruProfile?.Protocols?.Count > 0)) return false;

            // Marked before the request, so a failed or thrown fetch still counts as tried.
            if(!TriedFetchingFavico) TriedFetchingFavico = true;

            try
            {
                var favIconResponse = await Web.GetRestResponseFromJson(await BooruAPIHandler.GetHttpClientAsync(), BooruAPIHandler.GetImageRequestTo(new Uri(FavIcoSource)), Name);
                // Only an OK status writes a file. Any other status, or any exception, returns
                // false and leaves the existing icon untouched.
                if(favIconResponse.Status == System.Net.HttpStatusCode.OK)
                {
                    // Check for existence of existing file.
                    if(HasFavIco)
                    {
                        // The old file is deleted and HasFavIco is cleared before the new file is
                        // written. Observers therefore see false and then true, which raises the
                        // path notifications again.
                        if(await FileManager.ExistsAsync(AppFolder.AppSpecific, FavIcoPath)) await FileManager.DeleteAsync(AppFolder.AppSpecific, FavIcoPath);
                        HasFavIco = false;
                    }

                    await FileManager.CreateFileAsyncSafe(AppFolder.AppSpecific, FavIcoPath, favIconResponse.Result, CompressionAlgorithm.None);
                    HasFavIco = true;
                    return true;
                }
            }
            catch(Exception) { /* Discard faults. */ }

            return false;
        }

        internal string id;
        internal string ID
        {
            get
            {
                if(id == null)
                {
                    // Computed lazily from FQDN and then cached, so a later change to FQDN keeps
                    // the old ID unless id is reset. It has no JsonProperty, so it is recomputed
                    // after each load.
                    id = ChecksumHelper.GetChecksumFor(FQDN, ChecksumAlgorithm.SHA1B);
                }

                return id;
            }
            set
            {
                id = value;
            }
        }

        internal string uuid;
        [JsonProperty(PropertyName = "U")] // Short: UUID.
        internal string UUID
        {
            get
            {
                if(uuid == null)
                {
                    // Hashes the current ticks plus a random int. The property is serialized under
                    // "U", so once written the same UUID comes back on the next load.
                    uuid = ChecksumHelper.GetChecksumFor(DateTime.Now.Ticks.ToString() + RandomGenerator.GetRandom(int.MinValue, int.MaxValue).ToString(), ChecksumAlgorithm.SHA1B);
                }

                return uuid;
            }
            set
            {
                uuid = value;
            }
        }

        internal bool IsTestProfile { get; set; }


        [JsonIgnore]
        internal bool TlsPrewarmed { get; set; }

        private BooruAPIHandler booruAPIHandler;
        [JsonProperty(PropertyName = "bah")]
        [JsonConverter(typeof(BooruAPIHandlerJsonConverter))]
        public BooruAPIHandler BooruAPIHandler
        {
            get
            {
                return booruAPIHandler;
            }
            set
            {
                // The old handler is detached only when a different instance is assigned. Any
                // non-null value is initialized with the global settings set and this profile
                // before it is stored, even when the same instance is assigned again.
                if(booruAPIHandler != null && booruAPIHandler != value)
                {
                    booruAPIHandler.BooruProfile = null;
                }

                if(value != null)
                {
                    value.Initialize(BooruNav.State.SettingsSet, this);
                }

                booruAPIHandler = value;
            }
        }

        /// <summary>
        /// Write-only alias for the long key "BooruAPIHandler". With no getter, it is only read
        /// during deserialization and never written back.
        /// </summary>
        [Obsolete]
        [JsonProperty("BooruAPIHandler")]
        [JsonConverter(typeof(BooruAPIHandlerJsonConverter))]
        public BooruAPIHandler BooruAPIHandlerEX
        {
            set
            {
                this.BooruAPIHandler = value;
            }
        }

        [JsonProperty(PropertyName = "p")]
        public List<string> Protocols { get; set; } = new List<string>();

        [Obsolete]
        [JsonProperty("Protocols")]
        public List<string> ProtocolsEX
        {
            set
            {
                this.Protocols = value;
            }
        }

        [JsonProperty(PropertyName = "n")]
        public string Name { get; set; }

        [Obsolete]
        [JsonProperty("Name")]
        public string NameEX
        {
            set
            {
                this.Name = value;
            }
        }

        /// <summary>
        /// Plain alias of FQDN with no serialized key of its own.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Fqdn
        {
            get
            {
                return this.FQDN;
            }
            set
            {
                this.FQDN = value;
            }
        }

        [JsonProperty(PropertyName = "f")]
        public string FQDN { get; set; }

        [Obsolete]
        [JsonProperty("FQDN")]
        public string FQDNEX
        {
            set
            {
                this.FQDN = value;
            }
        }

        public string DirectUrl
        {
            get
            {
                return Protocols[0] + "://" + FQDN;
            }
        }

        public string URL
        {
            get
            {
                return Protocols[0] + "://" + FQDN;
            }
        }

        [JsonProperty(PropertyName = "NTBCT")]
        internal DateTime NextTagBundleCheckTime { get; set; } = DateTime.Now.AddDays(-7);
        [JsonProperty(PropertyName = "TBET")]
        internal string TagBundleETag { get; set; } = string.Empty;

        /// <summary>Provides prefixed URL.</summary>
        public string PrefixedUrl(string prefix)
        {
            return Protocols[0] + "://" + prefix + FQDN;
        }

        /// <summary>
        /// Taken from the theme current at construction; a later theme change does not update it.
        /// </summary>
        internal Color FavIcoBackgroundColor { get; set; } = BooruNav.Services.ThemeManager.CurrentTheme.TransparentColor;

        private bool searchedForSSFD = false;
        private BooruNav.Models.SuperSafeFilterDataDefinition ssfd;
        internal BooruNav.Models.SuperSafeFilterDataDefinition SSFD
        {
            get
            {
                // Until the manager is ready this returns null without marking the search done, so
                // later reads retry. Once searched, even a null result is kept.
                if(SuperSafeFilterManager.IsReady && !searchedForSSFD)
                {
                    ssfd = SuperSafeFilterManager.GetSuperSafeFilterDefinitionFor(FQDN);
                    searchedForSSFD = true;
                }

                return ssfd;
            }
        }

        internal (int Page, int SkippablePosts) StartPage
        {
            get
            {
                // Reading SSFD here may trigger the lookup itself. Not searched yet gives (50, 0);
                // searched with no definition gives (0, 0).
                if(SSFD == null && searchedForSSFD)
                {
                    return (0, 0);
                }
                else if(!searchedForSSFD)
                {
                    return (50, 0);
                }

                var actualStartingPage = (Page: 50, SkippablePosts: 0);

                // Any missing link in the handler, settings or tags chain counts as zero tags.
                var handlerTagsCount = booruAPIHandler?.Settings?.Tags?.Count ?? 0;

                if(handlerTagsCount > 0) actualStartingPage.Page = 1;

                if(SSFD.InitialPageWithoutTags != -1 && handlerTagsCount == 0) actualStartingPage.Page = SSFD.InitialPageWithoutTags;
                else if(SSFD.InitialPageWithTags != -1 && handlerTagsCount > 0) actualStartingPage.Page = SSFD.InitialPageWithTags;

                // The skip count copies the chosen page before any reset. With tags,
                // InitialPageWithTags 3 and TrustPostsBeforeId set, the result is (0, 3). With no
                // tags and InitialPageWithoutTags -1, it is (50, 50).
                actualStartingPage.SkippablePosts = actualStartingPage.Page;

                if(SSFD.TrustPostsBeforeId != -1 && handlerTagsCount > 0) actualStartingPage.Page = 0;

                return actualStartingPage;
            }
        }
    }
}

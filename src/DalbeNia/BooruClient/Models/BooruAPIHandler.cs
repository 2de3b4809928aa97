using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Services;
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Models
{
    /// <summary>
    /// Base of every site handler: it holds the profile and settings the handler works with, the
    /// HTTP client, and wraps the handlers' own fetches into API responses.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract partial class BooruAPIHandler
    {
        private IBooruClientSettings _settings;
        private Task _prepareTask;
        private bool _tagSuggestionsSucceeded;

        protected BooruAPIHandler()
        {
            // Handlers that rotate endpoints set their own count; the others get three tries.
            TagSuggestionsAttemptsRemaining = 3;
        }

        /// <summary>How trustworthy the site's API is; better handlers are preferred when detecting.</summary>
        internal abstract BooruAPIHandlerQualityLevel APIHandlerQualityLevel { get; }

        /// <summary>
        /// Hosts this handler knows: Item1 is the host (exact or parent-domain match), Item2 the scheme.
        /// An enumerable so the handlers' arrays with their own tuple names override it.
        /// </summary>
        internal abstract IEnumerable<(string, string)> CompatibleFQDNs { get; }

        /// <summary>The tag types the site reports.</summary>
        public abstract TagType SupportedTagTypes { get; }

        /// <summary>Fetches one page of posts from the site.</summary>
        protected abstract Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds);

        /// <summary>Posts fetched per page.</summary>
        public virtual int PostsPerPage { get; set; } = 20;

        /// <summary>Reads a legacy key into <see cref="PostsPerPage"/>.</summary>
        [Obsolete]
        public virtual int PostsPerPageEX { set { PostsPerPage = value; } }

        /// <summary>The filter scheme assumed while none has been detected.</summary>
        internal virtual ContentFilterType FallbackContentFilterType => ContentFilterType.None;

        /// <summary>The filter scheme found on the site, Indeterminate until detected.</summary>
        internal ContentFilterType DetectedContentFilterType { get; set; }

        /// <summary>The scheme in use: the detected one when known, else the fallback.</summary>
        internal ContentFilterType ContentFilterType => DetectedContentFilterType != ContentFilterType.Indeterminate ? DetectedContentFilterType : FallbackContentFilterType;

        /// <summary>Probes the site for its parameters (such as its filter scheme).</summary>
        internal virtual Task UpdateParametersAsync() => Task.CompletedTask;

        /// <summary>Whether posts of this site can be favorited.</summary>
        internal virtual bool CanFavorite => true;

        /// <summary>Whether the profile's credentials may go into the client's headers: only over https.</summary>
        internal bool CanSendCredentials => string.Equals(BooruProfile?.Protocols?.FirstOrDefault(), "https", StringComparison.OrdinalIgnoreCase);

        /// <summary>One-time setup run before the first request.</summary>
        protected internal virtual Task Prepare() => Task.CompletedTask;

        /// <summary>The rating tag for the current filter, or null.</summary>
        protected virtual string DoGetRatingTag() => null;

        /// <summary>Asks the site for tag suggestions.</summary>
        internal virtual Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text) => Task.FromResult(Enumerable.Empty<TagReference>());

        /// <summary>The profile this handler serves.</summary>
        public BooruProfile BooruProfile { get; internal set; }

        /// <summary>The settings the handler reads its tags and filters from.</summary>
        internal IBooruClientSettings Settings => _settings ?? BooruNav.State.SettingsSet;

        /// <summary>The client used for this site, made lazily by the handlers.</summary>
        public HttpClient HttpClient { get; protected set; }

        /// <summary>Whether <see cref="Initialize"/> has given this handler a profile.</summary>
        public bool IsInitialized => BooruProfile != null;

        /// <summary>Tag suggestion failures still allowed before the site stops being asked.</summary>
        protected int TagSuggestionsAttemptsRemaining { get; set; }

        /// <summary>Binds the handler to its profile; null settings fall back to the app's settings.</summary>
        internal void Initialize(IBooruClientSettings settings, BooruProfile booruProfile)
        {
            // A client made for another profile may carry that profile's credentials.
            if (BooruProfile != booruProfile)
            {
                HttpClient = null;
                _prepareTask = null;
            }
            _settings = settings;
            BooruProfile = booruProfile;
        }

        /// <summary>Runs <see cref="Prepare"/> once; a failed run is retried next time.</summary>
        internal Task PrepareIfNeeded()
        {
            if (_prepareTask == null || _prepareTask.IsFaulted || _prepareTask.IsCanceled)
                _prepareTask = Prepare();
            return _prepareTask;
        }

        /// <summary>The user's tags to search for (not separators, not blank).</summary>
        private IEnumerable<TagReference> UserTags => (Settings?.Tags ?? Array.Empty<TagReference>())
            .Where(t => t != null && !t.IsTagSeparator && !string.IsNullOrWhiteSpace(t.Text)).ToList();

        /// <summary>Tags wanted in the results.</summary>
        protected IEnumerable<TagReference> TagsWhitelisted => UserTags.Where(t => !t.IsBlacklisted);

        /// <summary>Tags excluded from the results.</summary>
        protected IEnumerable<TagReference> TagsBlacklisted => UserTags.Where(t => t.IsBlacklisted);

        /// <summary>
        /// Every tag sent to the site (blacklisted ones as "-tag"), the rating tag included when the
        /// filter is a tag. Blacklisted tags are also filtered on the device when the settings say so.
        /// </summary>
        protected internal IEnumerable<TagReference> TagsSearched
        {
            get
            {
                var tags = UserTags;
                var ratingTag = Settings?.UseATagForContentFiltering == true ? GetRatingTag() : null;
                if (string.IsNullOrWhiteSpace(ratingTag)) return tags.ToList();
                return tags.Append(new TagReference() { CompositeText = ratingTag }).ToList();
            }
        }

        /// <summary>The rating tag for the current filter, or null.</summary>
        public string GetRatingTag() => DoGetRatingTag();

        /// <summary>Whether the site still answers tag suggestion requests.</summary>
        public bool CanProvideTagSuggestions => TagSuggestionsAttemptsRemaining > 0 || _tagSuggestionsSucceeded;

        /// <summary>Site tag suggestions for text, without the excluded tags, at most limit of them.</summary>
        public async Task<IEnumerable<TagReference>> GetTagSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null)
        {
            if (string.IsNullOrWhiteSpace(text) || !CanProvideTagSuggestions) return Enumerable.Empty<TagReference>();
            try
            {
                await GetHttpClientAsync().ConfigureAwait(false);
                var results = await DoGetTagSuggestionsFor(text).ConfigureAwait(false) ?? Enumerable.Empty<TagReference>();
                _tagSuggestionsSucceeded = true;
                var excluded = new HashSet<string>((excludeTags ?? Enumerable.Empty<TagReference>()).Select(t => t?.Text).Where(t => t != null), StringComparer.OrdinalIgnoreCase);
                return results.Where(t => t?.Text != null && excluded.Add(t.Text)).Take(limit).ToList();
            }
            catch (Exception)
            {
                // Each failure moves handlers that rotate endpoints on to the next one.
                if (TagSuggestionsAttemptsRemaining > 0) TagSuggestionsAttemptsRemaining--;
                return Enumerable.Empty<TagReference>();
            }
        }

        /// <summary>Fetches a page with the handler's page size.</summary>
        internal Task<BooruAPIResponse> GetPostsAt(int page, bool onlyPostIds = false) => GetPostsAt(page, PostsPerPage, onlyPostIds);

        /// <summary>Fetches a page: Correct with items, NoMoreResults when empty, Failed with the exception.</summary>
        internal async Task<BooruAPIResponse> GetPostsAt(int page, int itemsPerPage, bool onlyPostIds = false)
        {
            try
            {
                // Some handlers use HttpClient without making it, so it is there before they run.
                await GetHttpClientAsync().ConfigureAwait(false);
                var items = await DoGetPostsAt(page, itemsPerPage, onlyPostIds).ConfigureAwait(false);
                if (items == null || items.Length == 0)
                    return new BooruAPIResponse() { ResponseType = ResponseType.NoMoreResults, Items = Array.Empty<ImageDataItem>() };
                if (Settings?.FilterBlacklistsLocally == true)
                {
                    var blacklist = new HashSet<string>(TagsBlacklisted.Select(t => t.Text.Replace(' ', '_')), StringComparer.OrdinalIgnoreCase);
                    if (blacklist.Count > 0)
                        items = items.Where(i => i.Tags == null || !i.Tags.Any(t => t?.Text != null && blacklist.Contains(t.Text.Replace(' ', '_')))).ToArray();
                }
                // The super-safe filter drops the posts the selected profile may not show (an emptied page is not the end).
                if (Settings is BooruNav.Interfaces.ISuperSafeFilterSettings superSafe)
                    items = items.Where(i => BooruNav.Services.SuperSafeFilterManager.IsContentAcceptable(i, superSafe)).ToArray();
                foreach (var item in items)
                {
                    if (item.PageNumber == 0) item.PageNumber = page;
                    PatchItem(item);
                }
                return new BooruAPIResponse() { ResponseType = ResponseType.Correct, Items = items };
            }
            catch (Exception e)
            {
                return new BooruAPIResponse() { ResponseType = ResponseType.Failed, Items = Array.Empty<ImageDataItem>(), Exception = e };
            }
        }

        /// <summary>Gives an item of this site the profile and site reference it came from.</summary>
        public void PatchItem(ImageDataItem idi)
        {
            if (idi == null || BooruProfile == null) return;
            idi.BooruProfile ??= BooruProfile;
            idi.BooruReference ??= new BooruReference() { Name = BooruProfile.Name, Fqdn = BooruProfile.FQDN };
        }

        /// <summary>The client for this site, made and prepared when needed.</summary>
        public async Task<HttpClient> GetHttpClientAsync()
        {
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);
            await PrepareIfNeeded().ConfigureAwait(false);
            return HttpClient;
        }

        /// <summary>A GET request to the site's API.</summary>
        protected internal HttpRequestMessage GetAPIRequestTo(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd("*/*");
            return request;
        }

        /// <summary>A GET request for a file of the site, with the site as referrer.</summary>
        public HttpRequestMessage GetImageRequestTo(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Several sites refuse hot-linked files without a referrer from themselves.
            if (BooruProfile?.Protocols?.Count > 0 && !string.IsNullOrEmpty(BooruProfile.FQDN))
                request.Headers.Referrer = new Uri(BooruProfile.URL + "/");
            return request;
        }

        /// <summary>Error callback for <see cref="Web"/> reads: the failure is thrown so GetPostsAt reports it.</summary>
        protected void OnErrorResponse(HttpResponseMessage response, string siteName)
        {
            throw new HttpRequestException($"{siteName} answered {(int)response.StatusCode} ({response.ReasonPhrase}).", null, response.StatusCode);
        }
    }
}

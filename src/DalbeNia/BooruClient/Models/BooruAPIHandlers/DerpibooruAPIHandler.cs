using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// Handler for Derpibooru (Philomena) sites: a JSON search API whose tags keep their spaces,
    /// with ratings given as ordinary tags.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DerpibooruAPIHandler : BooruAPIHandler, IPostsPerPageSelectableAPIHandler, IDerpibooruContentFilterableAPIHandler, ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// The rating tags, in the order of DerpibooruContentFilter's levels.
        /// </summary>
        private static readonly string[] RatingTags = { "safe", "questionable", "suggestive", "explicit", "semi-grimdark", "grimdark", "grotesque" };

        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel =>
            BooruAPIHandlerQualityLevel.Acceptable;

        /// <summary>
        /// No host names are listed, so this handler is found through server hints or by testing.
        /// </summary>
        internal override (string fqdn, string protocol)[] CompatibleFQDNs => [];

        public override TagType SupportedTagTypes =>
            TagType.General |
            TagType.Artist |
            TagType.Character |
            TagType.Rating;

        /// <summary>
        /// The highest rating level shown. The app's settings hold no Derpibooru filter, so the
        /// handler keeps its own, saved under "cf".
        /// </summary>
        [JsonProperty("cf")]
        public DerpibooruContentFilter ContentFilter { get; set; }
            = DerpibooruContentFilter.Safe;

        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; }
            = 20;

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> images = new List<ImageDataItem>();

            // Terms are joined with commas (AND) and keep their spaces; "*" matches everything.
            var query = string.Join(",", TagsSearched.Select(t => t.CompositeText));
            if (string.IsNullOrWhiteSpace(query))
                query = "*";

            // The page argument is zero-based while the server's pages start at 1.
            var url = new Uri($"{BooruProfile.URL}/api/v1/json/search/images?q={WebUtility.UrlEncode(query)}&page={page + 1}&per_page={itemsPerPage}");
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            // A status other than OK throws through OnErrorResponse, so the page is reported as failed.
            var response = await Web.GetRestResponseFromJson<SearchResult>
                (HttpClient, GetAPIRequestTo(url), BooruProfile.Name, OnErrorResponse);

            foreach (Image image in response.Result?.images ?? new List<Image>())
            {
                if (image.representations?.full == null || image.representations.thumb == null)
                    continue;

                await Task.Yield();

                var tags = (image.tags ?? new List<string>())
                    .Select(t => new TagReference() { Type = ToBooruNavType(t), CompositeText = t })
                    .ToList();
                // The server sizes its representations to fixed boxes without sending their sizes.
                var thumbnailSize = DanbooruAPIHandler.FitIn(image.width, image.height, 250, 250);
                var mediumSize = DanbooruAPIHandler.FitIn(image.width, image.height, 800, 600);
                var largeSize = DanbooruAPIHandler.FitIn(image.width, image.height, 1280, 1024);

                images.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                {
                    Source = image.source_url,
                    SourceLink = image.source_url,
                    PostLink = Utilities.GetCompleteURL($"/images/{image.id}", BooruProfile.DirectUrl),
                    PageNumber = page,
                    PostId = image.id,
                    Rating = RatingHelper.FromDerpiboooruTags(tags),
                    Score = image.score,
                    Date = image.created_at ?? DateTime.UtcNow,
                    Tags = tags,

                    FullImage = new FullImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(image.representations.full, BooruProfile.DirectUrl)),
                        Width = image.width,
                        Height = image.height,
                    },
                    ZoomImage = image.representations.large == null ? null : new LargeImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(image.representations.large, BooruProfile.DirectUrl)),
                        Width = largeSize.Width,
                        Height = largeSize.Height,
                    },
                    LargeImage = image.representations.medium == null ? null : new MediumImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(image.representations.medium, BooruProfile.DirectUrl)),
                        Width = mediumSize.Width,
                        Height = mediumSize.Height,
                    },
                    Thumbnail = new ThumbnailImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(image.representations.thumb, BooruProfile.DirectUrl)),
                        Width = thumbnailSize.Width,
                        Height = thumbnailSize.Height,
                    },
                }));
            }

            return images.ToArray();
        }

        /// <summary>
        /// Excludes every rating above the chosen level, for example Explicit gives
        /// "-semi-grimdark,-grimdark,-grotesque". The top level, or none, gives null.
        /// </summary>
        protected override string DoGetRatingTag() =>
            ContentFilter is DerpibooruContentFilter.None or DerpibooruContentFilter.Grotesque ? null :
            string.Join(",", RatingTags.Skip((int)ContentFilter).Select(r => "-" + r));

        /// <summary>
        /// "artist:" and "oc:" tags are told by their prefix, ratings by their name; other tags
        /// take the category the server sent, if any.
        /// </summary>
        private static TagType ToBooruNavType(string name, string category = null)
        {
            if (name.StartsWith("artist:"))
                return TagType.Artist;
            if (name.StartsWith("oc:"))
                return TagType.Character;

            Enum.TryParse(category ?? (RatingTags.Contains(name) ? "rating" : null), true, out DerpibooruCategoryType type);
            return type switch
            {
                DerpibooruCategoryType.Character => TagType.Character,
                DerpibooruCategoryType.Rating => TagType.Rating,
                _ => TagType.General,
            };
        }

        /// <summary>
        /// Tags starting with the text, as name/category/images rows.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            var uri = new Uri($"{BooruProfile.URL}/api/v1/json/search/tags?q={WebUtility.UrlEncode(text.Trim() + "*")}&per_page=10");
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            string json = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(uri), BooruProfile.Name);

            return (JObject.Parse(json)["tags"] as JArray ?? new JArray()).Select(o => new TagReference()
            {
                CompositeText = o["name"].Value<string>(),
                Type = ToBooruNavType(o["name"].Value<string>(), o["category"]?.Type == JTokenType.String ? o["category"].Value<string>() : null),
                PostsCount = o["images"]?.Value<int>() ?? 0,
                TagHighlight = TagHighlight.Suggestion,
            }).ToList();
        }

        /// <summary>
        /// Properties use the JSON field names so they bind under OptOut.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public class SearchResult
        {
            public List<Image> images { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Image
        {
            public long id { get; set; }
            public DateTime? created_at { get; set; }
            public int score { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public string source_url { get; set; }
            public List<string> tags { get; set; }
            public Representations representations { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Representations
        {
            public string full { get; set; }
            public string large { get; set; }
            public string medium { get; set; }
            public string thumb { get; set; }
        }
    }
}

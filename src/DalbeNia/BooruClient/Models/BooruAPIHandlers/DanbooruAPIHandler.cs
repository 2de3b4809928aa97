using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Enums;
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
    /// Handler for Danbooru 2 sites: posts.json with typed tag strings and the four-rating
    /// (General/Sensitive/Questionable/Explicit) scheme.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DanbooruAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IDanbooruContentFilterableAPIHandler, ITagAutocompletingAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel =>
            BooruAPIHandlerQualityLevel.Acceptable;

        /// <summary>
        /// No host names are listed, so this handler is found through server hints or by testing.
        /// </summary>
        internal override (string fqdn, string protocol)[] CompatibleFQDNs => [];

        public override TagType SupportedTagTypes =>
            TagType.General |
            TagType.Artist |
            TagType.Copyright |
            TagType.Character |
            TagType.Metadata;

        public DanbooruContentFilter DanbooruContentFilter
        {
            get => Settings.DanbooruContentFilter;
            set => Settings.DanbooruContentFilter = value;
        }

        internal override ContentFilterType FallbackContentFilterType =>
            ContentFilterType.Danbooru;

        /// <summary>
        /// The scheme is fixed as Danbooru, so nothing is asked from the server.
        /// </summary>
        internal override Task UpdateParametersAsync()
        {
            DetectedContentFilterType = ContentFilterType.Danbooru;

            return Task.CompletedTask;
        }

        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; }
            = 20;

        /// <summary>
        /// Danbooru takes the login name and the API key as Basic credentials.
        /// </summary>
        [JsonIgnore]
        public AuthenticationType AuthenticationType =>
            AuthenticationType.BasicHttp;

        [JsonProperty("u")]
        public string Username { get; set; }

        [JsonProperty("p")]
        public string Password { get; set; }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> images = new List<ImageDataItem>();

            var requestedTags = string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));

            // The page argument is zero-based while the server's pages start at 1.
            var url = new Uri($"{BooruProfile.URL}/posts.json?limit={itemsPerPage}&tags={requestedTags}&page={page + 1}");
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            string content = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(url), BooruProfile.Name);

            // A body that is not an array (an error object) throws here, so the page is reported
            // as failed rather than empty.
            var posts = JsonConvert.DeserializeObject<Post[]>(content);
            if (posts is null or [])
                return images.ToArray();

            foreach (Post post in posts)
            {
                // Restricted posts come without file URLs and cannot be shown.
                if (string.IsNullOrEmpty(post.file_url) || string.IsNullOrEmpty(post.preview_file_url))
                    continue;

                await Task.Yield();

                var thumbnailSize = FitIn(post.image_width, post.image_height, 150, 150);
                var sampleSize = FitIn(post.image_width, post.image_height, 850, double.MaxValue);

                images.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                {
                    Source = post.source,
                    SourceLink = post.source,
                    PostLink = Utilities.GetCompleteURL($"/posts/{post.id}", BooruProfile.DirectUrl),
                    PageNumber = page,
                    PostId = post.id,
                    ParentId = post.parent_id,
                    Rating = RatingHelper.FromString(post.rating),
                    Score = post.score,
                    Date = post.created_at ?? DateTime.UtcNow,
                    Tags = post.GetTags(),

                    FullImage = new FullImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(post.file_url, BooruProfile.DirectUrl)),
                        Width = post.image_width,
                        Height = post.image_height,
                    },
                    // The sample is the file itself for small images; Propagate fills the slot then.
                    LargeImage = string.IsNullOrEmpty(post.large_file_url) || post.large_file_url == post.file_url ? null :
                    new MediumImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(post.large_file_url, BooruProfile.DirectUrl)),
                        Width = sampleSize.Width,
                        Height = sampleSize.Height,
                    },
                    Thumbnail = new ThumbnailImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(post.preview_file_url, BooruProfile.DirectUrl)),
                        Width = thumbnailSize.Width,
                        Height = thumbnailSize.Height,
                    },
                }));
            }

            return images.ToArray();
        }

        /// <summary>
        /// The server sizes samples and previews to a box without sending their sizes, so they are
        /// computed the same way: shrunk to fit, never enlarged.
        /// </summary>
        internal static (double Width, double Height) FitIn(double width, double height, double maxWidth, double maxHeight)
        {
            double scale = Math.Min(1d, Math.Min(maxWidth / Math.Max(1d, width), maxHeight / Math.Max(1d, height)));
            return (width * scale, height * scale);
        }

        /// <summary>
        /// Danbooru accepts a comma list of rating letters, so any combination of the four ratings
        /// is one tag, for example General|Sensitive gives "rating:g,s". All or none give null.
        /// </summary>
        protected override string DoGetRatingTag()
        {
            if (DanbooruContentFilter is DanbooruContentFilter.None or DanbooruContentFilter.All)
                return null;

            var letters = new[] { (DanbooruContentFilter.General, "g"), (DanbooruContentFilter.Sensitive, "s"), (DanbooruContentFilter.Questionable, "q"), (DanbooruContentFilter.Explicit, "e") };
            return "rating:" + string.Join(",", letters.Where(l => DanbooruContentFilter.HasFlag(l.Item1)).Select(l => l.Item2));
        }

        /// <summary>
        /// Tags starting with the text, most used first, as name/category/post_count rows.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            var uri = new Uri($"{BooruProfile.URL}/tags.json?search%5Bname_matches%5D={WebUtility.UrlEncode(text.Replace(" ", "_"))}*&search%5Border%5D=count&limit=10");
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            string json = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(uri), BooruProfile.Name);

            return JArray.Parse(json).Select(o => new TagReference()
            {
                CompositeText = Utilities.ToBooruNavTagFormat(o["name"].Value<string>()),
                Type = Utilities.ToBooruNavType((DanbooruCategoryType)(o["category"]?.Value<int>() ?? 0)),
                PostsCount = o["post_count"]?.Value<int>() ?? 0,
                TagHighlight = TagHighlight.Suggestion,
            }).ToList();
        }

        /// <summary>
        /// Properties use the JSON field names so they bind under OptOut.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public class Post
        {
            public long id { get; set; }
            public DateTime? created_at { get; set; }
            public int score { get; set; }
            public string source { get; set; }
            public string rating { get; set; }
            public int image_width { get; set; }
            public int image_height { get; set; }
            public long? parent_id { get; set; }
            public string file_url { get; set; }
            public string large_file_url { get; set; }
            public string preview_file_url { get; set; }
            public string tag_string { get; set; }
            public string tag_string_general { get; set; }
            public string tag_string_artist { get; set; }
            public string tag_string_copyright { get; set; }
            public string tag_string_character { get; set; }
            public string tag_string_meta { get; set; }

            /// <summary>
            /// Typed tags from the per-category strings; older servers only send tag_string,
            /// whose tags stay untyped.
            /// </summary>
            internal List<TagReference> GetTags() => tag_string_general == null ?
                ToTags(tag_string, TagType.Unknown).ToList() :
                ToTags(tag_string_artist, TagType.Artist)
                    .Concat(ToTags(tag_string_copyright, TagType.Copyright))
                    .Concat(ToTags(tag_string_character, TagType.Character))
                    .Concat(ToTags(tag_string_general, TagType.General))
                    .Concat(ToTags(tag_string_meta, TagType.Metadata))
                    .ToList();

            private static IEnumerable<TagReference> ToTags(string tags, TagType type) =>
                (tags ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => new TagReference() { Type = type, CompositeText = t.Replace('_', ' ') });
        }
    }
}

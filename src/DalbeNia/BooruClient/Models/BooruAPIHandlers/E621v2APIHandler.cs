/*
 * Fetches pages of posts from a JSON posts endpoint and turns each into an ImageDataItem with
 * typed, sorted tags and full, sample and thumbnail image data. DoGetPostsAt builds a posts.json
 * request from the searched tags, PostsPerPage and a one-based page number, sends it through an
 * HttpClient kept on the handler, and deserializes the reply into the nested PostsWrapper, Post
 * and Image classes. DoGetRatingTag turns the StandardContentFilter flags, which live in Settings,
 * into one rating tag for the search. Settings are serialized under short JSON names, and obsolete
 * setter-only properties take values stored under the older long names.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using DalbeNia.Common.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{

    /// <summary>
    /// With OptIn, only members marked JsonProperty are serialized, so the computed overrides and
    /// AuthenticationType never reach the stored settings.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class E621v2APIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel =>
            BooruAPIHandlerQualityLevel.Acceptable;

        internal override (string fqdn, string type)[] CompatibleFQDNs =>
            Array.Empty<(string, string)>();

        public override TagType SupportedTagTypes =>
            TagType.General |
            TagType.Artist |
            TagType.Copyright |
            TagType.Character |
            TagType.Species;


        /// <summary>
        /// Reads and writes go through Settings, so the filter value is kept there and not in a
        /// field of this handler.
        /// </summary>
        public StandardContentFilter StandardContentFilter
        {
            get => Settings.StandardContentFilter;
            set => Settings.StandardContentFilter = value;
        }

        internal override ContentFilterType FallbackContentFilterType =>
            ContentFilterType.Standard;

        /// <summary>
        /// Always reports the standard filter type and makes no request to the server to detect it.
        /// </summary>
        internal override Task UpdateParametersAsync()
        {
            DetectedContentFilterType = ContentFilterType.Standard;

            return Task.CompletedTask;
        }


        /// <summary>
        /// Stored as "ppp" and defaults to 20; DoGetPostsAt sends this value as the request's
        /// limit.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; }
            = 20;
        /// <summary>
        /// Has only a setter, so it cannot be written out; it lets a value stored under the older
        /// "PostsPerPage" key load into PostsPerPage.
        /// </summary>
        [Obsolete]
        [JsonProperty("PostsPerPage")]
        public override int PostsPerPageEX
        {
            set => PostsPerPage = value;
        }

        [JsonIgnore]
        public AuthenticationType AuthenticationType =>
            AuthenticationType.BasicHttp;

        /// <summary>
        /// Stored under the short key "u"; the obsolete UsernameEX setter maps the older "Username"
        /// key onto it.
        /// </summary>
        [JsonProperty("u")]
        public string Username { get; set; }
        [Obsolete]
        [JsonProperty("Username")]
        public string UsernameEX
        {
            set => Username = value;
        }

        /// <summary>
        /// Stored under the short key "p"; the obsolete PasswordEX setter maps the older "Password"
        /// key onto it.
        /// </summary>
        [JsonProperty("p")]
        public string Password { get; set; }
        [Obsolete]
        [JsonProperty("Password")]
        public string PasswordEX
        {
            set => Password = value;
        }

        /// <summary>
        /// Returns an empty array when the status is not OK or the reply has no posts. Tags are
        /// joined with "+" after spaces become underscores and each is URL-encoded, so "blue sky"
        /// and "cat" give "blue_sky+cat".
        /// </summary>
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            //#tags=...+... : +... <*>
            List<ImageDataItem> images = new List<ImageDataItem>();

            //Prepare request
            var requestedTags = string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));

            // The page argument is zero-based while the API counts from one, so page 0 requests
            // page=1; the zero-based value is still stored as PageNumber on each item.
            var pageNumber = page + 1;
            var url = $"{BooruProfile.URL}/posts.json?limit={PostsPerPage}&tags={requestedTags}&page={pageNumber}";

            Uri finalRequestUri = new Uri(url);
            // The client is created on the first call and reused by later calls on this handler.
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            var response = await Web.GetRestResponseFromJson<PostsWrapper>
                (HttpClient, GetAPIRequestTo(finalRequestUri), BooruProfile.Name, OnErrorResponse);

            if (response.Status == HttpStatusCode.OK)
            {
                var posts = response.Result.posts;
                if (posts is {Count: > 0})
                {
                    // For each post, sources collapse to an empty string when absent, to the
                    // single entry when there is one, or to all entries joined with " , ". The
                    // sample becomes LargeImage only when has is true and its url is present;
                    // missing widths or heights become 0.
                    foreach (Post image in posts)
                    {
                        // FullImage and Thumbnail build their Uri from these URLs without a null
                        // check, so posts lacking either are skipped rather than failing.
                        if (image.file?.url == null || image.preview?.url == null)
                            continue;

                        // Yields between posts so a long page does not hold the calling context
                        // while items are built.
                        await Task.Yield();
                        
                        
                        //Compose tags
                        List<TagReference> tags = new List<TagReference>();
                        if (image.tags != null)
                        {
                            foreach (var tagDef in image.tags)
                            {
                                // Each key of the tags dictionary is a category; the five known
                                // names map to their TagType and any other key yields Unknown
                                // tags. Every name is trimmed and underscores become spaces, so
                                // "blue_sky" becomes "blue sky". The collected tags are then
                                // sorted with an ordinal comparison, which puts uppercase before
                                // lowercase.
                                switch (tagDef.Key)
                                {
                                    case "general":
                                        tags.AddRange(tagDef.Value.Select((x) => new TagReference() { Type = TagType.General, CompositeText = x.Trim().Replace('_', ' ') }));
                                        break;
                                    case "species":
                                        tags.AddRange(tagDef.Value.Select((x) => new TagReference() { Type = TagType.Species, CompositeText = x.Trim().Replace('_', ' ') }));
                                        break;
                                    case "character":
                                        tags.AddRange(tagDef.Value.Select((x) => new TagReference() { Type = TagType.Character, CompositeText = x.Trim().Replace('_', ' ') }));
                                        break;
                                    case "artist":
                                        tags.AddRange(tagDef.Value.Select((x) => new TagReference() { Type = TagType.Artist, CompositeText = x.Trim().Replace('_', ' ') }));
                                        break;
                                    case "copyright":
                                        tags.AddRange(tagDef.Value.Select((x) => new TagReference() { Type = TagType.Copyright, CompositeText = x.Trim().Replace('_', ' ') }));
                                        break;
                                    default:
                                        tags.AddRange(tagDef.Value.Select((x) => new TagReference() { Type = TagType.Unknown, CompositeText = x.Trim().Replace('_', ' ') }));
                                        break;
                                }
                            }
                        }

                        //Sort tags
                        tags.Sort((a, b) => string.CompareOrdinal(a.Text, b.Text));

                        //Insert result
                        images.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                        {
                            SourceLink = image.sources == null || image.sources.Length == 0 ? 
                                                            string.Empty : 
                                                            image.sources.Length > 1 ?
                                                                    string.Join(" , ", image.sources) :
                                                                    image.sources[0],
                            PostLink = Utilities.GetCompleteURL($"/posts/{image.id}", BooruProfile.DirectUrl),

                            PageNumber = page,
                            Rating = RatingHelper.FromString(image.rating),
                            PostId = image.id,


                            Tags = tags,

                            FullImage = new FullImageData
                            {
                                Uri = new Uri(Utilities.GetCompleteURL(image.file.url, BooruProfile.DirectUrl)),
                                Width = image.file?.width == null? 0 : (double)image.file.width,
                                Height = image.file?.height == null? 0 : (double)image.file.height,
                            },
                            LargeImage = image.sample?.has == true  &&  image.sample.url is not null ?
                            new MediumImageData
                            {
                                Uri = new Uri(Utilities.GetCompleteURL(image.sample.url, BooruProfile.DirectUrl)),
                                Width  = image.sample?.width  == null ? 0 : (double)image.sample.width,
                                Height = image.sample?.height == null ? 0 : (double)image.sample.height,
                            } : null,
                            Thumbnail = new ThumbnailImageData
                            {
                                Uri = new Uri(Utilities.GetCompleteURL(image.preview.url, BooruProfile.DirectUrl)),
                                Width  = image.preview?.width  == null? 0 : (double)image.preview.width,
                                Height = image.preview?.height == null? 0 : (double)image.preview.height,
                            },
                        }));
                    }
                }
            }

            // Holds only the posts that passed the URL check, so it may be shorter than
            // PostsPerPage or empty.
            return images.ToArray();
        }

        /// <summary>
        /// A single allowed rating becomes a positive tag, and two allowed ratings exclude the
        /// third, so Safe | Questionable gives "-rating:explicit". Any other combination, including
        /// no flags or all three, gives null.
        /// </summary>
        protected override string DoGetRatingTag() => 
            StandardContentFilter switch
            {
                StandardContentFilter.Safe => 
                    "rating:safe",
                StandardContentFilter.Safe | StandardContentFilter.Questionable => 
                    "-rating:explicit",
                StandardContentFilter.Safe | StandardContentFilter.Explicit => 
                    "-rating:questionable",
                StandardContentFilter.Questionable => 
                    "rating:questionable",
                StandardContentFilter.Questionable | StandardContentFilter.Explicit => 
                    "-rating:safe",
                StandardContentFilter.Explicit => 
                    "rating:explicit",
                
                _ =>
                    null,
            };


        /// <summary>
        /// OptOut deserializes every public property; the lowercase names match the JSON keys, so
        /// renaming them would break the mapping.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public class PostsWrapper
        {
            public List<Post> posts { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Post
        {
            public long id { get; set; }
            public string[] sources { get; set; }
            /// <summary>
            /// Keyed by tag category name, each holding that category's tag names with underscores
            /// in place of spaces.
            /// </summary>
            public Dictionary<string, List<string>> tags { get; set; }
            public string rating { get; set; }

            /// <summary>
            /// The full-size file; posts without its url are skipped.
            /// </summary>
            public Image file { get; set; }

            /// <summary>
            /// Used as LargeImage only when has is true and url is set.
            /// </summary>
            public Image sample { get; set; }

            public Image preview { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Image
        {
            /// <summary>
            /// Nullable so absent fields deserialize to null; DoGetPostsAt turns null widths and
            /// heights into 0.
            /// </summary>
            public bool? has { get; set; }
            public int? width { get; set; }
            public int? height { get; set; }
            public string ext { get; set; }
            public int? size { get; set; }
            public string md5 { get; set; }
            public string url { get; set; }
        }
    }


}

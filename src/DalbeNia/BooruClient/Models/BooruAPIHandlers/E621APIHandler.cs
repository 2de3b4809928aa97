/*
 * Reads posts and tag suggestions from an e621-style site's JSON API. DoGetPostsAt builds a
 * posts.json request from the searched tags and the page, lets Web deserialize the body into
 * ScoredPostsWrapper, and turns each usable ScoredPost into an ImageDataItem whose tags carry a
 * BooruNav TagType. Posts name tag categories while autocompletion numbers them; CategoryNames
 * turns the numbers into names so both go through ToBooruNavType. The HttpClient is created on
 * first use from the booru profile and is reused by both requests.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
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
    /// Handler for e621-style sites: the same posts.json as E621v2, read with scores, dates,
    /// parents and meta tags, plus the site's tag autocompletion.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class E621APIHandler : E621v2APIHandler, ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Category names by the numbers the tag endpoints use (2 is unused).
        /// </summary>
        private static readonly string[] CategoryNames = { "general", "artist", null, "copyright", "character", "species", "invalid", "meta", "lore" };

        /// <summary>
        /// Metadata is added because posts carry a meta category, which ToBooruNavType maps to it.
        /// </summary>
        public override TagType SupportedTagTypes =>
            base.SupportedTagTypes | TagType.Metadata;

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> images = new List<ImageDataItem>();

            // Each tag has its spaces replaced by underscores and is URL-encoded before the tags
            // are joined with "+", so "blue eyes" and "solo" become blue_eyes+solo.
            var requestedTags = string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));

            // The page argument is zero-based while the server's pages start at 1.
            var url = new Uri($"{BooruProfile.URL}/posts.json?limit={itemsPerPage}&tags={requestedTags}&page={page + 1}");
            // Created on first use and shared with the tag suggestion request.
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            // A status other than OK throws through OnErrorResponse, so the page is reported as failed.
            var response = await Web.GetRestResponseFromJson<ScoredPostsWrapper>
                (HttpClient, GetAPIRequestTo(url), BooruProfile.Name, OnErrorResponse);

            // A missing body or a missing posts list gives an empty page.
            foreach (ScoredPost post in response.Result?.posts ?? new List<ScoredPost>())
            {
                // Posts hidden from guests come without URLs and cannot be shown.
                if (post.file?.url == null || post.preview?.url == null)
                    continue;

                // Yields to the awaiting context between posts, so other queued work can run while
                // a large page is converted.
                await Task.Yield();

                // PageNumber keeps the caller's zero-based page. A missing score counts as 0, a
                // missing creation date becomes the current UTC time, and tags are flattened from
                // the category dictionary with underscores turned back into spaces. LargeImage is
                // set only when the sample is flagged as present and has a URL.
                images.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                {
                    Sources = post.sources?.ToList(),
                    SourceLink = post.sources == null ? string.Empty : string.Join(" , ", post.sources),
                    PostLink = Utilities.GetCompleteURL($"/posts/{post.id}", BooruProfile.DirectUrl),
                    PageNumber = page,
                    PostId = post.id,
                    ParentId = post.relationships?.parent_id,
                    Rating = RatingHelper.FromString(post.rating),
                    Score = post.score?.total ?? 0,
                    Date = post.created_at ?? DateTime.UtcNow,
                    Tags = (post.tags ?? new Dictionary<string, List<string>>())
                        .SelectMany(category => category.Value.Select(t => new TagReference() { Type = ToBooruNavType(category.Key), CompositeText = t.Trim().Replace('_', ' ') }))
                        .ToList(),

                    FullImage = new FullImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(post.file.url, BooruProfile.DirectUrl)),
                        Width = post.file.width ?? 0,
                        Height = post.file.height ?? 0,
                    },
                    LargeImage = post.sample?.has == true && post.sample.url != null ?
                    new MediumImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(post.sample.url, BooruProfile.DirectUrl)),
                        Width = post.sample.width ?? 0,
                        Height = post.sample.height ?? 0,
                    } : null,
                    Thumbnail = new ThumbnailImageData
                    {
                        Uri = new Uri(Utilities.GetCompleteURL(post.preview.url, BooruProfile.DirectUrl)),
                        Width = post.preview.width ?? 0,
                        Height = post.preview.height ?? 0,
                    },
                }));
            }

            // Skipped posts make the returned array shorter than itemsPerPage.
            return images.ToArray();
        }

        /// <summary>
        /// Categories without a BooruNav type (lore, invalid, unknown names) stay Unknown.
        /// </summary>
        private static TagType ToBooruNavType(string category) => category switch
        {
            "general" => TagType.General,
            "artist" => TagType.Artist,
            "copyright" => TagType.Copyright,
            "character" => TagType.Character,
            "species" => TagType.Species,
            "meta" => TagType.Metadata,
            _ => TagType.Unknown,
        };

        /// <summary>
        /// Tags starting with the text, as name/category/post_count rows.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            // search%5Bname_matches%5D is search[name_matches] already percent-encoded. Spaces in
            // the typed text become underscores, and at most 10 rows are requested.
            var uri = new Uri($"{BooruProfile.URL}/tags/autocomplete.json?search%5Bname_matches%5D={WebUtility.UrlEncode(text.Replace(" ", "_"))}&limit=10");
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            string json = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(uri), BooruProfile.Name);

            // A missing category counts as 0, which is general. Category 4 gives "character" and
            // so Character, while 2 or a number past the end of the array gives null, which
            // ToBooruNavType turns into Unknown. A missing post_count gives 0.
            return JArray.Parse(json).Select(o => new TagReference()
            {
                CompositeText = Utilities.ToBooruNavTagFormat(o["name"].Value<string>()),
                Type = ToBooruNavType(CategoryNames.ElementAtOrDefault(o["category"]?.Value<int>() ?? 0)),
                PostsCount = o["post_count"]?.Value<int>() ?? 0,
                TagHighlight = TagHighlight.Suggestion,
            }).ToList();
        }

        /// <summary>
        /// OptOut reads every public property from the JSON key of the same name.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public class ScoredPostsWrapper
        {
            public List<ScoredPost> posts { get; set; }
        }

        /// <summary>
        /// E621v2's post with the fields it leaves out.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public class ScoredPost : Post
        {
            public DateTime? created_at { get; set; }
            public Score score { get; set; }
            public Relationships relationships { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Score
        {
            /// <summary>
            /// total is not nullable, so a score object without it reads as 0.
            /// </summary>
            public int total { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Relationships
        {
            /// <summary>
            /// Null when the post has no parent; it is passed on as ParentId.
            /// </summary>
            public long? parent_id { get; set; }
        }
    }
}

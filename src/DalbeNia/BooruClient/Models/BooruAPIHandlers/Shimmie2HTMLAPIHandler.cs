/*
 * Scrapes a booru site's HTML pages into image data items and reads tag suggestions from its
 * autocomplete endpoint. DoGetPostsAt requests a list page built from the search tags and page
 * number, then reads each thumbnail's title attribute for tags, score, rating, dimensions and file
 * size. Unless only ids are wanted, it then fetches each post's view page for the full image URL
 * and a source link before mapping the collected Post values to ImageDataItem objects. Both
 * request paths create the shared HttpClient on first use and turn tag text into TagReference
 * values through ParseTag.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftCircuits.HtmlMonkey;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalbeNia.BooruClient.Enums;
using DalbeNia.Common.Enums;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// With opt-in serialization, only members marked with JsonProperty are stored with the
    /// profile.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Shimmie2HTMLAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
    {
        #region Settings

        /// <summary>
        /// It has no getter, so it only copies a value read under the older "PostsPerPage" key into
        /// PostsPerPage and is never written back out.
        /// </summary>
        [JsonProperty("PostsPerPage")]
        [Obsolete]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        /// <summary>
        /// Stored under the short key "ppp"; defaults to 20 when the key is absent.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;


        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Bad;


        /// <summary>
        /// An empty array, so no host name pairs are listed for this handler.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs => new (string, string)[0];

        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

        public StandardContentFilter StandardContentFilter { get => Settings.StandardContentFilter; set => Settings.StandardContentFilter = value; }

        /// <summary>
        /// Path appended to the profile URL to form list page requests, before the optional tag
        /// segment and the page number.
        /// </summary>
        string _baseUrl = "/post/list";
        #endregion

        private readonly List<string> ratingTags = new List<string>() { "rating:safe", "rating:questionable", "rating:explicit" };


        /// <summary>
        /// Each anchor directly inside a span with class thumb is one post on a list page.
        /// </summary>
        private readonly SelectorCollection thumbLinkSelector = Selector.ParseSelector("span.thumb > a");

        /// <summary>
        /// Finds the thumbnail image inside a thumb anchor; its title, size, id and src attributes
        /// carry the post data.
        /// </summary>
        private readonly SelectorCollection thumbImageSelector = Selector.ParseSelector("img");

        /// <summary>
        /// On a post's view page this image's src is the full-size file.
        /// </summary>
        private readonly SelectorCollection postImageSelector = Selector.ParseSelector("img.shm-main-image");
        /// <summary>
        /// Matches a table whose class attribute fits the regular expression, so any class list
        /// containing image_info qualifies; its text holds the Source line.
        /// </summary>
        private readonly SelectorCollection imageInfoSelector = Selector.ParseSelector("table[class:=\"(.*)image_info(.*)\"]");

        #region Authentication

        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.Login;

        /// <summary>
        /// Stored under the short key "u"; the obsolete UsernameEX setter below fills it from the
        /// older "Username" key.
        /// </summary>
        [JsonProperty("u")]
        public string Username { get; set; }

        [Obsolete]
        [JsonProperty("Username")]
        public string UsernameEX { set => Username = value; }

        /// <summary>
        /// Stored under the short key "p"; PasswordEX below fills it from the older "Password" key.
        /// </summary>
        [JsonProperty("p")]
        public string Password { get; set; }

        [Obsolete]
        [JsonProperty("Password")]
        public string PasswordEX { set => Password = value; }

        #endregion

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> items = new List<ImageDataItem>();

            // An Exclusive filter yields an empty page without sending any request.
            if (StandardContentFilter == StandardContentFilter.Exclusive)
                return items.ToArray();

            // Each search tag has its spaces turned into underscores and is URL-encoded before
            // going into the path, joined by encoded spaces. With no tags the segment is left out.
            string tagsStr = Settings.Tags.Count > 0 ? string.Join("%20", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_")))) : "";
            string siteUrl = BooruProfile.URL;
            string navUrl = $"{siteUrl}{_baseUrl}/{(!string.IsNullOrWhiteSpace(tagsStr) ? tagsStr + "/" : "")}{page + 1}";
            Uri navUri = new Uri(navUrl);

            // The client is created on first use and then reused by later list, view and
            // autocomplete requests.
            if (HttpClient == null)
                HttpClient = WebExtensions.GetNewHttpClient(BooruProfile);

            // Yielding makes the rest of the method run as a continuation rather than
            // synchronously inside the caller.
            await Task.Yield();

            List<Post> posts = new List<Post>();

            using (Web.DisposableResponseStream drs = await Web.GetUrlContentStreamV2(HttpClient, GetAPIRequestTo(navUri)))
            {
                // The whole body is read into a string and sanitized before HtmlMonkey parses it.
                HtmlDocument document = HtmlDocument.FromHtml(HtmlHelper.SanitizeHtml(await StreamHelper.ReadFullyAsStringAsync(drs.Stream).ConfigureAwait(false)));

                var documentThumbLinks = thumbLinkSelector.Find(document.RootNodes);
                // A page with no thumb anchors returns an empty result, which also marks the end
                // of paging.
                if (!documentThumbLinks.Any())
                    return items.ToArray();

                foreach (HtmlElementNode element in documentThumbLinks)
                {
                    HtmlElementNode thumbImageElement = thumbImageSelector.Find(element).FirstOrDefault();
                    // Anchors without an image are skipped, as are images without a title below.
                    if (thumbImageElement != null)
                    {


                        List<TagReference> itemTags = new List<TagReference>();
                        var score = 0;
                        // These defaults stay in place when the title has no score: or rating:
                        // word.
                        var rating = "e";
                        thumbImageElement.Attributes.TryGetValue("title", out var thumbImageTitle);
                        var title = thumbImageTitle?.Value;

                        if (thumbImageTitle != null)
                        {
                            thumbImageElement.Attributes.TryGetValue("width", out var previewImageWidth);
                            thumbImageElement.Attributes.TryGetValue("height", out var previewImageHeight);

                            // A missing width or height becomes 0; int.Parse throws on any
                            // non-numeric value.
                            int pImageWidth = int.Parse(previewImageWidth?.Value ?? "0");
                            int pImageHeight = int.Parse(previewImageHeight?.Value ?? "0");
                            int fImageWidth = 0;
                            int fImageHeight = 0;

                            int fileSize = 0;
                            string replacedTilte = WebUtility.HtmlDecode(title);
                            IEnumerable<string> infos = null;
                            // The title holds the tag words, followed by info segments separated
                            // by " // ", e.g. "cat score:3 rating:s // 800x600 // 1.5MB" gives the
                            // segments "800x600" and "1.5MB".
                            if (replacedTilte.Contains(" // "))
                            {
                                infos = replacedTilte.Split(" // ").Skip(1);
                            }

                            if (infos != null)
                            {
                                // Cuts the segments off the end: each segment's length plus four
                                // for its separator, so 40 - (11 + 9) = 20 leaves "cat score:3
                                // rating:s".
                                replacedTilte = replacedTilte.Substring(0, replacedTilte.Length - infos.Sum(x => x.Length + " // ".Length));

                                foreach (string inf in infos)
                                {
                                    // A segment containing an x is read as width x height. This
                                    // test runs before the size suffixes.
                                    if (inf.Contains("x"))
                                    {
                                        string[] wh = inf.Split("x");

                                        fImageWidth = int.Parse(wh[0]);
                                        fImageHeight = int.Parse(wh[1]);
                                    }
                                    else if (inf.EndsWith("KB"))
                                    {
                                        string fSize = inf.Substring(0, inf.Length - "KB".Length);
                                        // Sizes are binary multiples, e.g. "12.5KB" gives 12.5 *
                                        // 1024 = 12800 bytes and "1.5MB" gives 1572864.
                                        fileSize = (int)(double.Parse(fSize) * 1024);
                                    }
                                    else if (inf.EndsWith("MB"))
                                    {
                                        string fSize = inf.Substring(0, inf.Length - "MB".Length);
                                        fileSize = (int)(double.Parse(fSize) * 1024 * 1024);
                                    }
                                    else if (inf.EndsWith("GB"))
                                    {
                                        string fSize = inf.Substring(0, inf.Length - "GB".Length);
                                        fileSize = (int)(double.Parse(fSize) * 1024 * 1024 * 1024);
                                    }
                                    else if (inf.EndsWith("B"))
                                    {
                                        string fSize = inf.Substring(0, inf.Length - "B".Length);
                                        fileSize = int.Parse(fSize);
                                    }
                                }
                            }

                            // With the info segments removed, each space-separated word is a
                            // score, a rating or a tag, lowercased with the invariant culture.
                            var partsTitle = replacedTilte.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                            foreach (string part in partsTitle)
                            {
                                if (!string.IsNullOrWhiteSpace(part))
                                {
                                    var pt = part.Trim().ToLower(CultureInfo.InvariantCulture);
                                    if (pt.StartsWith("score:", StringComparison.Ordinal))
                                    {
                                        // "score:3" becomes 3; a non-integer score makes int.Parse
                                        // throw and fails the whole page.
                                        score = int.Parse(pt.Replace("score:", ""), CultureInfo.InvariantCulture);
                                    }
                                    else if (pt.StartsWith("rating:", StringComparison.Ordinal))
                                    {
                                        // Keeps only the value, e.g. "rating:s" stores "s", which
                                        // RatingHelper.FromString maps later.
                                        var ra = pt.Substring("rating:".Length);
                                        rating = ra;
                                    }
                                    else
                                    {
                                        itemTags.Add(ParseTag(pt));
                                    }
                                }
                            }

                            // The post id comes from the anchor's id, or else from the image's id;
                            // without either, or without an image src, the post is dropped.
                            if (element.Attributes.TryGetValue("id", out var thumbElementId) || thumbImageElement.Attributes.TryGetValue("id", out thumbElementId))
                            {
                                if (thumbImageElement.Attributes.TryGetValue("src", out var thumbImageSource))
                                {
                                    int id = 0;
                                    // Accepts three id forms: "thumb_123", "p123" and a bare "123"
                                    // all give 123.
                                    if (thumbElementId.Value.StartsWith("thumb_", StringComparison.Ordinal))
                                    {
                                        id = int.Parse(thumbElementId.Value.Substring("thumb_".Length));
                                    }
                                    else if (thumbElementId.Value.StartsWith("p", StringComparison.Ordinal))
                                    {
                                        id = int.Parse(thumbElementId.Value.Substring(1));
                                    }
                                    else
                                    {
                                        id = int.Parse(thumbElementId.Value);
                                    }

                                    // The full image gets its dimensions from the title here, but
                                    // its URL is filled in only after the view page is fetched.
                                    posts.Add(new Post()
                                    {
                                        postId = id,
                                        thumbnail = new Image() { height = pImageHeight, url = thumbImageSource.Value, width = pImageWidth },
                                        fullImage = new Image() { height = fImageHeight, width = fImageWidth },
                                        rating = rating,
                                        score = score,

                                        sources = null,
                                        tags = itemTags,
                                        sizeInBytes = fileSize
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // Test profiles keep just the first two posts, which also limits how many view pages
            // are requested.
            if (BooruProfile.IsTestProfile && posts.Count > 2)
                posts.RemoveRange(2, posts.Count - 2);

            // When only ids are needed, no view pages are fetched and all other fields are left
            // empty.
            if (onlyPostIds)
            {
                items.AddRange(posts.Select(x => new ImageDataItem() { PostId = x.postId }));
            }
            else
            {
                await Task.Yield();
                for (int i = 0; i < posts.Count; i++)
                {
                    var post = posts[i];

                    var src = new Uri($"{BooruProfile.URL.Replace("http://", "https://")}/post/view/{post.postId}");

                    using (Web.DisposableResponseStream drs = await Web.GetUrlContentStreamV2(HttpClient, GetAPIRequestTo(src)).ConfigureAwait(false))
                    {
                        HtmlDocument document = HtmlDocument.FromHtml(HtmlHelper.SanitizeHtml(await StreamHelper.ReadFullyAsStringAsync(drs.Stream).ConfigureAwait(false)));
                        // Captures the text after the Source label on that line of the image info
                        // table's text.
                        Match linkMatch = Regex.Match(imageInfoSelector.Find(document.RootNodes).FirstOrDefault().Text, @"Source[\s]+(.*)[\s]");
                        if (linkMatch.Groups?.Count == 2)
                        {
                            var source = linkMatch.Groups[1].Value.Trim();
                            // A source is kept only if it is a non-blank, well-formed absolute
                            // URI; otherwise sources is set to null.
                            post.sources = !string.IsNullOrWhiteSpace(source) && Uri.IsWellFormedUriString(source, UriKind.Absolute) ? new List<string>() { source } : null;
                        }


                        HtmlAttribute fsVal;
                        // The main image's src becomes the full image URL, while the width and
                        // height come from the thumbnail title.
                        postImageSelector.Find(document.RootNodes).First().Attributes.TryGetValue("src", out fsVal);

                        post.fullImage = new Image() { url = fsVal.Value, height = post.fullImage.height, width = post.fullImage.width };

                        // Post is a struct, so post is a copy; without this write-back the list
                        // would keep the entry with no full image URL and no source.
                        posts[i] = post;

                        await Task.Yield();
                    }
                }

                await Task.Yield();

                foreach (var post in posts)
                {
                    // Each image size whose url is null maps to null. Only the thumbnail and full
                    // image are ever set by this method, so the medium, large and zoom images
                    // always map to null. Relative URLs are completed against the profile's
                    // DirectUrl.
                    items.Add(new ImageDataItem()
                    {
                        SourceLink = string.Empty,
                        PostLink = $"/index.php?page=post&s=view&id={post.postId}".GetCompleteURL(BooruProfile.DirectUrl),
                        PageNumber = page,
                        Rating = RatingHelper.FromString(post.rating),
                        PostId = post.postId,
                        Tags = post.tags,

                        Thumbnail = post.thumbnail.url == null ? null : new ThumbnailImageData()
                        {
                            Uri = new Uri(post.thumbnail.url.GetCompleteURL(BooruProfile.DirectUrl)),
                            Width = post.thumbnail.width,
                            Height = post.thumbnail.height
                        },

                        MediumImage = post.mediumImage.url == null ? null : new MediumImageData()
                        {
                            Uri = new Uri(post.mediumImage.url.GetCompleteURL(BooruProfile.DirectUrl)),
                            Width = post.mediumImage.width,
                            Height = post.mediumImage.height
                        },

                        LargeImage = post.largeImage.url == null ? null : new LargeImageData()
                        {
                            Uri = new Uri(post.largeImage.url.GetCompleteURL(BooruProfile.DirectUrl)),
                            Width = post.largeImage.width,
                            Height = post.largeImage.height
                        },

                        ZoomImage = post.zoomImage.url == null ? null : new ZoomImageData()
                        {
                            Uri = new Uri(post.zoomImage.url.GetCompleteURL(BooruProfile.DirectUrl)),
                            Width = post.zoomImage.width,
                            Height = post.zoomImage.height
                        },

                        FullImage = post.fullImage.url == null ? null : new FullImageData()
                        {
                            Uri = new Uri(post.fullImage.url.GetCompleteURL(BooruProfile.DirectUrl)),
                            Width = post.fullImage.width,
                            Height = post.fullImage.height
                        },

                        Score = post.score,
                        Date = post.date,
                        UpdatedOn = post.date,
                        Sources = post.sources
                    }
                    .Propagate());
                }
            }

            await Task.Yield();

            return items.ToArray();
        }

        /// <summary>
        /// Returns null, so no rating tag is supplied.
        /// </summary>
        protected override string DoGetRatingTag()
        {
            return null;
        }

        private TagReference ParseTag(string str)
        {
            str = str.ToLower();
            TagType type = TagType.Unknown;

            if (str.StartsWith("artist:", StringComparison.Ordinal))
            {
                type = TagType.Artist;
                str = str.Substring("artist:".Length);
            }

            if (str.StartsWith("character:", StringComparison.Ordinal))
            {
                type = TagType.Character;
                str = str.Substring("character:".Length);
            }

            if (str.StartsWith("series:", StringComparison.Ordinal))
            {
                type = TagType.Copyright;
                str = str.Substring("series:".Length);
            }

            if (str.StartsWith("streamer:", StringComparison.Ordinal))
            {
                type = TagType.Copyright;
                str = str.Substring("streamer:".Length);
            }



            // Underscores become spaces again, reversing the replacement made when tags go into
            // request URLs.
            return new TagReference() { Text = str.Replace("_", " "), Type = type };
        }

        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            var results = new List<TagReference>();

            // Spaces become underscores before encoding, matching how tags appear in list URLs.
            Uri autocompleteUri = new Uri(string.Format(BooruProfile.URL + "/api/internal/autocomplete?s={0}", WebUtility.UrlEncode(text.Replace(" ", "_"))));

            if (HttpClient == null)
                HttpClient = WebExtensions.GetNewHttpClient(BooruProfile);

            var json = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(autocompleteUri), BooruProfile.Name);
            await Task.Yield();

            // Bodies of six characters or fewer are treated as having no suggestions; longer
            // bodies must parse as a JSON object or JObject.Parse throws.
            if (json.Length > 6)
            {
                var ja = JObject.Parse(json);

                // Each property name is a tag and its value the post count, e.g. {"cat_ears": 12}
                // gives the tag "cat ears" with PostsCount 12.
                foreach (JProperty jt in ja.Properties())
                {
                    TagReference rt = ParseTag(jt.Name);
                    rt.PostsCount = int.Parse(jt.Value.ToString());
                    rt.TagHighlight = TagHighlight.Suggestion;
                    results.Add(rt);
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Mutable value type holding one scraped post. Copies read from a list must be written
        /// back after changes.
        /// </summary>
        private struct Post
        {
            public long postId { get; set; }
            public List<string> sources { get; set; }
            public List<TagReference> tags { get; set; }
            public int score { get; set; }
            public string rating { get; set; }
            public Image thumbnail { get; set; }
            public Image mediumImage { get; set; }
            public Image largeImage { get; set; }
            public Image zoomImage { get; set; }
            public Image fullImage { get; set; }
            public DateTime date { get; set; }
            public int sizeInBytes { get; set; }
        }
        /// <summary>
        /// A url of null marks an image size as absent when the items are built.
        /// </summary>
        private struct Image
        {
            public string url;
            public int width;
            public int height;
        }
    }
}

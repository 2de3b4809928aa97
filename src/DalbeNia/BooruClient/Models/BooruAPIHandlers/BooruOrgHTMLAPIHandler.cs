/*
 * Scrapes post listings and post pages from a booru site's HTML into ImageDataItem results, and
 * offers tag suggestions. DoGetPostsAt requests the listing page and reads each thumbnail anchor's
 * img title into a Post with tags, score and rating. Unless only post IDs are wanted, it then
 * fetches every post's view page, reads source, score, size, date and the main image from it, and
 * converts each Post to an ImageDataItem. The content filter lives in Settings, so DoGetPostsAt
 * and DoGetRatingTag read the same value. The lazily created HttpClient is shared by the listing,
 * view-page and autocomplete requests.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftCircuits.HtmlMonkey;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using BooruNav.Helpers;
using DalbeNia.Common.Enums;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers;

[JsonObject(MemberSerialization.OptIn)]
public class BooruOrgHTMLAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler, IContentFilterableAPIHandler, ITagAutocompletingAPIHandler
{
    #region PRIVATE-FIELDS

    private readonly List<string> ratingTags =
    [
        "rating:safe",
        "rating:questionable",
        "rating:explicit",
    ];

    /// <summary>
    /// On the listing page, each anchor inside a span with class thumb is one post; its id, or that
    /// of its img, carries the post number.
    /// </summary>
    private readonly SelectorCollection thumbLinkSelector = Selector.ParseSelector("span.thumb > a");
    /// <summary>
    /// Run only inside one thumb anchor, so the first img found is that post's thumbnail.
    /// </summary>
    private readonly SelectorCollection thumbImageSelector = Selector.ParseSelector("img");
    /// <summary>
    /// On a post's view page, the element with id image supplies the picture URL and, when present,
    /// its width and height attributes.
    /// </summary>
    private readonly SelectorCollection postImageSelector = Selector.ParseSelector("img#image");
    /// <summary>
    /// The sidebar's inner HTML is the text that the Source, Score, Size and Posted regexes run
    /// against.
    /// </summary>
    private readonly SelectorCollection tagListSelector = Selector.ParseSelector("div.sidebar");

    #endregion PRIVATE-FIELDS

    #region INTERNAL-PROPERTIES

    internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Bad;

    internal override (string, string)[] CompatibleFQDNs => [];

    #endregion INTERNAL-PROPERTIES

    #region PUBLIC-PROPERTIES

    /// <inheritdoc />
    public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

    /// <summary>
    /// Stored under the short key ppp; PostsPerPageEX accepts values saved under the older
    /// PostsPerPage key.
    /// </summary>
    [JsonProperty("ppp")]
    public override int PostsPerPage { get; set; } = 20;

    /// <summary>
    /// Backed by Settings rather than a field, so it is persisted and read wherever Settings is.
    /// </summary>
    public StandardContentFilter StandardContentFilter
    {
        get => Settings.StandardContentFilter;
        set => Settings.StandardContentFilter = value;
    }

    internal override ContentFilterType FallbackContentFilterType => ContentFilterType.Standard;

    #endregion PUBLIC-PROPERTIES

    #region INTERNAL-METHODS

    /// <summary>
    /// Sets the detected filter type to Standard with no network request.
    /// </summary>
    internal override Task UpdateParametersAsync()
    {
        DetectedContentFilterType = ContentFilterType.Standard;

        return Task.CompletedTask;
    }

    #endregion INTERNAL-METHODS

    #region OBSOLETE-PROPERTIES

    /// <summary>
    /// Setter only, so Json.NET reads the old key when deserializing but never writes it back.
    /// </summary>
    [Obsolete]
    [JsonProperty("PostsPerPage")]
    public override int PostsPerPageEX
    {
        set => PostsPerPage = value;
    }

    #endregion OBSOLETE-PROPERTIES

    #region ALT-PROPERTIES

    [JsonIgnore]
    public AuthenticationType AuthenticationType => AuthenticationType.Classic;

    /// <summary>
    /// Serialized under u; UsernameEX maps the older Username key onto it.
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
    /// Serialized under p; PasswordEX maps the older Password key onto it.
    /// </summary>
    [JsonProperty("p")]
    public string Password { get; set; }

    [Obsolete]
    [JsonProperty("Password")]
    public string PasswordEX
    {
        set => Password = value;
    }

    #endregion ALT-PROPERTIES

    #region INTERNAL-METHODS

    /// <summary>
    /// Returns an empty array when the filter is None or the listing has no thumbnails. Otherwise
    /// it yields one item per post that has an id and a src, trimmed to two items for test
    /// profiles.
    /// </summary>
    protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
    {
        var items = new List<ImageDataItem>();

        // A None filter allows no rating, so no request is made at all.
        if (StandardContentFilter == StandardContentFilter.None)
        {
            return items.ToArray();
        }

        // With no search tags the listing is requested with "all". Spaces become underscores
        // before URL encoding, so "blue sky" is sent as "blue_sky"; the tags are joined with "+".
        var tagsText = Settings.Tags.Count > 0 ? string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_")))) : "all";

        // pid is an offset counted in posts, not pages, and uses itemsPerPage rather than
        // PostsPerPage; page 2 with 20 items gives pid=40.
        var tagsUrl = $"{BooruProfile.URL}/index.php?page=post&s=list&tags={tagsText}&pid={page * itemsPerPage}";

        var navUri = new Uri(tagsUrl);

        // Created once and then reused by the per-post page requests and by tag suggestions.
        if (HttpClient == null)
        {
            HttpClient = BooruProfile.GetNewHttpClient();
        }

        await Task.Yield();

        List<Post> posts = new List<Post>();

        using (Web.DisposableResponseStream drs = await Web.GetUrlContentStreamV2(HttpClient, GetAPIRequestTo(navUri)))
        {
            string htmlData = await StreamHelper.ReadFullyAsStringAsync(
                drs.Stream).ConfigureAwait(false);

            HtmlDocument htmlDoc =
                HtmlDocument.FromHtml(HtmlHelper.SanitizeHtml(htmlData));

            IEnumerable<HtmlElementNode> nodes = thumbLinkSelector.Find(htmlDoc.RootNodes);

            // An empty listing, such as a page past the end, ends the call with no items.
            if (!nodes.Any())
            {
                return items.ToArray();
            }

            foreach (HtmlElementNode node in nodes)
            {
                // Anchors without an img are skipped.
                HtmlElementNode node2 =
                    thumbImageSelector.Find(new[] { node }).FirstOrDefault();
                if (node2 == null)
                {
                    continue;
                }

                List<Tag> tags = new List<Tag>();

                // Defaults used when the title holds no score: or rating: token.
                int score = 0;
                string rating = "e";

                // The title is a space-separated list of tags mixed with score: and rating:
                // tokens. It is HTML-decoded before being split.
                node2.Attributes.TryGetValue("title", out HtmlAttribute attr2);
                string value2 = attr2?.Value;

                // A thumbnail without a title never reaches the id check below, so that post is
                // dropped.
                if (attr2 != null)
                {
                    foreach (string text in WebUtility.HtmlDecode(value2).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }

                        // Lower-casing with the invariant culture makes the ordinal prefix checks
                        // case-insensitive.
                        var t = text.Trim().ToLower(CultureInfo.InvariantCulture);

                        if (t.StartsWith("score:", StringComparison.Ordinal))
                        {
                            // "score:12" gives 12. A non-numeric value makes int.Parse throw,
                            // which ends the whole call.
                            score = int.Parse(t.Replace("score:", ""), CultureInfo.InvariantCulture);
                            continue;
                        }

                        if (t.StartsWith("rating:", StringComparison.Ordinal))
                        {
                            // "rating:safe" keeps "safe"; RatingHelper.FromString converts it
                            // later.
                            rating = t["rating:".Length..];
                            continue;
                        }

                        // Tokens without a known prefix are General. "character:foo_bar" becomes a
                        // Character tag with text "foo_bar", still underscored until the item is
                        // built.
                        var tm = TagType.General;
                        if (t.StartsWith("artist:", StringComparison.Ordinal))
                        {
                            tm = TagType.Artist;
                            t = t["artist:".Length..];
                        }

                        if (t.StartsWith("character:", StringComparison.Ordinal))
                        {
                            tm = TagType.Character;
                            t = t["character:".Length..];
                        }

                        if (t.StartsWith("series:", StringComparison.Ordinal))
                        {
                            tm = TagType.Copyright;
                            t = t["series:".Length..];
                        }

                        tags.Add(new Tag
                        {
                            text = t.Trim(),
                            type = (int)tm
                        });
                    }

                    // Short-circuit evaluation prefers the anchor's id and falls back to the img's
                    // id only when the anchor has none.
                    if (
                        node.Attributes.TryGetValue("id", out HtmlAttribute attr) ||
                        node2.Attributes.TryGetValue("id", out attr))
                    {
                        if (node2.Attributes.TryGetValue("src", out HtmlAttribute attr1))
                        {
                            posts.Add(new Post
                            {
                                postId = long.Parse(attr.Value.StartsWith("p", StringComparison.Ordinal) ? attr.Value[1..] : attr.Value, CultureInfo.InvariantCulture),
                                thumbnail = new Image
                                {
                                    url = attr1.Value
                                },
                                rating = rating,
                                score = score,
                                sources = null,
                                tags = tags.ToArray()
                            });
                        }
                    }

                }
            }
        }

        // Test profiles keep only the first two posts, which also limits the per-post page
        // requests below.
        if (BooruProfile.IsTestProfile && posts.Count > 2)
        {
            posts.RemoveRange( 2, posts.Count - 2);
        }

        // With onlyPostIds, no view pages are fetched and only PostId is set.
        if (onlyPostIds)
        {
            items.AddRange(posts.Select(x => new ImageDataItem()
            {
                PostId = x.postId
            }));
        }
        else
        {
            await Task.Yield();

            for (int i = 0; i < posts.Count; i++)
            {
                Post post = posts[i];
                // The view page is always requested over https, even when the profile URL is http.
                var navUri2 = new Uri($"{BooruProfile.URL.Replace("http://", "https://")}/index.php?page=post&s=view&id={post.postId}");

                using Web.DisposableResponseStream drs = await Web.GetUrlContentStreamV2(HttpClient, GetAPIRequestTo(navUri2)).ConfigureAwait(false);

                string htmlData = await StreamHelper.ReadFullyAsStringAsync(
                    drs.Stream).ConfigureAwait(false);

                HtmlDocument htmlDoc =
                    HtmlDocument.FromHtml(HtmlHelper.SanitizeHtml(htmlData));

                var width = 0;
                var height = 0;
                // Width and height start at 0 and keep that value when the sidebar has no Size
                // line.
                var text2 = tagListSelector.Find(htmlDoc.RootNodes).FirstOrDefault().InnerHtml;

                // Because . does not cross a newline, the greedy group captures text after
                // "Source:" up to the last < on that line. A blank capture leaves sources null.
                Match match3 = Regex.Match(text2, "Source:[\\s](.*)\\<+");
                if (match3.Groups?.Count == 2)
                {
                    var source = match3.Groups[1].Value.Trim();
                    post.sources = !string.IsNullOrWhiteSpace( source ) ? new List<string> { source } : null;
                }

                // Allows one leading minus, so "Score: -3" gives -3, which replaces the score read
                // from the listing title.
                Match match = Regex.Match(text2, "Score:[\\s]*([-]{0,1}[0-9]+).*\\<+");
                if (match.Groups?.Count == 2)
                {
                    post.score = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }

                // "Size: 1200x800" gives width 1200 and height 800. These serve as the image size
                // when the img lacks attributes, and they size the thumbnail.
                Match match2 = Regex.Match(text2, "Size:[\\s]*([0-9]+)x([0-9]+).*\\<+");
                if (match2.Groups?.Count == 3)
                {
                    width = int.Parse(match2.Groups[1].Value, CultureInfo.InvariantCulture);
                    height = int.Parse(match2.Groups[2].Value, CultureInfo.InvariantCulture);
                }

                // Matches a year-month-day hours:minutes:seconds stamp, parsed with the invariant
                // culture. Without a match, date stays default(DateTime).
                Match match4 = Regex.Match(text2, "Posted:[\\s]*([0-9]+-[0-9]+-[0-9]+\\s[0-9]+:[0-9]+:[0-9]+).*\\<+");
                if (match4.Groups?.Count == 2)
                {
                    post.date = DateTime.Parse(match4.Groups[1].Value, CultureInfo.InvariantCulture);
                }

                // The width and height attributes on the img take precedence over the sidebar Size
                // values.
                HtmlElementNode node3 = postImageSelector.Find(htmlDoc.RootNodes).First();
                node3.Attributes.TryGetValue("src", out HtmlAttribute attr4);
                node3.Attributes.TryGetValue("height", out HtmlAttribute attr5);
                node3.Attributes.TryGetValue("width", out HtmlAttribute attr6);
                post.largeImage = new Image
                {
                    url = attr4.Value,
                    height = attr5 != null ? int.Parse(attr5.Value, CultureInfo.InvariantCulture) : height,
                    width = attr6 != null ? int.Parse(attr6.Value, CultureInfo.InvariantCulture) : width,
                };

                // fullImage is never assigned before this point, so its url is null here. The
                // parsed picture therefore always moves to fullImage, and largeImage is reset to
                // an empty Image that later yields a null LargeImage.
                if (post.fullImage.url == null)
                {
                    post.fullImage = post.largeImage;
                    post.largeImage = new Image();
                }

                (double width, double height) resizedImageProportions = ScaleHelper.DownscaleToFitDimensions((width, height), (150, 150));

                // The thumbnail keeps the URL from the listing page; only its dimensions are
                // replaced.
                var resizedUrl = post.thumbnail.url;

                post.thumbnail = new Image
                {
                    url = resizedUrl,
                    width = (int)resizedImageProportions.width,
                    height = (int)resizedImageProportions.height
                };

                // Post is a struct, so the modified copy must be stored back or every change above
                // would be lost.
                posts[i] = post;

                await Task.Yield();
            }

            await Task.Yield();

            foreach (Post post2 in posts)
            {
                // Each image size becomes image data only when its url is non-null. mediumImage
                // and zoomImage are never assigned, so MediumImage and ZoomImage always come out
                // null. PostLink is built from DirectUrl, and tags get their underscores turned
                // back into spaces.
                items.Add(
                    ImageDataItemPropagator.Propagate(new ImageDataItem
                    {
                        SourceLink = string.Empty,
                        PostLink = Utilities.GetCompleteURL($"/index.php?page=post&s=view&id={post2.postId}", BooruProfile.DirectUrl),
                        PageNumber = page,

                        Tags = post2.tags.Select(t => new Booru.Models.TagReference()
                        {
                            CompositeText = t.text.Replace("_", " "),
                            Type = (TagType) t.type
                        }).ToList(),
                        Rating = Booru.Helpers.RatingHelper.FromString(post2.rating),
                        Thumbnail =
                            post2.thumbnail.url == null
                            ? null
                            : new ThumbnailImageData()
                            {
                                Uri = new Uri(post2.thumbnail.url),
                                Width = post2.thumbnail.width,
                                Height = post2.thumbnail.height
                            },
                        MediumImage =
                            post2.mediumImage.url == null
                            ? null
                            : new MediumImageData()
                            {
                                Uri = new Uri(post2.mediumImage.url),
                                Width = post2.mediumImage.width,
                                Height = post2.mediumImage.height
                            },
                        LargeImage =
                            post2.largeImage.url == null
                            ? null
                            : new LargeImageData()
                            {
                                Uri = new Uri(post2.largeImage.url),
                                Width = post2.largeImage.width,
                                Height = post2.largeImage.height
                            },
                        ZoomImage =
                            post2.zoomImage.url == null
                            ? null
                            : new ZoomImageData()
                            {
                                Uri = new Uri(post2.zoomImage.url),
                                Width = post2.zoomImage.width,
                                Height = post2.zoomImage.height
                            },
                        FullImage =
                            post2.fullImage.url == null
                            ? null
                            : new FullImageData()
                            {
                                Uri = new Uri(post2.fullImage.url),
                                Width = post2.fullImage.width,
                                Height = post2.fullImage.height
                            },
                        Score = post2.score,
                        Date = post2.date,
                        UpdatedOn = post2.date,
                        Sources = post2.sources,
                        PostId = post2.postId,
                    })
                );
            }


        }

        await Task.Yield();

        return items.ToArray();
    }

    /// <summary>
    /// Maps the flag combination to one tag that includes or excludes a rating; for example,
    /// Safe|Questionable gives "-rating:explicit". All and any combination not listed give null,
    /// meaning no rating tag is added.
    /// </summary>
    protected override string DoGetRatingTag() =>
        StandardContentFilter switch
        {
            StandardContentFilter.Safe => "rating:safe",
            StandardContentFilter.Safe | StandardContentFilter.Questionable => "-rating:explicit",
            StandardContentFilter.Safe | StandardContentFilter.Explicit => "-rating:questionable",
            StandardContentFilter.All => null,
            StandardContentFilter.Questionable => "rating:questionable",
            StandardContentFilter.Questionable | StandardContentFilter.Explicit => "-rating:safe",
            StandardContentFilter.Explicit => "rating:explicit",
            _ => null
        };

    /// <summary>
    /// Suggests tags only when the profile URL contains danbooru.donmai.us; for any other host it
    /// returns an empty array with no request.
    /// </summary>
    internal override async Task<IEnumerable<Booru.Models.TagReference>> DoGetTagSuggestionsFor(string text)
    {
        var results = new List<Booru.Models.TagReference>();

        if (BooruProfile.URL.Contains("danbooru.donmai.us"))
        {
            // Spaces become underscores before URL encoding, matching how tags are sent in
            // searches.
            var uri = new Uri(string.Format(BooruProfile.URL + "/tags/autocomplete.json?search%5Bname_matches%5D={0}", WebUtility.UrlEncode(text.Replace(" ", "_"))));
 
            if (HttpClient == null)
            {
                HttpClient = BooruProfile.GetNewHttpClient();
            }
 
            var json = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(uri), BooruProfile.Name);
 
            await Task.Yield();
 
            var data = JArray.Parse(json);
 
            foreach (var jToken in data)
            {
                await Task.Yield();
 
                // Each array entry must be an object with name, category and post_count fields.
                // The category number is cast to DanbooruCategoryType and then mapped to a
                // TagType.
                var jObject = (JObject) jToken;
 
                results.Add
                (
                    new Booru.Models.TagReference()
                    {
                        CompositeText = Utilities.ToBooruNavTagFormat(jObject["name"].Value<string>()),
                        Type = Utilities.ToBooruNavType((DanbooruCategoryType) jObject["category"].Value<int>()),
                        PostsCount = jObject["post_count"].Value<int>(),
                        TagHighlight = Booru.Enums.TagHighlight.Suggestion
                    }
                );
            }
        }

        return results.ToArray();
    }

    #endregion INTERNAL-METHODS

    /// <summary>
    /// Holds one post's scraped values between the listing pass, the view-page pass and the
    /// conversion to ImageDataItem.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public struct Post
    {
        public long postId { get; set; }

        public List<string> sources { get; set; }

        public Tag[] tags { get; set; }

        public int score { get; set; }

        public string rating { get; set; }

        public Image thumbnail { get; set; }

        public Image mediumImage { get; set; }

        public Image largeImage { get; set; }

        public Image zoomImage { get; set; }

        public Image fullImage { get; set; }

        public DateTime date { get; set; }
    }

    /// <summary>
    /// A default Image has a null url, which the conversion treats as no image of that size.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public struct Image
    {
        public string url;
        public int width;
        public int height;
    }

    /// <summary>
    /// type stores a TagType value as an int and is cast back when the TagReference is built.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public struct Tag
    {
        public string text;
        public int type;
    }
}

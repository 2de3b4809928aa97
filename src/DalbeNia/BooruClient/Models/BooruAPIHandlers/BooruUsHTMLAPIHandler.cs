/*
 * Reads a booru site's HTML pages, not a JSON API, to list posts, and turns them into
 * ImageDataItem records. DoGetPostsAt fetches one listing page and checks from its pagination that
 * the page asked for is the one returned. It then reads each thumbnail's id, image URL, score,
 * rating and tags from the thumbnail's title text. Unless only ids are wanted, it fetches each
 * post's view page in turn to refine tag types and find the size and full media URL.
 * DoGetTagSuggestionsFor asks a JSON autocomplete endpoint, but only for one host. Both request
 * methods create the HttpClient on first use and then share it.
 */
using BooruNav.Helpers;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.BooruClient.PageSources;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftCircuits.HtmlMonkey;
using System.Net;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// OptIn serialization means only members marked JsonProperty are saved, so
    /// StandardContentFilter and the computed properties stay out of this object's JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BooruUsHTMLAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Saved under the short key "ppp". Old saved data that uses the key "PostsPerPage" is
        /// still read in through PostsPerPageEX.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;

        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Bad;

        /// <summary>
        /// The list of compatible hosts is empty, so no host is matched to this handler
        /// automatically.
        /// </summary>
        internal override (string fqdn, string prefix)[] CompatibleFQDNs => new (string fqdn, string prefix)[] { };


        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

        /// <summary>
        /// Points at the same "div.container" element as postContainerSelector. On a listing page
        /// it is searched for error text, and on a view page it holds the post.
        /// </summary>
        private readonly SelectorCollection errorMessageSelector = Selector.ParseSelector("div.container");
        /// <summary>
        /// Each direct child div of this container is one search result on the listing page.
        /// </summary>
        private readonly SelectorCollection thumbnailContainerSelector = Selector.ParseSelector("div.thumbail-container > div");
        private readonly SelectorCollection thumbnailLinkSelector = Selector.ParseSelector("a");
        private readonly SelectorCollection thumbnailImageSelector = Selector.ParseSelector("img");
        private readonly SelectorCollection postContainerSelector = Selector.ParseSelector("div.container");
        private readonly SelectorCollection tagSelector = Selector.ParseSelector("li");
        private readonly SelectorCollection tagTextSelector = Selector.ParseSelector("a");
        private readonly SelectorCollection imgSelector = Selector.ParseSelector("img");
        private readonly SelectorCollection videoSourceSelector = Selector.ParseSelector("video > source");
        /// <summary>
        /// The bold entry in the pagination bar marks the page the site actually served.
        /// DoGetPostsAt compares it with the page that was asked for.
        /// </summary>
        private readonly SelectorCollection pageNumbersSelector = Selector.ParseSelector("div.pagination > b");

        /// <summary>
        /// Passes reads and writes straight through to Settings, so it is saved with the settings
        /// and not with this handler's JSON.
        /// </summary>
        public StandardContentFilter StandardContentFilter
        {
            get
            {
                return Settings.StandardContentFilter;
            }
            set
            {
                Settings.StandardContentFilter = value;
            }
        }

        /// <summary>
        /// Has no getter, so Newtonsoft can only read the legacy "PostsPerPage" key and never
        /// writes it back. The value ends up under "ppp" on the next save.
        /// </summary>
        [Obsolete]
        [JsonProperty("PostsPerPage")]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.HTTPAuth;

        [JsonProperty("u")]
        public string? Username { get; set; }

        /// <summary>
        /// Same legacy pattern as PostsPerPageEX: the old "Username" key is read into Username,
        /// which is saved under "u".
        /// </summary>
        [Obsolete]
        [JsonProperty("Username")]
        public string UsernameEX { set => Username = value; }
        [JsonProperty("p")]
        public string? Password { get; set; }

        /// <summary>
        /// The old "Password" key is read into Password, which is saved under "p".
        /// </summary>
        [Obsolete]
        [JsonProperty("Password")]
        public string PasswordEX { set => Password = value; }



        /// <summary>
        /// Makes one listing request. When onlyPostIds is false it also makes one view-page request
        /// per post, one after another, so a page of N posts costs N+1 requests. It returns an
        /// empty array when the filter is None, when the site reports an error, or when the page
        /// served is not the one asked for. itemsPerPage is not read here.
        /// </summary>
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> items = new List<ImageDataItem>();

            // With no rating allowed, no request is made at all.
            if (StandardContentFilter == StandardContentFilter.None)
            {
                return items.ToArray();
            }

            string tagQuery;

            // The check is on Settings.Tags but the query is built from TagsSearched. Spaces
            // become underscores before URL encoding, and the tags are joined with "+".
            if (Settings.Tags.Count > 0)
            {
                // Example: tags "blue sky" and "cat" become "blue_sky+cat", and each tag is
                // URL-encoded on its own before joining.
                tagQuery = string.Join("+",TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
            }
            else
            {
                // With no tags set, the literal query "all" is sent in place of an empty tag list.
                tagQuery = "all";
            }

            int p = page;

            // page is sent as given. The pagination check below expects the site to bold page+1,
            // so page 0 shows as "1".
            string postsURL = BooruProfile.URL + $"/index.php?r=posts/index&q={tagQuery}&page={p}";
            Uri postsUri = new Uri(postsURL);

            // The client is created on first use and kept, so later calls and
            // DoGetTagSuggestionsFor reuse it.
            if (HttpClient == null)
            {
                HttpClient = WebExtensions.GetNewHttpClient(BooruProfile); 
            }

            // Makes the rest of the method run as a continuation, so the caller gets control back
            // before the network work starts.
            await Task.Yield();

            List<Post> posts = new List<Post>();
            // The response stream is disposed when this block ends. All listing parsing happens
            // inside it.
            using (Web.DisposableResponseStream drs = await Web.GetUrlContentStreamV2(HttpClient!, this.GetAPIRequestTo(postsUri)))
            {
                HtmlDocument doc = HtmlDocument.FromHtml(await drs.Stream.ReadFullyAsStringAsync(false));

                IEnumerable<HtmlElementNode> itemNodes = thumbnailContainerSelector.Find(doc.RootNodes);

                // Marking item as invalid because of page limit (can return empty results if max 1 item per page is set)
                if (!itemNodes.Any())
                {
                    IEnumerable<HtmlElementNode> erroNodes = errorMessageSelector.Find(doc.RootNodes);

                    // A message containing "id:" ends the search only past the first page. On page
                    // 0 the same text falls through to the "no results" and pagination checks.
                    if (p > 0)
                    {
                        if (erroNodes.Any(x => x.Text?.Contains("id:") ?? false))
                        {
                            return items.ToArray();
                        }
                    }

                   


                    // Lower-casing makes this match "No results" and "NO RESULTS" alike.
                    if (erroNodes.Any(x => x.Text?.ToLower().Contains("no results") ?? false))
                    {
                        return items.ToArray();
                    }
                }

                IEnumerable<HtmlElementNode> pageNumbersNodes = pageNumbersSelector.Find(doc.RootNodes);

                bool isValid = false;
                // Only the page the site served is bold. If the page asked for is past the end,
                // the bold number differs and the whole page is dropped, even when thumbnails are
                // present.
                foreach (var pageNumbersNode in pageNumbersNodes)
                {
                    if (pageNumbersNode.Text?.Trim()?.Equals((p + 1).ToString()) == true)
                    {
                        isValid = true;
                        break;
                    }
                }

                // Marking item as invalid because of page limit (can return empty results if max 1 item per page is set)
                if (!isValid)
                {
                    return items.ToArray();
                }

                foreach (HtmlElementNode itemNode in itemNodes)
                {
                    List<Tag> auxTags = new List<Tag>();

                    // Defaults used when the title has no "score:" or "rating:" entry: score 0 and
                    // rating "e".
                    int itemScore = 0;
                    string itemRating = "e";

                    // Expects each result to hold a link with an img inside. First() throws if
                    // either is missing.
                    var thumbailLink = thumbnailLinkSelector.Find(itemNode).First();
                    var item = thumbnailImageSelector.Find(thumbailLink).First();

                    item.Attributes.TryGetValue("title", out HtmlAttribute titleAttribute);

                    // The title is HTML-decoded and split on ", ". Example: "Score: 12, Rating: s,
                    // artist:foo" gives score 12, rating "s" and an Artist tag "foo", because
                    // every entry is trimmed and lower-cased first.
                    foreach (var metadata in WebUtility.HtmlDecode(titleAttribute.Value).Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (string.IsNullOrWhiteSpace(metadata))
                        {
                            continue;
                        }

                        string metadataTrimmed = metadata.Trim().ToLower();

                        if (metadataTrimmed.StartsWith("score:"))
                        {
                            // Example: "score: 12" becomes " 12", which Convert.ToInt32 reads as
                            // 12 because surrounding spaces are allowed. Text that is not a number
                            // throws FormatException, and that aborts the whole page.
                            itemScore = Convert.ToInt32(metadataTrimmed.Replace("score:", ""));
                        }
                        else if (metadataTrimmed.StartsWith("rating:"))
                        {
                            itemRating = metadataTrimmed.Substring("rating:".Length);
                        }
                        else
                        {
                            // The three prefixes are checked in order on the already-stripped
                            // text. If more than one is stacked, the last one found sets the type.
                            // An entry with no prefix stays Unknown until the view page refines
                            // it.
                            TagType tagType = TagType.Unknown;
                            if (metadataTrimmed.StartsWith("artist:"))
                            {
                                tagType = TagType.Artist;
                                metadataTrimmed = metadataTrimmed.Substring("artist:".Length);
                            }

                            if (metadataTrimmed.StartsWith("character:"))
                            {
                                tagType = TagType.Character;
                                metadataTrimmed = metadataTrimmed.Substring("character:".Length);
                            }

                            if (metadataTrimmed.StartsWith("series:"))
                            {
                                tagType = TagType.Copyright;
                                metadataTrimmed = metadataTrimmed.Substring("series:".Length);
                            }

                            auxTags.Add(new Tag()
                            {
                                text = metadataTrimmed.Trim(),
                                type = (int)tagType
                            });
                        }

                    }

                    // The id is taken from the link first and from the image only when the link
                    // has none.
                    thumbailLink.Attributes.TryGetValue("id", out HtmlAttribute idAttribute);
                    if (idAttribute == null)
                    {
                        item.Attributes.TryGetValue("id", out idAttribute);
                    }
                    item.Attributes.TryGetValue("src", out HtmlAttribute srcAttribute);

                    // Populate auxiliary metadata

                    if (idAttribute != null && int.Parse(idAttribute.Value) > 0)
                    {
                        posts.Add(new Post()
                        {
                            postId = long.Parse(idAttribute.Value),
                            thumbnail = new Image()
                            {
                                // Sample URL: /assets/reverb/thumbnail_8d1b89c872a8280552bf0d90bfd6b5f0.png
                                url = srcAttribute.Value
                            },
                            rating = itemRating,
                            score = itemScore,
                            sources = null,
                            tags = auxTags.ToArray()
                        });
                    }

                }
            }

            if (onlyPostIds)
            {
                // Only post ids are kept, and the view pages are never requested.
                items.AddRange(posts.Select(x => new ImageDataItem() { PostId = x.postId }));
            }
            else
            {
                for (int i = 0; i < posts.Count; i++)
                {
                    var post = posts[i];

                    using (Web.DisposableResponseStream drs = await Web.GetUrlContentStreamV2(HttpClient!, this.GetAPIRequestTo(new Uri($"{BooruProfile.URL}/index.php?r=posts/view&id={post.postId}"))))
                    {
                        HtmlDocument doc = HtmlDocument.FromHtml(await drs.Stream.ReadFullyAsStringAsync(false));

                        IEnumerable<HtmlElementNode> itemNodes = postContainerSelector.Find(doc.RootNodes);

                        // Expects at least one "div.container" on the view page. First() throws
                        // otherwise.
                        var postContainer = itemNodes.First();

                        // Check tags
                        var tagsList = tagSelector.Find(postContainer);

                        // Set once before the loop and only ever cleared. After the first li with
                        // fewer than two child nodes, every later li is treated as a metadata line
                        // such as "Score:" or "Size:", not as a tag.
                        var isOkay = true;
                        foreach (var tag in tagsList)
                        {
                            tag.Attributes.TryGetValue("class", out HtmlAttribute classAttribute);
                            
                            var tagClass = classAttribute.Value;
                            string tagText = string.Empty;

                            if (tag.Children.Count < 2)
                            {
                                isOkay = false;
                            }

                            if (isOkay)
                            {
                                var tagTextElement = tagTextSelector.Find(tag).First();
                                tagText = tagTextElement.Text;
                            }
                            else
                            {
                                tagText = tag.Text;
                            }

                            if (isOkay)
                            {
                                // The tag text from the view page must equal, with an ordinal and
                                // case-sensitive compare, the lower-cased text taken from the
                                // listing title. Tags that don't match are left with their listing
                                // type.
                                var tagObj = post.tags.Where(x => x.text.Equals(tagText, StringComparison.Ordinal)).FirstOrDefault();

                                if (tagObj == null)
                                {
                                    continue;
                                }

                                // The li's class selects the type. Any other class leaves the type
                                // as it was.
                                switch (tagClass)
                                {
                                    case "artist-tag":
                                        tagObj.type = (int)TagType.Artist;
                                        break;
                                    case "character-tag":
                                        tagObj.type = (int)TagType.Character;
                                        break;
                                    case "copyright-tag":
                                        tagObj.type = (int)TagType.Copyright;
                                        break;
                                    case "general-tag":
                                        tagObj.type = (int)TagType.General;
                                        break;
                                    case "metadata-tag":
                                        tagObj.type = (int)TagType.Metadata;
                                        break;
                                }
                            }
                            else
                            {
                                // The post date is set to the local time of this fetch, and only
                                // when at least one metadata line is seen. Otherwise date keeps
                                // its default value.
                                post.date = DateTime.Now;
                                if (tagText.StartsWith("Score: "))
                                {
                                    // Example: "Score: 7 (vote up)" takes "7". Text that can't be
                                    // parsed gives 0, because TryParse fails quietly.
                                    int.TryParse(tagText.Substring("Score: ".Length).Split(" ")[0], out int score);
                                    post.score = score;
                                }
                                else if (tagText.StartsWith("Size: "))
                                {
                                    // Example: "Size: 1920w x 1080h" splits on "x" into "1920w "
                                    // and " 1080h". After trimming and removing the trailing w or
                                    // h, this gives 1920 and 1080. A missing "x" makes the [1]
                                    // index throw.
                                    int.TryParse(tagText.Substring("Size: ".Length).Split("x")[0].Trim().TrimEnd('w'), out int imageWidth);
                                    int.TryParse(tagText.Substring("Size: ".Length).Split("x")[1].Trim().TrimEnd('h'), out int imageHeight);
                                    // An estimated URL for the full image: "thumbnail_" is
                                    // removed, the host gets "/images" added, and every "assets"
                                    // becomes "img". Example: h/assets/x/thumbnail_n.png gives
                                    // h/images/img/x/n.png. A matching img or video tag found
                                    // below replaces it.
                                    post.fullImage = new Image()
                                    {
                                        // Thumbnail URL: /assets/reverb/thumbnail_8d1b89c872a8280552bf0d90bfd6b5f0.png
                                        // Sample image URL: /images/reverb/8d1b89c872a8280552bf0d90bfd6b5f0.png
                                        url = post.thumbnail.url.Replace("thumbnail_", "").Replace(BooruProfile.FQDN, BooruProfile.FQDN+ $"/images").Replace("assets","img"),
                                        width = imageWidth,
                                        height = imageHeight
                                    };
                                    // The full size and a 270 by 270 bound go to the helper. Its
                                    // result, cut to whole numbers, becomes the thumbnail size.
                                    var imageDimensionsScalled = ScaleHelper.DownscaleToFitDimensions((imageWidth, imageHeight), (270, 270));
                                    post.thumbnail.width = (int)imageDimensionsScalled.width;
                                    post.thumbnail.height = (int)imageDimensionsScalled.height;

                                }
                            }
                        }


                        var imgSelected = imgSelector.Find(postContainer);
                        bool fullImgFound = false;
                        foreach (var imgItem in imgSelected)
                        {
                            if (imgItem.Attributes.TryGetValue("src", out HtmlAttribute srcAttribute))
                            {
                                // Files are matched by name without extension, so thumbnail_n.png
                                // matches n.jpg or n.webm. The first matching img wins and stops
                                // the search.
                                if (Path.GetFileNameWithoutExtension(srcAttribute.Value) == Path.GetFileNameWithoutExtension(post.thumbnail.url.Replace("thumbnail_", "")))
                                {
                                    post.fullImage.url = srcAttribute.Value;
                                    fullImgFound = true;
                                    break;
                                }
                            }
                        }

                        // Check if video is selected
                        var videoSources = videoSourceSelector.Find(postContainer);

                        // Sources are visited in document order. Each matching one replaces the
                        // URL unless the URL already ends in .mp4, ignoring case. Any match counts
                        // as found.
                        foreach (var videoSource in videoSources)
                        {
                            if (videoSource.Attributes.TryGetValue("src", out HtmlAttribute srcAttribute))
                            {
                                if (Path.GetFileNameWithoutExtension(srcAttribute.Value) == Path.GetFileNameWithoutExtension(post.thumbnail.url.Replace("thumbnail_", "")))
                                {
                                    // Prefer webm video source over mp4
                                    if (!post.fullImage.url.ToLower().EndsWith(".mp4"))
                                    {
                                        post.fullImage.url = srcAttribute.Value;
                                    }

                                    fullImgFound = true;
                                }
                            }
                        }

                        if (!fullImgFound)
                        {
                            // One post with no matching img or video source fails the whole call,
                            // not just that post.
                            throw new Exception("Failed to read image URL");
                        }

                        // Post is a class, so the changes above already live in the listed object.
                        // This assignment stores the same reference again.
                        posts[i] = post;
                        await Task.Yield();

                    }
                }

                await Task.Yield();

                // Tag underscores become spaces here. The thumbnail or full image is left null
                // only when its URL is null, and new Uri needs the URL to be absolute.
                foreach (Post post in posts)
                {
                    items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                    {
                        SourceLink = String.Empty,
                        PostLink = Utilities.GetCompleteURL($"/index.php?r=posts/view&id={post.postId}", BooruProfile.DirectUrl),
                        PageNumber = page,
                        Rating = RatingHelper.FromString(post.rating),

                        Tags = post.tags.Select(t => new TagReference()
                        {
                            CompositeText = t.text.Replace("_", " "),
                            Type = (TagType)t.type,
                        }).ToList(),

                        Thumbnail = post.thumbnail.url == null ? null : new ThumbnailImageData()
                        {
                            Uri = new Uri(post.thumbnail.url),
                            Width = post.thumbnail.width,
                            Height = post.thumbnail.height
                        },
                        FullImage = post.fullImage.url == null ? null : new FullImageData()
                        {
                            Uri = new Uri(post.fullImage.url),
                            Width = post.fullImage.width,
                            Height = post.fullImage.height
                        },
                        Score = post.score,
                        Date = post.date,
                        UpdatedOn = post.date,
                        Sources = post.sources,

                        PostId = post.postId,

                    }));
                }
            }

            await Task.Yield();

            return items.ToArray();
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Post
        {
            public long postId { get; set; } = 0;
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

        [JsonObject(MemberSerialization.OptOut)]
        public class Tag
        {
            public string text;
            public int type;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Image
        {
            public string url;
            public int width;
            public int height;
        }

        /// <summary>
        /// Maps each content filter to a rating term. Example: Safe|Questionable gives
        /// "-rating:explicit", which excludes the one rating not allowed. None, All and any other
        /// combination give null, meaning no term.
        /// </summary>
        protected override string DoGetRatingTag()
        {
            switch (StandardContentFilter)
            {
                case StandardContentFilter.Safe:
                    return "rating:safe";
                case StandardContentFilter.Safe | StandardContentFilter.Questionable:
                    return "-rating:explicit";
                case StandardContentFilter.Safe | StandardContentFilter.Explicit:
                    return "-rating:questionable";
                case StandardContentFilter.None:
                    return null;
                case StandardContentFilter.All:
                    return null;
                case StandardContentFilter.Questionable:
                    return "rating:questionable";
                case StandardContentFilter.Questionable | StandardContentFilter.Explicit:
                    return "-rating:safe";
                case StandardContentFilter.Explicit:
                    return "rating:explicit";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Works only when the profile URL contains the Danbooru host. For any other profile it
        /// returns an empty array without making a request.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            List<TagReference> results = new List<TagReference>();

            if (BooruProfile.URL.Contains("danbooru.donmai.us"))
            {
                // Spaces become underscores before encoding. %5B and %5D are the encoded brackets
                // of the search[name_matches] parameter.
                Uri searchUri = new Uri(string.Format(BooruProfile.URL + "/tags/autocomplete.json?search%5Bname_matches%5D={0}", WebUtility.UrlEncode(text.Replace(" ", "_"))));

                if (HttpClient == null)
                {
                    HttpClient = WebExtensions.GetNewHttpClient(BooruProfile);
                }

                string json = await Web.GetUrlContentV2(HttpClient!, this.GetAPIRequestTo(searchUri), BooruProfile.Name);

                await Task.Yield();

                // The response must be a JSON array, or JArray.Parse throws. Each element is read
                // for the fields named by DanbooruTag's name, category and post_count.
                JArray jObjects = JArray.Parse(json!);

                foreach (var obj in jObjects)
                {
                    await Task.Yield();

                    results.Add(new TagReference()
                    {
                        CompositeText = Utilities.ToBooruNavTagFormat(obj[nameof(DanbooruTag.name)].Value<string>()),
                        Type = Utilities.ToBooruNavType((DanbooruCategoryType)obj[nameof(DanbooruTag.category)].Value<int>()),
                        PostsCount = obj[nameof(DanbooruTag.post_count)].Value<int>(),
                        TagHighlight = TagHighlight.Suggestion
                    });
                }
            }

            return results.ToArray();
        }
    }
}

/*
 * Reads posts and tag suggestions from JSON endpoints under the profile URL: post.json for posts
 * and tag/index.json for autocomplete. DoGetPostsAt encodes TagsSearched into the query and
 * deserializes the reply into Post structs. It maps each post that has a file URL into an
 * ImageDataItem with up to four image sizes, passing each URL through GetCompleteURL with the
 * profile's DirectUrl. DoGetTagSuggestionsFor asks for up to five matching tags ordered by count
 * and accepts the type and count fields under either of two names. UpdateParametersAsync fixes the
 * rating scheme to Standard, and DoGetRatingTag maps that scheme onto full rating words.
 */
using Newtonsoft.Json;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.Common.Enums;
using System;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Services;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers;

/// <summary>
/// Represents a booru API handler for Moebooru (Konachan platform)
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class KonachanAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler, ITagAutocompletingAPIHandler
{
    internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;
    internal override (String fqdn, String protocol)[] CompatibleFQDNs => Array.Empty<(String fqdn, String protocol)>();
    
    public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;
    /// <summary>
    /// Reads and writes Settings directly, so this handler keeps no separate copy.
    /// </summary>
    public StandardContentFilter StandardContentFilter { get => this.Settings.StandardContentFilter; set => this.Settings.StandardContentFilter = value; }
    internal override ContentFilterType FallbackContentFilterType => ContentFilterType.Standard;

    internal override Task UpdateParametersAsync()
    {
        // Fixed to Standard with no request made, so the task returns already complete.
        this.DetectedContentFilterType = ContentFilterType.Standard;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Write-only: a "PostsPerPage" key in loaded JSON is forwarded to PostsPerPage, which is saved
    /// under "ppp".
    /// </summary>
    [Obsolete]
    [JsonProperty("PostsPerPage")]
    public override Int32 PostsPerPageEX { set { this.PostsPerPage = value; } }
    #region IAuthenticableAPIHandler
    [JsonIgnore]
    public AuthenticationType AuthenticationType => AuthenticationType.Account;
    /// <summary>
    /// Saved under "u"; UsernameEX accepts the "Username" key on load.
    /// </summary>
    [JsonProperty("u")]
    public String? Username { get; set; }
    [Obsolete]
    [JsonProperty("Username")]
    public String? UsernameEX { set { this.Username = value; } }

    /// <summary>
    /// Saved under "p"; PasswordEX accepts the "Password" key on load.
    /// </summary>
    [JsonProperty("p")]
    public string? Password { get; set; }
    [Obsolete]
    [JsonProperty("Password")]
    public String? PasswordEX { set { this.Password = value; } }

    #endregion

    /// <summary>
    /// Gets the posts at the supplied page.
    /// </summary>
    /// <param name="page">The page to fetch</param>
    /// <returns>An awaitable task containing the items fetched from the page</returns>
    protected override async Task<ImageDataItem[]> DoGetPostsAt(Int32 page, Int32 itemsPerPage, Boolean onlyPostIds)
    {
        var items = new List<ImageDataItem>();

        // Spaces become underscores, each tag is URL-encoded, and the tags are joined with "+".
        // Example: "long hair" and "cat" give long_hair+cat.
        String joinedTags = String.Join("+", this.TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
        
        //akin to Moe
        String url = $"{this.BooruProfile.URL}/post.json?limit={this.PostsPerPage}&tags={joinedTags}&page={page + 1}";
        // The URL adds one to page, so page 0 asks the site for page=1, while PageNumber below
        // keeps the value as it was passed. The limit comes from the PostsPerPage property.
        Uri navUri = new Uri(url);

        // Created on the first call and reused afterwards.
        if (this.HttpClient == null) this.HttpClient = WebExtensions.GetNewHttpClient(this.BooruProfile);

        await Task.Yield();

        String content = await Web.GetUrlContentV2(this.HttpClient,
                                                   this.GetAPIRequestTo(navUri),
                                                   this.BooruProfile.Name);
        await Task.Yield();

        var json = JsonConvert.DeserializeObject<Post[]>(content);

        // A null result or an empty array skips the mapping and returns an empty array.
        if (json is not null and not [])
        {
            foreach (var elem in json)
            {
                // Posts with a blank file_url are skipped, so a page may hold fewer items than the
                // limit. Each kept post gets a /post/show/{id} link, and its tags are split on
                // spaces with underscores turned back into spaces. FullImage, LargeImage and
                // Thumbnail come from the file, sample and preview fields. ZoomImage uses the jpeg
                // fields only when jpeg_width differs from sample_width. When the two widths
                // match, for example both 1500, it stays null.
                await Task.Yield();
                //the post does not have a file url...
                if (String.IsNullOrWhiteSpace(elem.file_url)) continue;
                //light
                items.Add(ImageDataItemPropagator
                    .Propagate(new ImageDataItem
                    {
                        SourceLink = elem.source,
                        PostLink = Utilities.GetCompleteURL($"/post/show/{elem.id}", this.BooruProfile.DirectUrl),
                        PageNumber = page,
                        Rating = elem.rating.FromString(),
                        PostId = elem.id,
                        Tags = elem.tags.Split(' ')
                                        .Where(t => !String.IsNullOrWhiteSpace(t))
                                        .Select(t => new TagReference { CompositeText = t.Trim().Replace('_', ' ') })
                                        .ToList(),

                        //full
                        FullImage = new FullImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(elem.file_url, this.BooruProfile.DirectUrl)),
                            Width = elem.width,
                            Height = elem.height,
                        },
                        //jpeg, on the premise that it is higher quality than samples but smaller than the originals
                        ZoomImage = (elem.jpeg_width == elem.sample_width) ? null : new LargeImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(elem.jpeg_url, this.BooruProfile.DirectUrl)),
                            Width = elem.jpeg_width,
                            Height = elem.jpeg_height,
                        },
                        //large
                        LargeImage = new MediumImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(elem.sample_url, this.BooruProfile.DirectUrl)),
                            Width = elem.sample_width,
                            Height = elem.sample_height,
                        },
                        //small
                        Thumbnail = new ThumbnailImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(elem.preview_url, this.BooruProfile.DirectUrl)),
                            Width = elem.preview_width,
                            Height = elem.preview_height,
                        },
                    }));
            }

            await Task.Yield();
        }

        return items.ToArray();
    }

    /// <summary>
    /// Maps the Standard filter to full-word rating tags: a single rating selects it, two ratings
    /// exclude the third, and All, None or any other value give null.
    /// </summary>
    protected override String? DoGetRatingTag()
    {
        switch (this.StandardContentFilter)
        {
            case StandardContentFilter.Safe: return "rating:safe";
            case StandardContentFilter.Safe | StandardContentFilter.Questionable: return "-rating:explicit";
            case StandardContentFilter.Safe | StandardContentFilter.Explicit: return "-rating:questionable";
            case StandardContentFilter.All: return null;
            case StandardContentFilter.Questionable: return "rating:questionable";
            case StandardContentFilter.Questionable | StandardContentFilter.Explicit: return "-rating:safe";
            case StandardContentFilter.Explicit: return "rating:explicit";
            default:
            case StandardContentFilter.None: return null;
        }
    }

    /// <summary>
    /// The typed text has its spaces turned into underscores and is URL-encoded. The request asks
    /// for at most five tags ordered by count. For "long hair" the name parameter becomes
    /// long_hair.
    /// </summary>
    internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(String text)
    {
        List<TagReference> results = new List<TagReference>();

        Uri tagsListUri = new Uri($"{this.BooruProfile.URL}/tag/index.json?name={WebUtility.UrlEncode(text.Replace(" ", "_"))}&limit=5&order=count");
        //example for tagsListUri: https://konachan.net/tag/index.json?name=kari&limit=5&order=count
        String content = await Web.GetUrlContentV2(this.HttpClient,
                                                   this.GetAPIRequestTo(tagsListUri),
                                                   this.BooruProfile.Name);

        await Task.Yield();

        // The reply must be a JSON array; JArray.Parse throws otherwise, and that exception
        // reaches the caller.
        var tagsArray = JArray.Parse(content);

        foreach (var o in tagsArray)
        {
            await Task.Yield();
            // Either field name is accepted: tag_type and post_count are tried first, then type
            // and count. A missing field leaves Type or PostsCount at its default.
            var typeProp = o["tag_type"] ?? o["type"];
            var countProp = o["post_count"] ?? o["count"];

            // The type is read as an integer category, cast to DanbooruCategoryType and converted
            // with ToBooruNavType; the name is passed through ToBooruNavTagFormat.
            results.Add(new TagReference
            {
                CompositeText = ((String?)o["name"]).ToBooruNavTagFormat(),
                Type = typeProp is null ? default : ((DanbooruCategoryType)(Int32)typeProp).ToBooruNavType(),
                PostsCount = countProp is null ? default : (Int32)countProp,
                TagHighlight = TagHighlight.Suggestion,
            });
        }

        return results;
    }

    /// <summary>
    /// [From interface IPostsPerPageSelectableAPIHandler] Number of posts fetched per page (at least initially)
    /// </summary>
    [JsonProperty("ppp")]
    public override Int32 PostsPerPage { get; set; } = 20;


    /// <summary>
    /// Bound by property name from each element of post.json. Fields missing from the reply keep
    /// their defaults: null strings and zero sizes.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public struct Post
    {
        public Int64 id { get; set; }
        public String source { get; set; }
        public String tags { get; set; }
        public String rating { get; set; }
        public Int32 height { get; set; }
        public Int32 width { get; set; }

        /// <summary>
        /// Posts whose file_url is blank are dropped in DoGetPostsAt.
        /// </summary>
        public String file_url { get; set; }
        public Int32 jpeg_height { get; set; }
        /// <summary>
        /// Compared with sample_width to decide whether a ZoomImage is built.
        /// </summary>
        public Int32 jpeg_width { get; set; }
        public String jpeg_url { get; set; }
        //large
        public Int32 sample_height { get; set; }
        public Int32 sample_width { get; set; }
        public String sample_url { get; set; }
        //preview = small
        public Int32 preview_height { get; set; }
        public Int32 preview_width { get; set; }
        public String preview_url { get; set; }
    }
}

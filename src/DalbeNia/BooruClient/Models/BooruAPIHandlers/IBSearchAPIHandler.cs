/*
 * Fetches posts from a JSON image API that returns records naming a server, a path and a rating.
 * DoGetPostsAt builds the request from TagsSearched. It then fills each deserialized Post with the
 * profile's FQDN and first protocol so that the Post's computed URLs resolve, and converts every
 * Post into an ImageDataItem. DoGetRatingTag maps the Standard filter onto single-letter rating
 * tags, and UpdateParametersAsync fixes the scheme to Standard without any network call.
 * Write-only obsolete properties accept other JSON keys when loading and forward them to the
 * current ones.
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
/// Represents a booru API handler for Booru powered by Sui/IBSearch
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class IBSearchAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
{
    internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;
    internal override (String fqdn, String protocol)[] CompatibleFQDNs => Array.Empty<(String fqdn, String protocol)>();

    public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;
    public StandardContentFilter StandardContentFilter { get => this.Settings.StandardContentFilter; set => this.Settings.StandardContentFilter = value; }
    internal override ContentFilterType FallbackContentFilterType => ContentFilterType.Standard;
    internal override Task UpdateParametersAsync()
    {
        // Always Standard. No request is made, so the returned task is already complete.
        this.DetectedContentFilterType = ContentFilterType.Standard;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Write-only, so Json.NET only ever sets it: a "PostsPerPage" key in loaded JSON is forwarded
    /// to PostsPerPage, which is saved under "ppp".
    /// </summary>
    [Obsolete]
    [JsonProperty("PostsPerPage")]
    public override Int32 PostsPerPageEX { set { this.PostsPerPage = value; } }
    #region IAuthenticableAPIHandler
    [JsonIgnore]
    public AuthenticationType AuthenticationType => AuthenticationType.Account;
    /// <summary>
    /// Saved under the short key "u"; UsernameEX below accepts the "Username" key on load.
    /// </summary>
    [JsonProperty("u")]
    public String? Username { get; set; }
    [Obsolete]
    [JsonProperty("Username")]
    public String? UsernameEX { set { this.Username = value; } }

    /// <summary>
    /// Saved under the short key "p"; PasswordEX below accepts the "Password" key on load.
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

        // Spaces in each tag become underscores before URL-encoding, and the tags are joined with
        // "+". Example: "long hair" and "cat" give long_hair+cat.
        String joinedTags = String.Join("+", this.TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));

        // The page number is sent as received, with no offset, and limit takes itemsPerPage.
        String url = $"{this.BooruProfile.URL}/api/v1/images.json?limit={itemsPerPage}&q={joinedTags}&page={page}";
        Uri navUri = new Uri(url);

        // Created on the first call and reused afterwards.
        if (this.HttpClient == null) this.HttpClient = WebExtensions.GetNewHttpClient(this.BooruProfile);

        // Task.Yield hands control back to the caller before the request and between posts, so a
        // long page is not processed in one stretch on the calling context.
        await Task.Yield();

        String content = await Web.GetUrlContentV2(this.HttpClient,
                                                   this.GetAPIRequestTo(navUri),
                                                   this.BooruProfile.Name);
        await Task.Yield();

        var json = JsonConvert.DeserializeObject<Post[]>(content);

        // A null result or an empty array skips the mapping and returns an empty array.
        if (json is not null and not [])
        {
            await Task.Yield();
            //fqdn and protocol are inserted here due to it being pretty much specific to this collection
            for (Int32 i = 0; i < json.Length; i++)
            {
                json[i].fqdn = this.BooruProfile.FQDN;
                json[i].protocol = this.BooruProfile.Protocols[0];
            }

            foreach (var elem in json)
            {
                await Task.Yield();

                // Tags are split on spaces, blanks are dropped and underscores are turned back
                // into spaces, which reverses the request encoding. Full and large images share
                // file_url and the post's width and height. The thumbnail uses preview_url with
                // those same dimensions.
                items.Add(ImageDataItemPropagator
                .Propagate(new ImageDataItem
                {
                    PageNumber = page,
                    Rating = elem.rating.FromString(),
                    PostId = elem.id,
                    Tags = elem.tags.Split(' ')
                                    .Where(t => !String.IsNullOrWhiteSpace(t))
                                    .Select(t => new TagReference { CompositeText = t.Trim().Replace('_', ' ') })
                                    .ToList(),
                    FullImage = new FullImageData
                    {
                        Uri = new Uri(elem.file_url),
                        Width = elem.width,
                        Height = elem.height,
                    },
                    LargeImage = new MediumImageData
                    {
                        Uri = new Uri(elem.file_url),
                        Width = elem.width,
                        Height = elem.height,
                    },
                    Thumbnail = new ThumbnailImageData
                    {
                        Uri = new Uri(elem.preview_url),
                        Width = elem.width,
                        Height = elem.height
                    },
                })); ;
            }

            await Task.Yield();
        }

        return items.ToArray();
    }

    /// <summary>
    /// Two-rating selections negate the remaining letter. For example, Safe|Questionable sends
    /// -rating:e. Mixed or empty selections send no rating tag.
    /// </summary>
    protected override String? DoGetRatingTag()
    {
        switch (this.StandardContentFilter)
        {
            case StandardContentFilter.Safe: return "rating:s";
            case StandardContentFilter.Safe | StandardContentFilter.Questionable: return "-rating:e";
            case StandardContentFilter.Safe | StandardContentFilter.Explicit: return "-rating:q";
            // All and None both send no tag, the same as any value that has no case.
            case StandardContentFilter.All: return null;
            case StandardContentFilter.Questionable: return "rating:q";
            case StandardContentFilter.Questionable | StandardContentFilter.Explicit: return "-rating:s";
            case StandardContentFilter.Explicit: return "rating:e";
            default:
            case StandardContentFilter.None: return null;
        }
    }

    /// <summary>
    /// [From interface IPostsPerPageSelectableAPIHandler] Number of posts fetched per page (at least initially)
    /// </summary>
    [JsonProperty("ppp")]
    public override Int32 PostsPerPage { get; set; } = 20;


    /// <summary>
    /// Filled from each element of the response array. Every public property is bound by name
    /// except fqdn and protocol, which are set after deserialization.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public struct Post
    {
        [JsonIgnore]
        public String fqdn { get; set; }
        [JsonIgnore]
        public String protocol { get; set; }
        public Int64 id { get; set; }
        public String tags { get; set; }
        public String rating { get; set; }
        public Int32 height { get; set; }
        public Int32 width { get; set; }
        public String file_url => $"{this.protocol}://{this.server}.{this.fqdn}/{this.path}";
        public String preview_url => $"{this.protocol}://{this.server}.{this.fqdn}/t{this.path}";
        public String server { get; set; }
        public String path { get; set; }
    }
}

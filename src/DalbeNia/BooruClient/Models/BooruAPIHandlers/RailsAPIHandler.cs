using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers;

/// <summary>
/// Represents a booru API handler for Danbooru 1.x, the original Rails application. Moebooru grew
/// out of it, so its settings, rating tags and tag suggestions (tag/index.json) are Konachan's.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class RailsAPIHandler : KonachanAPIHandler
{
    /// <summary>
    /// Gets the posts at the supplied page from post/index.json, whose rows have no jpeg_* fields
    /// and may miss the sample or the preview.
    /// </summary>
    protected override async Task<ImageDataItem[]> DoGetPostsAt(Int32 page, Int32 itemsPerPage, Boolean onlyPostIds)
    {
        var items = new List<ImageDataItem>();

        String joinedTags = String.Join("+", this.TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
        // Pages start at 1 on the server while page is zero-based.
        Uri navUri = new Uri($"{this.BooruProfile.URL}/post/index.json?limit={itemsPerPage}&tags={joinedTags}&page={page + 1}");

        if (this.HttpClient == null) this.HttpClient = WebExtensions.GetNewHttpClient(this.BooruProfile);

        String content = await Web.GetUrlContentV2(this.HttpClient,
                                                   this.GetAPIRequestTo(navUri),
                                                   this.BooruProfile.Name);

        var json = JsonConvert.DeserializeObject<RailsPost[]>(content);

        foreach (var elem in json ?? [])
        {
            //the post does not have a file url...
            if (String.IsNullOrWhiteSpace(elem.file_url)) continue;
            await Task.Yield();

            items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem
            {
                Source = elem.source,
                SourceLink = elem.source,
                PostLink = Utilities.GetCompleteURL($"/post/show/{elem.id}", this.BooruProfile.DirectUrl),
                PageNumber = page,
                Rating = RatingHelper.FromString(elem.rating),
                PostId = elem.id,
                ParentId = elem.parent_id,
                Score = elem.score,
                Date = DateOf(elem.created_at),
                Tags = (elem.tags ?? String.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                .Select(t => new TagReference { CompositeText = t.Trim().Replace('_', ' ') })
                                .ToList(),

                FullImage = new FullImageData
                {
                    Uri = new Uri(Utilities.GetCompleteURL(elem.file_url, this.BooruProfile.DirectUrl)),
                    Width = elem.width,
                    Height = elem.height,
                },
                //large, unless it is the file itself
                LargeImage = String.IsNullOrWhiteSpace(elem.sample_url) || elem.sample_url == elem.file_url ? null : new MediumImageData
                {
                    Uri = new Uri(Utilities.GetCompleteURL(elem.sample_url, this.BooruProfile.DirectUrl)),
                    Width = elem.sample_width,
                    Height = elem.sample_height,
                },
                //small; Propagate falls back on the larger images without one
                Thumbnail = String.IsNullOrWhiteSpace(elem.preview_url) ? null : new ThumbnailImageData
                {
                    Uri = new Uri(Utilities.GetCompleteURL(elem.preview_url, this.BooruProfile.DirectUrl)),
                    Width = elem.preview_width,
                    Height = elem.preview_height,
                },
            }));
        }

        return items.ToArray();
    }

    /// <summary>
    /// created_at comes as Unix seconds, as {"s": seconds} (Ruby's Time in JSON) or as date text.
    /// </summary>
    private static DateTime DateOf(JToken createdAt) => createdAt switch
    {
        JValue { Type: JTokenType.Integer } seconds => TimeHelper.UnixTimeStampToDateTime(seconds.Value<Int64>()),
        JObject { } time when time["s"] is JValue seconds => TimeHelper.UnixTimeStampToDateTime(seconds.Value<Int64>()),
        JValue { Type: JTokenType.Date } date => date.Value<DateTime>(),
        JValue { Type: JTokenType.String } text when DateTime.TryParse(text.Value<String>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime parsed) => parsed,
        _ => DateTime.UtcNow,
    };

    /// <summary>
    /// JSON row from post/index.json, with the property names matching the API keys exactly.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class RailsPost
    {
        public Int64 id { get; set; }
        public String source { get; set; }
        public String tags { get; set; }
        public String rating { get; set; }
        public Int32 score { get; set; }
        public Int64? parent_id { get; set; }
        public JToken created_at { get; set; }
        public Int32 height { get; set; }
        public Int32 width { get; set; }
        public String file_url { get; set; }
        public Int32 sample_height { get; set; }
        public Int32 sample_width { get; set; }
        public String sample_url { get; set; }
        public Int32 preview_height { get; set; }
        public Int32 preview_width { get; set; }
        public String preview_url { get; set; }
    }
}

/*
 * Pages through a cursor-based query endpoint, turning each returned JSON post into an
 * ImageDataItem with a rating, categorized tags and image slots chosen from the post's transforms.
 * The handler keeps state between calls in cursor, cursorPostId and firstTimeRun. Pages must be
 * requested in order from 0, because each request sends the cursor returned by the previous one.
 * Posts get synthetic, steadily decreasing IDs from cursorPostId rather than IDs from the
 * response. Tag autocomplete uses a prefix query and maps tag names by their '#' suffix the same
 * way post tags are mapped.
 */
using DalbeNia.Booru.Models;

using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;

using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Common.Helpers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using DalbeNia.BooruClient.Enums;
using DalbeNia.Common.Services;
using System.Linq;
using BooruNav.Helpers;
using System.Threading.Tasks;
using HtmlMonkey.Models;
using DalbeNia.Common.Enums;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class CursorAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Serialized under the short key "ppp"; the obsolete setter below reads the older
        /// "PostsPerPage" key into this same property.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;
        /// <exclude />
        [Obsolete][JsonProperty("PostsPerPage")] public override int PostsPerPageEX { set => PostsPerPage = value; }
        internal override bool CanFavorite => false;
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

        /// <summary>
        /// Empty, so no host name is matched to this handler; a new empty array is created on each
        /// read.
        /// </summary>
        internal override (string Subdomain, string DomainAndTLD)[] CompatibleFQDNs => new (string Subdomain, string DomainAndTLD)[0];

        /// <summary>
        /// Reads and writes pass straight through to Settings, so this property keeps no value of
        /// its own.
        /// </summary>
        public StandardContentFilter StandardContentFilter { get { return Settings.StandardContentFilter; } set { Settings.StandardContentFilter = value; } }

        /// <summary>
        /// These are the four types produced by the '#artist', '#character', '#origin' and
        /// no-suffix tag mappings below.
        /// </summary>
        public override TagType SupportedTagTypes { get => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character; }

        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.UsernameAndPassword;
        
        /// <summary>
        /// Continuation token from the last non-empty response, where null means no further page
        /// can be fetched. It starts as an empty string rather than null, so a first call for a
        /// page above 0 still sends a request.
        /// </summary>
        private string cursor = "";
        /// <summary>
        /// Source of synthetic post IDs: each item takes the next lower value by pre-decrement, so
        /// the first post after a reset gets long.MaxValue - 5.
        /// </summary>
        private long cursorPostId = long.MaxValue - 4;
        /// <summary>
        /// Lets the very first call offset the ID counter by the requested page, even when that
        /// page is not 0.
        /// </summary>
        private bool firstTimeRun = true;

        [JsonProperty("u")]
        public string Username { get; set; }
        /// <exclude />
        [Obsolete][JsonProperty("Username")] public string UsernameEX { set => Username = value; }

        [JsonProperty("p")]
        public string Password { get; set; }
        /// <exclude />
        [Obsolete][JsonProperty("Password")] public string PasswordEX { set => Password = value; }
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> items = new List<ImageDataItem>();

            if (firstTimeRun)
            {
                firstTimeRun = false;
                // Example: a first call for page 2 starts the counter at long.MaxValue - 604,
                // leaving 300 IDs for each earlier page.
                cursorPostId = long.MaxValue - 4 - page * 300;
            }

            // Page 0 restarts paging: the cursor is dropped and the ID counter returns to its
            // base, so this block must run after the first-run offset above.
            if (page == 0)
            {
                cursor = null;
                cursorPostId = long.MaxValue - 4;
            }

            // Past page 0, a request is sent only while a cursor is held; otherwise the method
            // returns an empty array.
            if (page == 0 || cursor != null)
            {
                string url = BooruProfile.URL + "/api/legacy/query/entity";

                // Example: tags "blue sky" and "cat" become "blue_sky cat", which UrlEncode turns
                // into "blue_sky+cat".
                string queryPart = "?query=" + System.Net.WebUtility.UrlEncode(string.Join(" ", TagsSearched.Select(t => t.CompositeText.Replace(" ", "_"))));
                // With no searched tags the query part is only "?query=", so it is left out of the
                // URL.
                if (queryPart.Length != "?query=".Length)
                {
                    url += queryPart;
                }
                // The cursor is appended without encoding. Its separator depends on whether a
                // query string was already started.
                if (cursor != null)
                {
                    if (queryPart.Length == "?query=".Length)
                    {
                        url += "?cursor=" + cursor;
                    }
                    else
                    {
                        url += "&cursor=" + cursor;
                    }
                }

                Uri navUri = new Uri(url);
                // Task.Yield makes the rest of the method continue asynchronously, letting other
                // queued work run between network and parsing steps.
                await Task.Yield();
                string json = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(navUri), BooruProfile.Name);
                await Task.Yield();
                Response response = JsonConvert.DeserializeObject<Response>(json);
                // A null or empty data array leaves the cursor unchanged and returns no items.
                if (response.data?.Length > 0)
                {
                    cursor = response.cursor;
                    foreach (Post data in response.data)
                    {
                        await Task.Yield();
                        // Defaults to 'e' when a post has no ratings. Only the first character of
                        // the winning rating name is passed on to RatingHelper.
                        char highestRatingValue = 'e';
                        if (data.ratings != null)
                        {
                            int highestRating = -1;
                            foreach (var rating in data.ratings)
                            {
                                // A strictly higher count wins, and on a tie a name starting with
                                // 'q' replaces the current choice. Example: {"s":3,"q":3} gives
                                // 'q', while {"q":2,"e":2} keeps 'q'.
                                if (rating.Value > highestRating || (rating.Value == highestRating && rating.Key[0] == 'q'))
                                {
                                    highestRatingValue = rating.Key[0];
                                    highestRating = rating.Value;
                                }
                            }
                        }
                        ImageDataItem item = new ImageDataItem
                        {
                            PageNumber = page,
                            PostId = --cursorPostId,
                            Rating = RatingHelper.FromString(highestRatingValue.ToString()),
                            Tags = data.tags.Where(t => t.Key.EndsWith("#artist")).Select(t => new TagReference()
                            {
                                CompositeText = t.Key.Substring(0, t.Key.IndexOf('#')).Replace('_', ' '),
                                Type = TagType.Artist
                            }).Concat(
                            data.tags.Where(t => t.Key.EndsWith("#character")).Select(t => new TagReference()
                            {
                                CompositeText = t.Key.Substring(0, t.Key.IndexOf('#')).Replace('_', ' '),
                                Type = TagType.Character
                            })).Concat(
                            data.tags.Where(t => t.Key.EndsWith("#origin")).Select(t => new TagReference()
                            {
                                CompositeText = t.Key.Substring(0, t.Key.IndexOf('#')).Replace('_', ' '),
                                Type = TagType.Copyright
                            })).Concat(
                            data.tags.Where(t => !t.Key.Contains("#")).Select(t => new TagReference()
                            {
                                CompositeText = t.Key.Replace('_', ' '),
                                Type = TagType.General
                            })).OrderBy(t => t.Text).ToList()
                        };

                        // Each transform key describes a rendition, and its value is the data key
                        // used to build the /api/legacy/data/ URL.
                        List<Transform> transforms = new List<Transform>(data.transforms.Count);
                        foreach (var pair in data.transforms)
                        {
                            Transform transform = new Transform();
                            // The part before ':' gives the width and the part after ':' gives the
                            // content type.
                            var split = pair.Key.Split(':');
                            // An empty key or empty width part means the original size, taken from
                            // the post's attributes.
                            if (pair.Key.Length == 0 || split[0].Length == 0)
                            {
                                transform.width = data.attributes.width;
                                transform.height = data.attributes.height;
                            }
                            else
                            {
                                // The number after '=' is parsed; with no '=', IndexOf returns -1,
                                // so the whole part is parsed. The width is clamped to the
                                // original width, so "x=2000" on a 1200-wide post gives 1200.
                                transform.width = Math.Min(int.Parse(split[0].Substring(split[0].IndexOf("=") + 1)), data.attributes.width);
                                // Height is derived from the original size at the chosen width,
                                // not read from the key.
                                transform.height = (int)ScaleHelper.DownscaleToFitWidth((data.attributes.width, data.attributes.height), transform.width).y;
                            }
                            // Without a ':' part, the transform inherits the post's own content
                            // type.
                            if (split.Length > 1)
                            {
                                transform.contentType = split[1];
                            }
                            else
                            {
                                transform.contentType = data.contentType;
                            }

                            transform.key = pair.Value;

                            transforms.Add(transform);
                        }

                        // Sorts widest first, so each slot below takes the widest transform that
                        // qualifies for it.
                        transforms.Sort((Transform a, Transform b) => b.width - a.width);

                        int i = -1;
                        int screenWidth = (int)BooruNav.State.Screen.Width;
                        int screenHeight = (int)BooruNav.State.Screen.Height;
                        // Ad-free users in super heavy data mode raise the large, medium and
                        // thumbnail width thresholds by 200. Example: a transform must then be at
                        // least 1000 wide for the first large branch and under 600 for a
                        // thumbnail.
                        int heavyDataConsumptionWidthExtra = BooruNav.State.IAPManager.IsAdFree && BooruNav.State.SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode ? 200 : 0;
                        // Each transform fills at most one slot. In the else-if chain, the first
                        // branch whose outer condition holds claims the transform even if its
                        // inner ratio test fails.
                        while (++i < transforms.Count)
                        {
                            // Links are set inside the loop, so a post with no transforms gets
                            // neither a post link nor any image.
                            item.SourceLink = string.Empty;
                            item.PostLink = Utilities.GetCompleteURL("/p/" + data.key, BooruProfile.DirectUrl);
                            // Once a thumbnail exists, every remaining transform is narrower and
                            // no slot is left to fill, so the loop stops.
                            if (item.Thumbnail != null)
                            {
                                break;
                            }
                            // The first and widest transform always becomes the full image.
                            if (item.FullImage == null)
                            {
                                item.FullImage = new FullImageData()
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL("/api/legacy/data/" + transforms[i].key, BooruProfile.DirectUrl)),
                                    Width = transforms[i].width,
                                    Height = transforms[i].height,
                                    MimeType = transforms[i].contentType,
                                };
                            }
                            else if (item.ZoomImage == null && transforms[i].width >= screenWidth)
                            {
                                // Reached only while zoom is empty and the transform is at least
                                // screen width. If neither dimension is three times the screen,
                                // the transform takes no slot. Example: on a 1080x1920 screen,
                                // 1500x2000 gives ratios near 1.39 and 1.04, so it is skipped.
                                if ((float)transforms[i].width / screenWidth >= 3 || (float)transforms[i].height / screenHeight >= 3)
                                {
                                    item.ZoomImage = new ZoomImageData()
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL("/api/legacy/data/" + transforms[i].key, BooruProfile.DirectUrl)),
                                        Width = transforms[i].width,
                                        Height = transforms[i].height,
                                        MimeType = transforms[i].contentType,
                                    };
                                }
                            }
                            else if (item.LargeImage == null && transforms[i].width >= 800 + heavyDataConsumptionWidthExtra)
                            {
                                // This branch writes the large slot, at a two-times-screen
                                // ratio.
                                if ((float)transforms[i].width / screenWidth >= 2 || (float)transforms[i].height / screenHeight >= 2)
                                {
                                    item.LargeImage = new LargeImageData()
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL("/api/legacy/data/" + transforms[i].key, BooruProfile.DirectUrl)),
                                        Width = transforms[i].width,
                                        Height = transforms[i].height,
                                        MimeType = transforms[i].contentType,
                                    };
                                }
                            }
                            else if (item.LargeImage == null && transforms[i].width >= 600 + heavyDataConsumptionWidthExtra)
                            {
                                // Fallback for large images between 600 and 800 wide (plus the
                                // extra) at a 1.5-times-screen ratio. A transform that reached the
                                // 800 branch and failed its 2x test never gets here.
                                if ((float)transforms[i].width / screenWidth >= 1.5 || (float)transforms[i].height / screenHeight >= 1.5)
                                {
                                    item.LargeImage = new LargeImageData()
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL("/api/legacy/data/" + transforms[i].key, BooruProfile.DirectUrl)),
                                        Width = transforms[i].width,
                                        Height = transforms[i].height,
                                        MimeType = transforms[i].contentType,
                                    };
                                }
                            }
                            else if (item.MediumImage == null && transforms[i].width >= 400 + heavyDataConsumptionWidthExtra)
                            {
                                // No screen ratio applies here: the widest transform at or above
                                // 400 (plus the extra) that passes the earlier branches becomes
                                // the medium image.
                                item.MediumImage = new MediumImageData()
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL("/api/legacy/data/" + transforms[i].key, BooruProfile.DirectUrl)),
                                    Width = transforms[i].width,
                                    Height = transforms[i].height,
                                    MimeType = transforms[i].contentType,
                                };
                            }
                            else if (item.Thumbnail == null && transforms[i].width < 400 + heavyDataConsumptionWidthExtra)
                            {
                                // The widest transform under the thumbnail threshold becomes the
                                // thumbnail. The break at the top of the loop then ends the loop
                                // on the next pass.
                                item.Thumbnail = new ThumbnailImageData()
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL("/api/legacy/data/" + transforms[i].key, BooruProfile.DirectUrl)),
                                    Width = transforms[i].width,
                                    Height = transforms[i].height,
                                    MimeType = transforms[i].contentType,
                                };
                            }
                        }
                        // Each built item goes through ImageDataItemPropagator.Propagate before it
                        // is collected.
                        items.Add(ImageDataItemPropagator.Propagate(item));
                    }
                    await Task.Yield();
                }
            }
            // Holds items in response order, or is empty when no request was sent or the response
            // had no posts.
            return items.ToArray();
        }

        /// <summary>
        /// No rating tag is offered for searches. Ratings come only from each post's ratings map in
        /// DoGetPostsAt.
        /// </summary>
        protected override string DoGetRatingTag()
        {
            return null;
        }

        /// <summary>
        /// OptOut binds every public member to the JSON field of the same name, so these lowercase
        /// names must match the response exactly.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
        {
            public string key { get; set; }

            public string contentType { get; set; }

            /// <summary>
            /// Keyed by name#category; DoGetPostsAt reads only the keys.
            /// </summary>
            public Dictionary<string, int> tags { get; set; }

            public Dictionary<string, int> ratings { get; set; }

            /// <summary>
            /// Maps a transform description to the data key of that rendition.
            /// </summary>
            public Dictionary<string, string> transforms { get; set; }

            public Attributes attributes { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct TagData
        {
            /// <summary>
            /// JsonExtensionData collects every property of the JSON data object into this
            /// dictionary, keyed by property name.
            /// </summary>
            [JsonExtensionData] public Dictionary<string, TagInfo> tags { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct AttributeColor
        {
            public int r;
            public int g;
            public int b;
            public double a;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Attributes
        {
            /// <summary>
            /// Original size, used as the default and as the upper bound for transform sizes.
            /// </summary>
            public int width;
            public int height;
            public AttributeColor color;
            public AttributeColor edgeColor;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Response
        {
            public Post[] data;
            /// <summary>
            /// Token for the next page, stored by DoGetPostsAt only when data is non-empty.
            /// </summary>
            public string cursor;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct TagResponse
        {
            public TagData data;
        }

        /// <summary>
        /// Built by DoGetPostsAt from each key/value pair of Post.transforms rather than read
        /// directly from JSON.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Transform
        {
            public string contentType;
            public int width;
            public int height;

            public string key;
        }

        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            List<TagReference> results = new List<TagReference>();
            // Spaces in the prefix become underscores to match stored tag names, and at most 10
            // suggestions are requested.
            Uri autocompleteURL = new Uri(string.Format(BooruProfile.URL + "/api/legacy/query/tag?prefix={0}&limit=10", System.Net.WebUtility.UrlEncode(text.Replace(" ", "_"))));
            string autocompleteJson = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(autocompleteURL), BooruProfile.Name);
            await Task.Yield();
            // Suggestions are the property names of the "data" object; their values are ignored.
            JObject autocompleteResponse = (JObject)JObject.Parse(autocompleteJson)["data"];
            List<string> tags = new List<string>();
            foreach (var p in autocompleteResponse.Properties())
            {
                tags.Add(p.Name);
            }
            await Task.Yield();
            // Suffix mapping and sorting match post tags, with each result also marked as a
            // suggestion.
            results.AddRange(tags.Where(t => t.EndsWith("#artist")).Select(t => new TagReference()
            {
                CompositeText = t.Substring(0, t.IndexOf('#')).Replace('_', ' '),
                Type = TagType.Artist,
                TagHighlight = TagHighlight.Suggestion
            }).Concat(tags.Where(t => t.EndsWith("#character")).Select(t => new TagReference()
            {
                CompositeText = t.Substring(0, t.IndexOf('#')).Replace('_', ' '),
                Type = TagType.Character,
                TagHighlight = TagHighlight.Suggestion
            })).Concat(tags.Where(t => t.EndsWith("#origin")).Select(t => new TagReference()
            {
                CompositeText = t.Substring(0, t.IndexOf('#')).Replace('_', ' '),
                Type = TagType.Copyright,
                TagHighlight = TagHighlight.Suggestion
            })).Concat(tags.Where(t => !t.Contains("#")).Select(t => new TagReference()
            {
                CompositeText = t.Replace('_', ' '),
                Type = TagType.General,
                TagHighlight = TagHighlight.Suggestion
            })).OrderBy(t => t.Text).ToList());

            return results;
        }
    }
}

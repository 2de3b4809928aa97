/*
 * Fetches post listings and tag suggestions from a booru-style site and turns them into
 * ImageDataItem and TagReference objects. DoGetPostsAt builds a dapi search URL from the searched
 * tags and downloads the XML. It reads each post from either attributes or child elements into the
 * private Post struct, rewrites preview, sample and file URLs for some hosts, parses dates, and
 * maps each post to an ImageDataItem. DoGetTagSuggestionsFor picks one of three autocomplete
 * endpoints from the remaining-attempts counter, and instance flags remember which endpoint has
 * worked. Posts per page, username and password are saved through Json.NET under short keys, and
 * write-only setters still accept the older long keys.
 */
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ThreadingTasks = System.Threading.Tasks;
using static BooruNav.State;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Services;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// With opt-in serialization only members marked JsonProperty are saved, so the success flags
    /// and the cached serializer are never persisted.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SafebooruAPIHandler : BooruAPIHandler, DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.IStrengthenedFilteringAPIHandler, DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.IAuthenticableAPIHandler, DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.IPostsPerPageSelectableAPIHandler, DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.ITagAutocompletingAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

        /// <summary>
        /// Host and protocol pairs this handler claims: one host, reachable over both https and
        /// http.
        /// </summary>
        internal override (string FQDN, string Protocol)[] CompatibleFQDNs => new(string FQDN, string Protocol)[2]
		{
			("safebooru.org", "https"),
			("safebooru.org", "http")
		};

        /// <summary>
        /// Bit flags combined with OR; tag types outside these four are not reported as supported.
        /// </summary>
        public override Booru.Enums.TagType SupportedTagTypes => Booru.Enums.TagType.Artist | Booru.Enums.TagType.Character | Booru.Enums.TagType.Copyright | Booru.Enums.TagType.General;

        /// <summary>
        /// Saved under the short key "ppp"; a handler that was never configured starts at 20.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;

        /// <summary>
        /// Write-only, so it is only used when reading old settings: a value stored under the long
        /// key "PostsPerPage" is copied into PostsPerPage, and it is never written back out.
        /// </summary>
        [Obsolete]
        [JsonProperty("PostsPerPage")]
        public override int PostsPerPageEX { set { PostsPerPage = value; } }
        /// <summary>
        /// Not saved; it always reports username-and-password authentication.
        /// </summary>
        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.UsernameAndPassword;

        [JsonProperty("u")]
        public string Username { get; set; }

        /// <summary>
        /// Like PostsPerPageEX, it lets settings saved under the long key still load into Username.
        /// </summary>
        [Obsolete]
        [JsonProperty("Username")]
        public string UsernameEX { set { Username = value; } }

        [JsonProperty("p")]
        public string Password { get; set; }

        /// <summary>
        /// Lets settings saved under the long key still load into Password.
        /// </summary>
        [Obsolete]
        [JsonProperty("Password")]
        public string PasswordEX { set { Password = value; } }

        /// <summary>
        /// Created on the first use of the second autocomplete endpoint and reused after that.
        /// </summary>
        private Newtonsoft.Json.JsonSerializer jsonSerializer;

        /// <summary>
        /// Set after an endpoint's whole branch finishes without throwing. Once a flag is true, its
        /// branch is taken whenever no earlier branch's condition matches, and suggestions keep
        /// being requested even after the attempts counter runs out.
        /// </summary>
        private bool succededWithA = false;
        private bool succededWithB = false;
        private bool succededWithC = false;

        /// <summary>
        /// When true, DoGetPostsAt returns an empty array for any profile whose FQDN is not exactly
        /// the handler's own domain. A subclass that overrides it to false lets the same parsing
        /// run against other hosts.
        /// </summary>
        protected virtual bool IsSafebooruOnly => true;

        /// <summary>
        /// Returns the posts of one result page. The page goes out as pid and itemsPerPage as
        /// limit. The result is empty for a foreign host, an empty listing, or a body that fails to
        /// parse as XML.
        /// </summary>
        protected async override ThreadingTasks.Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> items = new List<ImageDataItem>();
            // string.Equals here is an ordinal, case-sensitive comparison, so only an exact FQDN
            // match passes.
            if (this.IsSafebooruOnly && !this.BooruProfile.FQDN.Equals("safebooru.org"))
            {
                return items.ToArray();
            }
            // Inside each tag spaces become underscores before encoding, and the tags are joined
            // with "+". Tags "blue sky" and "cat" become "blue_sky" and "cat" before encoding,
            // then are joined as one tags value.
            string searchTags = string.Join("+", this.TagsSearched.Select(t => StringHelper.UrlEncodeAndEscapeOperators(t.CompositeText.Replace(" ", "_"), true)));
            // One host pattern (name starts with "rul", contains "3", and has 'x' as its
            // second-to-last character) is sent to the "api."-prefixed URL from PrefixedUrl. All
            // other hosts use the profile URL. Both share the same query of limit, page=dapi,
            // s=post, q=index, tags and pid.
            string searchURLString = this.BooruProfile.Fqdn.StartsWith("rul") && this.BooruProfile.Fqdn.Contains("3") && this.BooruProfile.Fqdn[this.BooruProfile.Fqdn.Length - 2] == 'x' ? $"{this.BooruProfile.PrefixedUrl("api.")}/index.php?limit={itemsPerPage}&page=dapi&s=post&q=index&tags={searchTags}&pid={page}" : $"{this.BooruProfile.URL}/index.php?limit={itemsPerPage}&page=dapi&s=post&q=index&tags={searchTags}&pid={page}";
            if (this.BooruProfile.Fqdn.Contains("gelb"))
            {
                // Credentials are added only when both are non-empty: the password goes in as
                // api_key and the username as user_id.
                if (!string.IsNullOrEmpty(this.Username) && !string.IsNullOrEmpty(this.Password))
                {
                    searchURLString += "&api_key=" + this.Password + "&user_id=" + this.Username;
                }
            }
            Uri searchURL = new Uri(searchURLString);
            await ThreadingTasks.Task.Yield();
            // Downloads the whole response as a string; it is parsed after the download finishes.
            string response = await DalbeNia.Common.Services.Web.GetUrlContentV2(this.HttpClient, GetAPIRequestTo(searchURL), this.BooruProfile.Name);
            try
            {
                using (StringReader sr = new StringReader(response))
                {
                    // Element("posts") gives null when the root element has another name. A body
                    // that is not XML throws XmlException, which the catch below swallows.
                    XElement data = XDocument.Load(sr, LoadOptions.None).Element("posts");
                    IEnumerable<XElement> posts = data?.Elements("post");
                    if (data == null || posts == null)
                    {
                        // For these hosts a missing posts root is read as a demand for
                        // credentials. A test profile gets two empty items back so the test sees
                        // results; any other profile gets a plain Exception, which the catch
                        // clauses here do not handle, so it reaches the caller.
                        if (BooruProfile.Fqdn.Contains("gelb"))
                        {
                            if (BooruProfile.IsTestProfile)
                            {
                                items.Add(new ImageDataItem());
                                items.Add(new ImageDataItem());
                                return items.ToArray();
                            }
                            throw new Exception("This site is requiring an user ID and API token from https://$" + BooruProfile.Fqdn + " to search content.");
                        }
                    }
                    // A well-formed listing with no post elements returns an empty array.
                    if (!posts.Any())
                    {
                        return items.ToArray();
                    }
                    // Scratch values reused by every TryParse and lookup below. A field whose
                    // value fails to parse keeps its default of 0 or null.
                    int val = 0;
                    long tVal = 0;
                    XAttribute xmlAttribute = null;
                    XElement xmlElement = null;
                    // The format is chosen once for the whole response: if any post carries a
                    // file_url attribute, every post is read from attributes; otherwise every post
                    // is read from child elements.
                    bool usesAttributes = posts.Any(x => x.Attribute("file_url") != null);
                    Result<SafebooruAPIHandler.Post> apiCallResults = new Result<SafebooruAPIHandler.Post>();
                    xmlAttribute = data.Attribute("count");
                    // Count and offset are stored only when present and parseable as
                    // invariant-culture integers; otherwise they stay 0.
                    if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        apiCallResults.Count = val;
                    }
                    xmlAttribute = data.Attribute("offset");
                    if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        apiCallResults.Offset = val;
                    }
                    List<Post> apiCallPosts = new List<SafebooruAPIHandler.Post>();
                    foreach (XElement post in posts)
                    {
                        // In the attribute form the string fields file_url, preview_url,
                        // sample_url, source, rating and tags are taken straight from their
                        // attributes. Numeric fields are set only when they parse.
                        if (usesAttributes)
                        {
                            Post postElement = new SafebooruAPIHandler.Post();
                            xmlAttribute = post.Attribute("change");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value))
                            {
                                postElement.change = xmlAttribute.Value;
                            }
                            xmlAttribute = post.Attribute("created_at");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value))
                            {
                                postElement.created_at = xmlAttribute.Value;
                            }
                            xmlAttribute = post.Attribute("file_url");
                            postElement.file_url = xmlAttribute.Value;
                            xmlAttribute = post.Attribute("height");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.height = val;
                            }
                            xmlAttribute = post.Attribute("id");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && long.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out tVal))
                            {
                                postElement.id = tVal;
                            }
                            xmlAttribute = post.Attribute("parent_id");
                            // A parent id of 0 or below becomes null, meaning no parent: "0" gives
                            // null and "1234" gives 1234.
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && long.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out tVal))
                            {
                                postElement.parent_id = tVal > 0 ? (long?)tVal : null;
                            }
                            xmlAttribute = post.Attribute("preview_height");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.preview_height = val;
                            }
                            xmlAttribute = post.Attribute("preview_url");
                            postElement.preview_url = xmlAttribute.Value;
                            xmlAttribute = post.Attribute("preview_width");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.preview_width = val;
                            }
                            xmlAttribute = post.Attribute("sample_height");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.sample_height = val;
                            }
                            xmlAttribute = post.Attribute("sample_url");
                            postElement.sample_url = xmlAttribute.Value;
                            xmlAttribute = post.Attribute("sample_width");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.sample_width = val;
                            }
                            xmlAttribute = post.Attribute("score");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.score = val;
                            }
                            xmlAttribute = post.Attribute("source");
                            postElement.source = xmlAttribute.Value;
                            xmlAttribute = post.Attribute("rating");
                            postElement.rating = xmlAttribute.Value;
                            xmlAttribute = post.Attribute("tags");
                            postElement.tags = xmlAttribute.Value;
                            xmlAttribute = post.Attribute("width");
                            if (xmlAttribute != null && !string.IsNullOrWhiteSpace(xmlAttribute.Value) && int.TryParse(xmlAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.width = val;
                            }
                            apiCallPosts.Add(postElement);
                        }
                        else
                        {
                            // In the element form most string fields are set only when their
                            // element exists, so a missing one stays null. The rating element is
                            // read directly.
                            Post postElement = new SafebooruAPIHandler.Post();
                            xmlElement = post.Element("change");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value))
                            {
                                postElement.change = xmlElement.Value;
                            }
                            xmlElement = post.Element("created_at");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value))
                            {
                                postElement.created_at = xmlElement.Value;
                            }
                            xmlElement = post.Element("file_url");
                            if (xmlElement != null)
                            {
                                postElement.file_url = xmlElement.Value;
                            }
                            xmlElement = post.Element("height");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.height = val;
                            }
                            xmlElement = post.Element("id");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && long.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out tVal))
                            {
                                postElement.id = tVal;
                            }
                            xmlElement = post.Element("parent_id");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && long.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out tVal))
                            {
                                postElement.parent_id = tVal > 0 ? (long?)tVal : null;
                            }
                            xmlElement = post.Element("preview_height");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.preview_height = val;
                            }
                            xmlElement = post.Element("preview_url");
                            if (xmlElement != null)
                            {
                                postElement.preview_url = xmlElement.Value;
                            }
                            xmlElement = post.Element("preview_width");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.preview_width = val;
                            }
                            xmlElement = post.Element("sample_height");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.sample_height = val;
                            }
                            xmlElement = post.Element("sample_url");
                            if (xmlElement != null)
                            {
                                postElement.sample_url = xmlElement.Value;
                            }
                            xmlElement = post.Element("sample_width");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.sample_width = val;
                            }
                            xmlElement = post.Element("score");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.score = val;
                            }
                            xmlElement = post.Element("source");
                            if (xmlElement != null)
                            {
                                postElement.source = xmlElement.Value;
                            }
                            xmlElement = post.Element("rating");
                            postElement.rating = xmlElement.Value;
                            xmlElement = post.Element("tags");
                            if (xmlElement != null)
                            {
                                postElement.tags = xmlElement.Value;
                            }
                            xmlElement = post.Element("width");
                            if (xmlElement != null && !string.IsNullOrWhiteSpace(xmlElement.Value) && int.TryParse(xmlElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                            {
                                postElement.width = val;
                            }
                            apiCallPosts.Add(postElement);
                        }
                    }

                    apiCallResults.Items = apiCallPosts;

                    if (apiCallResults.Items.Count > 0)
                    {
                        for (int i = 0; i < apiCallResults.Items.Count; ++i)
                        {
                            // Post is a struct, so this is a copy. The URL edits below change only
                            // this local, which is what the item is built from; the list is not
                            // updated.
                            Post post = apiCallResults.Items[i];
                            await ThreadingTasks.Task.Yield();
                            // The thumbnail's extension is always forced to .jpg: everything after
                            // the last '.' is replaced, so ".../thumb_abc.png" becomes
                            // ".../thumb_abc.jpg".
                            post.preview_url = post.preview_url.Substring(0, post.preview_url.LastIndexOf('.')) + ".jpg";
                            // A distinct sample whose size differs from the full image keeps its
                            // own URL with the extension forced to .jpg. A sample of the same
                            // size, a missing sample, or one equal to file_url is replaced by
                            // file_url. LargeImage below is null whenever the two URLs are equal.
                            if (!string.IsNullOrWhiteSpace(post.sample_url) && !post.file_url.Equals(post.sample_url))
                            {
                                if (post.sample_width != post.width || post.sample_height != post.height)
                                {
                                    post.sample_url = post.sample_url.Substring(0, post.sample_url.LastIndexOf('.')) + ".jpg";
                                }
                                else
                                {
                                    post.sample_url = post.file_url;
                                }
                            }
                            else
                            {
                                post.sample_url = post.file_url;
                            }
                            // For hosts whose FQDN starts with "realb", all three URLs are rebuilt
                            // into a two-level folder layout by RepairUrl.
                            if (this.BooruProfile.FQDN.StartsWith("realb"))
                            {
                                post.preview_url = RepairUrl(post.preview_url);
                                post.sample_url = RepairUrl(post.sample_url);
                                post.file_url = RepairUrl(post.file_url);
                            }
                            if (this.BooruProfile.FQDN[this.BooruProfile.Fqdn.Length - 3] == 'x')
                            {
                                if (!string.IsNullOrWhiteSpace(post.preview_url))
                                {
                                    int urlStart = post.preview_url.IndexOf(BooruProfile.Fqdn) + BooruProfile.Fqdn.Length + 1;
                                    if (post.preview_url[urlStart] != '/')
                                    {
                                        post.preview_url = post.preview_url.Replace(BooruProfile.Fqdn, BooruProfile.Fqdn + "/");
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(post.sample_url))
                                {
                                    int urlStart = post.sample_url.IndexOf(BooruProfile.Fqdn) + BooruProfile.Fqdn.Length + 1;
                                    if (post.sample_url[urlStart] != '/')
                                    {
                                        post.sample_url = post.sample_url.Replace(BooruProfile.Fqdn, BooruProfile.Fqdn + "/");
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(post.file_url))
                                {
                                    int urlStart = post.file_url.IndexOf(BooruProfile.Fqdn) + BooruProfile.Fqdn.Length + 1;
                                    if (post.file_url[urlStart] != '/')
                                    {
                                        post.file_url = post.file_url.Replace(BooruProfile.Fqdn, BooruProfile.Fqdn + "/");
                                    }
                                }
                            }
                            // The post date falls back to the current UTC time. The text is first
                            // parsed in a day-name, month-name, day, time, offset, year format,
                            // assuming UTC when no offset is given. If that fails, a whole number
                            // is read as a Unix timestamp through TimeHelper.
                            DateTime postDate = DateTime.UtcNow;
                            if (!string.IsNullOrWhiteSpace(post.created_at))
                            {
                                if (DateTime.TryParseExact(post.created_at, "ddd MMM dd HH:mm:ss K yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime result))
                                {
                                    postDate = result;
                                }
                                else if (int.TryParse(post.created_at, out val))
                                {
                                    postDate = DalbeNia.Common.Helpers.TimeHelper.UnixTimeStampToDateTime(val);
                                }
                            }
                            // Same parsing for the change time, which becomes UpdatedOn; it also
                            // falls back to the current UTC time.
                            DateTime cDate = DateTime.UtcNow;
                            if (!string.IsNullOrWhiteSpace(post.change))
                            {
                                if (DateTime.TryParseExact(post.change, "ddd MMM dd HH:mm:ss K yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime result))
                                {
                                    cDate = result;
                                }
                                else if (int.TryParse(post.change, out val))
                                {
                                    cDate = DalbeNia.Common.Helpers.TimeHelper.UnixTimeStampToDateTime(val);
                                }
                            }
                            // Tags are HTML-decoded, split on spaces, and have underscores turned
                            // back into spaces, the reverse of the search encoding: "blue_sky cat"
                            // gives "blue sky" and "cat". Relative URLs are completed against the
                            // profile's DirectUrl.
                            items.Add(new ImageDataItem()
                            {
                                PostLink = Utilities.GetCompleteURL($"/index.php?page=post&s=view&id={post.id}", this.BooruProfile.DirectUrl),
                                SourceLink = post.source,
                                PageNumber = page,
                                PostId = post.id,
                                Rating = RatingHelper.FromString(post.rating),
                                Tags = WebUtility.HtmlDecode(post.tags).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => new TagReference() { CompositeText = t.Trim().Replace('_', ' ') }).ToList(),
                                FullImage = new FullImageData()
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(post.file_url, this.BooruProfile.DirectUrl)),
                                    Width = post.width,
                                    Height = post.height
                                },
                                LargeImage = !post.file_url.Equals(post.sample_url) ? new MediumImageData()
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(post.sample_url, this.BooruProfile.DirectUrl)),
                                    Width = post.sample_width,
                                    Height = post.sample_height
                                } : null,
                                Thumbnail = new ThumbnailImageData()
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(post.preview_url, this.BooruProfile.DirectUrl)),
                                    Width = post.preview_width,
                                    Height = post.preview_height
                                },
                                ParentId = post.parent_id,
                                Score = post.score,
                                Date = postDate,
                                UpdatedOn = cDate,
                                Source = post.source
                            }.Propagate());
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (XmlException)
            {
            }
            // Exceptions caught above are swallowed, so any items added before the failure are
            // still returned.
            return items.ToArray();
        }

        /// <summary>
        /// Rebuilds an absolute URL into a path with two two-character folders taken from the file
        /// name. Blank or non-absolute input comes back unchanged.
        /// </summary>
        private string RepairUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
            else if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                Uri curUrl = new Uri(url);
                // The file name starts after the later of the last '/' and the last '_', so a
                // "thumbnail_" style prefix is skipped when choosing the folder characters.
                string fileName = url.Substring(Math.Max(url.LastIndexOf('/'), url.LastIndexOf('_')) + 1);
                return $"{curUrl.Scheme}://{curUrl.Host}/{curUrl.PathAndQuery.Substring(1, curUrl.PathAndQuery.IndexOf('/', 3))}{fileName.Substring(0, 2)}/{fileName.Substring(2, 2)}/{url.Substring(url.LastIndexOf('/') + 1)}";
            }
            return url;
        }

        public SafebooruAPIHandler() : base()
        {
            // Starting at 9 makes the first call pick the first endpoint, because 9 % 3 == 0.
            TagSuggestionsAttemptsRemaining = 9;
        }

        /// <summary>
        /// Returns tag suggestions for the typed text, with spaces sent as underscores. If no
        /// attempts remain and no endpoint has ever worked, it returns an empty list. Network or
        /// JSON errors are not caught here, so a failing attempt never sets its success flag.
        /// </summary>
        internal async override ThreadingTasks.Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            List<TagReference> results = new List<TagReference>();

            if (TagSuggestionsAttemptsRemaining > 0 || this.succededWithA || this.succededWithB || this.succededWithC)
            {
                string jsonContent;
                JToken jObject;
                if (TagSuggestionsAttemptsRemaining % 3 == 0 || this.succededWithA)
                {
                    // The first endpoint returns a JSON array of objects, each with label,
                    // category and post_count. These fill the tag text, type and post count. The
                    // term is URL-encoded.
                    Uri searchUrl = new Uri(string.Format(this.BooruProfile.URL + "/index.php?page=autocomplete2&term={0}&type=tag_query", WebUtility.UrlEncode(text.Replace(" ", "_"))));
                    // An HttpClient is created from the profile only when none exists yet, and is
                    // kept for later requests.
                    this.HttpClient = this.HttpClient ?? BooruProfile.GetNewHttpClient();
                    jsonContent = await DalbeNia.Common.Services.Web.GetUrlContentV2(this.HttpClient, GetAPIRequestTo(searchUrl), this.BooruProfile.Name);
                    await ThreadingTasks.Task.Yield();
                    JArray tSuggestions = JArray.Parse(jsonContent);
                    foreach (var jToken in tSuggestions)
                    {
                        jObject = jToken;
                        {
                            await ThreadingTasks.Task.Yield();
                            results.Add(new TagReference()
                            {
                                CompositeText = Utilities.ToBooruNavTagFormat(jObject["label"].Value<string>()),
                                Type = Utilities.ToBooruNavType(jObject["category"].Value<string>()),
                                PostsCount = jObject["post_count"].Value<int>(),
                                TagHighlight = Booru.Enums.TagHighlight.Suggestion
                            });
                        }
                    }
                    this.succededWithA = true;
                }
                else if (TagSuggestionsAttemptsRemaining % 3 == 1 || this.succededWithB)
                {
                    // The second endpoint takes the raw text without URL encoding. Its JSON is
                    // read as a stream, token by token, instead of being loaded whole.
                    Uri searchUrl = new Uri(this.BooruProfile.URL + "/autocomplete.php?q=" + text.Replace(" ", "_"));
                    this.jsonSerializer = this.jsonSerializer ?? new Newtonsoft.Json.JsonSerializer();
                    using (DalbeNia.Common.Services.Web.DisposableResponseStream drs = await DalbeNia.Common.Services.Web.GetUrlContentStreamV2(this.HttpClient, GetAPIRequestTo(searchUrl)))
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(drs.Stream))
                        {
                            using (JsonReader reader = new JsonTextReader(sr))
                            {
                                // Only a top-level array is processed; any other first token gives
                                // no suggestions from this endpoint.
                                reader.Read();
                                if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
                                {
                                    reader.Read();
                                    while (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                                    {
                                        // Deserialize leaves the reader on the object's closing
                                        // token, so the Read below moves to the next object or to
                                        // the array's end, and the loop stops on any token that
                                        // does not start an object.
                                        TagSuggestion deserializedTag = jsonSerializer.Deserialize<TagSuggestion>(reader);
                                        await ThreadingTasks.Task.Yield();
                                        results.Add(new TagReference()
                                        {
                                            CompositeText = Utilities.ToBooruNavTagFormat(deserializedTag.value),
                                            TagHighlight = Booru.Enums.TagHighlight.Suggestion
                                        });
                                        reader.Read();
                                    }
                                }
                            }
                        }
                    }
                    this.succededWithB = true;
                }
                else if (TagSuggestionsAttemptsRemaining % 3 == 2 || this.succededWithC)
                {
                    // The third endpoint returns a JSON array of plain strings, each used directly
                    // as the tag text.
                    Uri searchUrl = new Uri(string.Format(this.BooruProfile.URL + "/index.php?page=autocomplete&term={0}", WebUtility.UrlEncode(text.Replace(" ", "_"))));
                    this.HttpClient = this.HttpClient ?? BooruProfile.GetNewHttpClient();
                    jsonContent = await DalbeNia.Common.Services.Web.GetUrlContentV2(this.HttpClient, GetAPIRequestTo(searchUrl), this.BooruProfile.Name);
                    await ThreadingTasks.Task.Yield();
                    JArray tSuggestions = JArray.Parse(jsonContent);
                    foreach (var jToken in tSuggestions)
                    {
                        jObject = jToken;
                        {
                            await ThreadingTasks.Task.Yield();
                            results.Add(new TagReference()
                            {
                                CompositeText = Utilities.ToBooruNavTagFormat(jObject.Value<string>()),
                                TagHighlight = Booru.Enums.TagHighlight.Suggestion
                            });
                        }
                    }
                    this.succededWithC = true;
                }
            }

            // Every result list, including an empty one, is queued for later tag identification
            // before it is returned.
            TagIdentifier.AddPendingToIdentify(results);

            return results;
        }

        /// <summary>
        /// Holds one post's raw fields as read from the XML, before URL fixes and conversion to
        /// ImageDataItem. Numeric fields left unset stay 0.
        /// </summary>
        private struct Post
        {
            internal long id { get; set; }
            internal string source { get; set; }
            internal string tags { get; set; }
            internal int preview_height { get; set; }
            internal int preview_width { get; set; }
            internal string preview_url { get; set; }
            internal int sample_height { get; set; }
            internal int sample_width { get; set; }
            internal string sample_url { get; set; }
            internal int height { get; set; }
            internal int width { get; set; }
            internal string file_url { get; set; }
            internal string rating { get; set; }
            internal string created_at { get; set; }
            internal int score { get; set; }
            internal string change { get; set; }
            internal long? parent_id { get; set; }
        }

        /// <summary>
        /// Holds a listing's posts together with the count and offset read from the posts root.
        /// </summary>
        private struct Result<RecordType>
        {
            internal int Count { get; set; }
            internal IList<RecordType> Items { get; set; }
            internal int Offset { get; set; }
        }

#pragma warning disable 0649
        /// <summary>
        /// Opt-out serialization binds both public properties from each autocomplete object;
        /// warning 0649 is suppressed around it.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct TagSuggestion
        {
            public string label { get; set; }
            public string value { get; set; }
        }
#pragma warning restore 0649
    }
}

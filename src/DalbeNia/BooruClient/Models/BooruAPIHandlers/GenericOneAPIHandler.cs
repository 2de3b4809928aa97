/*
 * Adapts the inherited handler for sites that may use either a three-rating or a four-rating tag
 * scheme. UpdateParametersAsync probes the site once with a rating:general search and stores the
 * scheme it answered to in DetectedContentFilterType. DoGetRatingTag later turns the filter chosen
 * for the active ContentFilterType into one rating tag, or into null for no tag. Both filter
 * properties read and write the shared Settings object, so each scheme keeps its own selection.
 * Post fetching is handed to the base class unchanged.
 */
using Newtonsoft.Json;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml;
using System.IO;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers;

[JsonObject(MemberSerialization.OptIn)]
public class GenericOneAPIHandler : SafebooruAPIHandler, IStandardContentFilterableAPIHandler, ITagAutocompletingAPIHandler, IDanbooruContentFilterableAPIHandler
{
    /// <summary>
    /// Reads and writes Settings directly, so this class keeps no copy of its own; the Danbooru
    /// filter below works the same way.
    /// </summary>
    public StandardContentFilter StandardContentFilter { get => this.Settings.StandardContentFilter; set => this.Settings.StandardContentFilter = value; }
    public DanbooruContentFilter DanbooruContentFilter { get => this.Settings.DanbooruContentFilter; set => this.Settings.DanbooruContentFilter = value; }

    protected override Boolean IsSafebooruOnly => false;
    internal override ContentFilterType FallbackContentFilterType => ContentFilterType.Standard;
    internal override async Task UpdateParametersAsync()
    {
        //api.$fqdn
        Uri url = new Uri((this.BooruProfile.Fqdn.StartsWith("rul") && this.BooruProfile.Fqdn.Contains("3") && this.BooruProfile.Fqdn[this.BooruProfile.Fqdn.Length - 2] == 'x') ? this.BooruProfile.PrefixedUrl("api.") + "/index.php?page=dapi&s=post&q=index&tags=rating:general" : this.BooruProfile.URL + "/index.php?page=dapi&s=post&q=index&tags=rating:general");
        // Created on first use and reused by later requests.
        this.HttpClient ??= WebExtensions.GetNewHttpClient(this.BooruProfile);
        String content = await Web.GetUrlContentV2(this.HttpClient,
                                                   this.GetAPIRequestTo(url),
                                                   this.BooruProfile.Name);

        // Malformed XML is caught below and ignored, which leaves DetectedContentFilterType as it
        // was before the probe.
        try
        {
            using (StringReader reader = new StringReader(content))
            {
                // Element returns null when the document has no <posts> root, so a different reply
                // shape reaches the null checks instead of throwing.
                XElement root = XDocument.Load(reader, LoadOptions.None)
                                         .Element("posts");

                IEnumerable<XElement>? posts = root?.Elements("post");

                // A missing posts root on an FQDN containing "gelb" is taken as the Danbooru
                // scheme. For any other site, a null root leaves posts null, and the detected
                // type is left as it was.
                if ((root is null || posts is null) && this.BooruProfile.Fqdn.Contains("gelb"))
                {
                    this.DetectedContentFilterType = ContentFilterType.Danbooru;
                    return;
                }
                
                if (posts is null)
                {
                    return;
                }

                // Any post returned means the site accepted rating:general, so the four-rating
                // scheme is recorded.
                if (posts.Any())
                {
                    this.DetectedContentFilterType = ContentFilterType.Danbooru;
                    return;
                }

                // An empty <posts> list is read as the site not matching rating:general, so the
                // three-rating scheme is recorded.
                this.DetectedContentFilterType = ContentFilterType.Standard;
            }
        }
        catch (XmlException) { /* do nothing */ }

    }
    protected override async Task<ImageDataItem[]> DoGetPostsAt(Int32 page, Int32 itemsPerPage, Boolean onlyPostIds)
    {
        return await base.DoGetPostsAt(page, itemsPerPage, onlyPostIds);
    }

    /// <summary>
    /// Picks the mapping by ContentFilterType and returns one tag: a single rating selects it, all
    /// ratings but one exclude the missing one, and every other combination gives null, so no
    /// rating tag is added.
    /// </summary>
    protected override String? DoGetRatingTag()
    {
        switch (this.ContentFilterType)
        {
            case ContentFilterType.Indeterminate:
            case ContentFilterType.None: return null;
            case ContentFilterType.Danbooru:
                switch (this.DanbooruContentFilter)
                {
                    case DanbooruContentFilter.General: return "rating:general";
                    case DanbooruContentFilter.Sensitive: return "rating:sensitive";
                    case DanbooruContentFilter.Questionable: return "rating:questionable";
                    case DanbooruContentFilter.Explicit: return "rating:explicit";
                    // Example: Sensitive|Questionable|Explicit leaves out General, giving
                    // -rating:general. A two-rating set such as General|Sensitive has no case and
                    // falls to default, which returns null.
                    case DanbooruContentFilter.Sensitive | DanbooruContentFilter.Questionable | DanbooruContentFilter.Explicit: return "-rating:general";
                    case DanbooruContentFilter.Questionable | DanbooruContentFilter.Explicit | DanbooruContentFilter.General: return "-rating:sensitive";
                    case DanbooruContentFilter.Sensitive | DanbooruContentFilter.Explicit | DanbooruContentFilter.General: return "-rating:questionable";
                    case DanbooruContentFilter.Sensitive | DanbooruContentFilter.Questionable | DanbooruContentFilter.General: return "-rating:explicit";
                    case DanbooruContentFilter.All: return null;
                    default: return null;
                }
            // Any ContentFilterType not listed above shares the Standard mapping.
            default:
            case ContentFilterType.Standard:
                switch (this.StandardContentFilter)
                {
                    case StandardContentFilter.Safe: return "rating:safe";
                    // Example: Safe|Questionable excludes the only remaining rating, giving
                    // -rating:explicit.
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
    }
}

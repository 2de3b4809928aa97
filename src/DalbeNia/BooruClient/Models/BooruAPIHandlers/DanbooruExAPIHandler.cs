using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// Handler for any site running Danbooru's software, old or new: it reads the same posts.json,
    /// and UpdateParametersAsync finds whether the site rates with Danbooru's four ratings or with
    /// the older Safe/Questionable/Explicit scheme.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DanbooruExAPIHandler : DanbooruAPIHandler, IStandardContentFilterableAPIHandler
    {
        public StandardContentFilter StandardContentFilter
        {
            get => Settings.StandardContentFilter;
            set => Settings.StandardContentFilter = value;
        }

        internal override ContentFilterType FallbackContentFilterType =>
            ContentFilterType.Standard;

        /// <summary>
        /// Probes the site with a search for rating:general. Any post means the site knows the
        /// General rating, so the Danbooru scheme is used; an empty list means the Standard one.
        /// A body that is not a list leaves the detected type as it was.
        /// </summary>
        internal override async Task UpdateParametersAsync()
        {
            var url = new Uri($"{BooruProfile.URL}/posts.json?limit=1&tags=rating:general&page=1");
            HttpClient ??= WebExtensions.GetNewHttpClient(BooruProfile);

            string content = await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(url), BooruProfile.Name);

            if (JToken.Parse(content) is JArray posts)
                DetectedContentFilterType = posts.Any() ? ContentFilterType.Danbooru : ContentFilterType.Standard;
        }

        /// <summary>
        /// The Danbooru scheme takes the base's rating list; the Standard scheme maps each
        /// combination to one tag, two allowed ratings becoming a negation of the third.
        /// </summary>
        protected override string DoGetRatingTag()
        {
            if (ContentFilterType == ContentFilterType.Danbooru)
                return base.DoGetRatingTag();

            return StandardContentFilter switch
            {
                StandardContentFilter.Safe => "rating:safe",
                StandardContentFilter.Questionable => "rating:questionable",
                StandardContentFilter.Explicit => "rating:explicit",
                StandardContentFilter.Safe | StandardContentFilter.Questionable => "-rating:explicit",
                StandardContentFilter.Safe | StandardContentFilter.Explicit => "-rating:questionable",
                StandardContentFilter.Questionable | StandardContentFilter.Explicit => "-rating:safe",
                _ => null,
            };
        }
    }
}

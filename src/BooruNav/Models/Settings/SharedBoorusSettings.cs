/*
 * Holds the content-filter levels shared across sites: one for Danbooru-style sites and one
 * standard level, stored under short keys, with the older "ContentFilter" key still read into the
 * standard level. It implements both filterable-handler interfaces, so the settings object itself
 * can be passed where such a handler is expected.
 */
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SharedBoorusSettings : StorableSettings, IStandardContentFilterableAPIHandler, IDanbooruContentFilterableAPIHandler
    {
        #region Content filtering
        [JsonProperty("dcf")]
        public DanbooruContentFilter DanbooruContentFilter
        {
            get => danbooruContentFilter;
            set => SetProperty(ref danbooruContentFilter, value);
        }
        /// <summary>
        /// New objects start at General and Safe until stored values replace them.
        /// </summary>
        private DanbooruContentFilter danbooruContentFilter = DanbooruContentFilter.General;
        [JsonProperty("cf")]
        public StandardContentFilter StandardContentFilter
        {
            get => standardContentFilter;
            set => SetProperty(ref standardContentFilter, value);
        }
        private StandardContentFilter standardContentFilter = StandardContentFilter.Safe;
        [Obsolete]
        [JsonProperty("ContentFilter")]
        public StandardContentFilter ContentFilterEX
        {
            set => StandardContentFilter = value;
        }

        /// <summary>Settings hold the filters only; the rating tag comes from the site's handler.</summary>
        string IContentFilterableAPIHandler.GetRatingTag() => null;

        #endregion
    }
}

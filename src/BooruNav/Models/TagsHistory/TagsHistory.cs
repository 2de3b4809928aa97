using BooruNav.Helpers;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models.Posting;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BooruNav.Models.TagsHistory
{
    /// <summary>
    /// Tag history, to be used for suggest when typing.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [global::Android.Runtime.Register("boorunav.Models.TagsHistory.TagsHistory")]
    internal class TagsHistory : Settings.StorableSettings
    {
        /// <summary>
        /// Tag records.
        /// </summary>
        [JsonProperty]
        internal List<TagRecord> TagRecords { get; set; } = new List<TagRecord>();
    }
}

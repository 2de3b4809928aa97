/*
 * JSON model holding a single timestamp string under the key timestamp; it is kept as text, not
 * parsed.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Common.Enums;
using Newtonsoft.Json;
using DalbeNia.Common.Helpers;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagBundleTimestamp
    {
        [JsonProperty("timestamp")]
        internal string Timestamp { get; set; }
    }
}

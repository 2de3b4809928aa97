/*
 * Minimal profile record holding only name and host, serialized under the same "n" and "f" keys as
 * BooruProfile.
 */
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BooruProfileReducedForGallery
    {
        [JsonProperty(PropertyName = "n")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "f")]
        public string Fqdn { get; set; }
    }
}

/*
 * Pairs a Name with an Fqdn string, serialized under the short JSON keys n and f.
 */
using Newtonsoft.Json;

namespace DalbeNia.Booru.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BooruReference
    {
        [JsonProperty("n")]
        public string Name { get; set; }
        [JsonProperty("f")]
        public string Fqdn { get; set; }
    }
}

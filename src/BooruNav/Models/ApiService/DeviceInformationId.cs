/*
 * Serializes just a device id under the key "i", as DeviceInformation does.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class DeviceInformationId
    {
        [JsonProperty("i")]
        public long DeviceId { get; set; }
    }
}

using DalbeNia.Common.Enums;
using Newtonsoft.Json;

namespace DalbeNia.Common.Models
{
    /// <summary>
    /// Where a resource (such as a profile picture) is found.
    /// </summary>
    public class ResourceLocation
    {
        /// <summary>The kinds of location, under the name some callers use.</summary>
        public static class StorageTypes
        {
            public const ResourceLocationTypes None = ResourceLocationTypes.None;
        }

        [JsonProperty("t")]
        public ResourceLocationTypes Types { get; set; }

        [JsonProperty("u")]
        public string Url { get; set; }
    }
}

/*
 * Response listing galleries, each with id, name, system flag, post count and limit, and owner id,
 * read from compact JSON keys.
 */
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class FavoritesInfoResponse
    {
        [JsonProperty("g")]
        internal IEnumerable<FavoritesGallery>? Galleries { get; set; }
    }

    /// <summary>
    /// Lacks the opt-in attribute, so the serializer maps public properties by default; all present
    /// ones carry explicit short keys.
    /// </summary>
    internal class FavoritesGallery
    {
        [JsonProperty("i")]
        public long GalleryId { get; set; }
        [JsonProperty("n")]
        public string? Name { get; set; }
        [JsonProperty("is")]
        public bool IsSystem { get; set; }
        [JsonProperty("pc")]
        public int PostsCount { get; set; }
        [JsonProperty("pl")]
        public int PostsLimit { get; set; }
        [JsonProperty("o")]
        public long OwnerId { get; set; }
    }
}

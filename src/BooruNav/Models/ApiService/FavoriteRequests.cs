/*
 * Defines request bodies for deleting a favorite and submitting favorites. With opt-in
 * serialization, only members marked with JsonProperty are sent, under one- or two-letter keys.
 * Both requests share the booru, search, gallery and owner keys. Deletion identifies the post by
 * its id under "p", while submission sends the whole post item under that same key.
 */
using DalbeNia.Booru.Models;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class DeleteFavoriteRequest
    {
        [JsonProperty("p")]
        public long PostId { get; set; }

        [JsonProperty("b")]
        public BooruReference Booru { get; set; }

        [JsonProperty("s")]
        public TagReference[] Search { get; set; }

        [JsonProperty("g")]
        public long GalleryId { get; set; }

        [JsonProperty("o")]
        public long OwnerId { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class SubmitFavoritesRequest
    {
        [JsonProperty("p")]
        public ImageDataItem Post { get; set; }

        [JsonProperty("b")]
        public BooruReference Booru { get; set; }

        [JsonProperty("s")]
        public TagReference[] Search { get; set; }

        [JsonProperty("g")]
        public long GalleryId { get; set; }

        [JsonProperty("o")]
        public long OwnerId { get; set; }
    }
}

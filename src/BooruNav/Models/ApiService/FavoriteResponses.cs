/*
 * Defines the replies to the favorite requests: how many posts were deleted or added, and the
 * gallery involved. The members are internal, but the JsonProperty attributes under opt-in
 * serialization still bind them to the "dc", "ac" and "g" keys.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class DeleteFavoriteResponse
    {
        [Required]
        [JsonProperty("dc")]
        internal int DeletedPostsCount { get; set; }

        [JsonProperty("g")]
        internal long GalleryId { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class SubmitFavoritesResponse
    {
        [Required]
        [JsonProperty("ac")]
        internal int AddedPostsCount { get; set; }

        [JsonProperty("g")]
        internal long GalleryId { get; set; }
    }
}

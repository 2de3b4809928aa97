/*
 * Carries posts grouped per booru, a gallery id and an owner id under single-letter JSON keys,
 * with every member marked Required for validation.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class CheckIfFavoriteRequest
    {
        [Required]
        [JsonProperty("pg")]
        internal IEnumerable<PostsGroup>? PostsGroups { get; set; }

        [Required]
        [JsonProperty("g")]
        internal long GalleryId { get; set; }

        [Required]
        [JsonProperty("o")]
        internal long OwnerId { get; set; }
    }
}

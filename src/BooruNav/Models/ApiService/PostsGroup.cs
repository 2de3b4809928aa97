/*
 * One booru's post ids for an API request, serialized as "p" and "b".
 */
using System.ComponentModel.DataAnnotations;
using DalbeNia.Booru.Models;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class PostsGroup
    {
        /// <summary>
        /// Local items the ids were taken from, ignored by the serializer so they are not written
        /// to JSON.
        /// </summary>
        [JsonIgnore]
        internal List<ImageDataItem>? SourceItems { get; set; }

        [Required]
        [JsonProperty("p")]
        internal List<long>? PostIds { get; set; } // 'p' is short for PostIds.

        [Required]
        [JsonProperty("b")]
        internal BooruReference? Booru { get; set; } // 'b' is short for 'Booru".
    }
}

/*
 * Adds a settable Danbooru filter flags value to the rating-tag contract.
 */
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    interface IDanbooruContentFilterableAPIHandler : IContentFilterableAPIHandler
    {
        DanbooruContentFilter DanbooruContentFilter { get; set; }
    }
}

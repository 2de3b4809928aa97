/*
 * Adds a settable Derpibooru filter level to the rating-tag contract.
 */
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    interface IDerpibooruContentFilterableAPIHandler : IContentFilterableAPIHandler
    {
        DerpibooruContentFilter ContentFilter { get; set; }
    }
}

/*
 * Adds a settable standard filter flags value to the rating-tag contract.
 */
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    interface IStandardContentFilterableAPIHandler : IContentFilterableAPIHandler
    {
        StandardContentFilter StandardContentFilter { get; set; }
    }
}

/*
 * Base contract for filterable handlers, which supply a rating tag string.
 */
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    interface IContentFilterableAPIHandler
    {
        string GetRatingTag();
    }
}

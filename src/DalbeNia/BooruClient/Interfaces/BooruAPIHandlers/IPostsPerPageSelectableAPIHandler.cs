/*
 * Handler contract exposing a settable number of posts per page.
 */
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    interface IPostsPerPageSelectableAPIHandler
    {
        int PostsPerPage { get; set; }
    }
}

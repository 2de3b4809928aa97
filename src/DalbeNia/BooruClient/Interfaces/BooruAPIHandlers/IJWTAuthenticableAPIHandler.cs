/*
 * Extends credentials with a token marked for JSON and an async call that renews it.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    interface IJWTAuthenticableAPIHandler : IAuthenticableAPIHandler
    {
        [JsonProperty]
        string Token { get; set; }

        Task RenewTokenAsync();
    }
}

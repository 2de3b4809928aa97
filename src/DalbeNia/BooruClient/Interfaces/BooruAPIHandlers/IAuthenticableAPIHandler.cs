/*
 * Contract for handlers that use credentials; under opt-in JSON serialization Username and
 * Password are marked for output, while AuthenticationType is ignored.
 */
using Newtonsoft.Json;
using DalbeNia.Common.Enums;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    interface IAuthenticableAPIHandler
    {
        [JsonIgnore]
        AuthenticationType AuthenticationType { get; }

        [JsonProperty]
        string Username { get; set; }
        [JsonProperty]
        string Password { get; set; }
    }
}

using Newtonsoft.Json;

namespace DalbeNia.AuthClient.Models.Responses
{
    /// <summary>
    /// The state of a sign-in request.
    /// </summary>
    public class AuthRequestStatus
    {
        /// <summary>True while nobody has signed in on the request yet.</summary>
        [JsonProperty("foundWaiting")]
        public bool FoundWaiting { get; set; }
    }
}

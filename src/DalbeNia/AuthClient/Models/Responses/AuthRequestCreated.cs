using Newtonsoft.Json;

namespace DalbeNia.AuthClient.Models.Responses
{
    /// <summary>
    /// A sign-in request waiting for the user to sign in on the login page.
    /// </summary>
    public class AuthRequestCreated
    {
        /// <summary>The request's id, shown to the login page as "r".</summary>
        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        /// <summary>Known only to this app; needed to collect the session once signed in.</summary>
        [JsonProperty("secret")]
        public string Secret { get; set; }
    }
}

using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalbeNia.AuthClient.Models
{
    /// <summary>
    /// The tokens of a sign-in session, as the sign-in service issues them and as they are kept.
    /// </summary>
    internal class AuthSession
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("idToken")]
        public string IdToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        /// <summary>True for a full sign-in; false for a device session.</summary>
        [JsonProperty("elevated")]
        public bool Elevated { get; set; }

        /// <summary>When a token runs out, from its JWT "exp" claim; null when it does not say.</summary>
        internal static DateTimeOffset? GetExpiry(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3) return null;
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var exp = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
                return exp == null ? null : DateTimeOffset.FromUnixTimeSeconds(exp.Value<long>());
            }
            catch (Exception) { return null; }
        }
    }
}

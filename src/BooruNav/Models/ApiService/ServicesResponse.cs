/*
 * Turns the services map in a user-info reply into one status per service. Deserialization binds
 * the raw "g", "f" and "d" strings to setter-only properties. Each setter runs ParseServiceUrl and
 * stores a ServiceStatus in Galleries, Favorites or Downloads.
 */
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.ApiService
{
    internal class ServiceStatus
    {
        /// <summary>
        /// Only Ok counts as success; requiring a subscription, maintenance and unavailability all
        /// read as false.
        /// </summary>
        internal bool IsSuccessful => ServiceStatusCode == ServiceStatusCode.Ok;
        internal ServiceStatusCode ServiceStatusCode { get; set; }
        internal string Url { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class ServicesUrls
    {
        /// <summary>
        /// This stays null when the "g" key is absent from the JSON, because the setter below never
        /// runs. Only an explicit JSON null yields Unavailable.
        /// </summary>
        internal ServiceStatus Galleries { get; private set; }
        [JsonProperty("g")]
        internal string __galleriesUrl
        {
            set
            {
                Galleries = ParseServiceUrl(value);
            }
        }

        internal ServiceStatus Favorites { get; private set; }

        [JsonProperty("f")]
        internal string __favoritesUrl
        {
            set
            {
                Favorites = ParseServiceUrl(value);
            }
        }
        internal ServiceStatus Downloads { get; private set; }

        [JsonProperty("d")]
        internal string __downloadsUrl
        {
            set
            {
                Downloads = ParseServiceUrl(value);
            }
        }

        private ServiceStatus ParseServiceUrl(string url)
        {
            // Two known marker strings and null map to non-Ok codes. Any other string is taken as
            // a shortened address, given an https prefix, and has its short tokens expanded.
            switch (url)
            {
                case "subscription-required":
                    return new ServiceStatus
                    {
                        ServiceStatusCode = ServiceStatusCode.RequiresSubscription
                    };
                case "maintenance":
                    return new ServiceStatus
                    {
                        ServiceStatusCode = ServiceStatusCode.Maintenance
                    };
                case null:
                    return new ServiceStatus
                    {
                        ServiceStatusCode = ServiceStatusCode.Unavailable
                    };
                default:
                    return new ServiceStatus
                    {
                        ServiceStatusCode = ServiceStatusCode.Ok,
                        Url = "https://" + url.Replace("KP", "services.example").Replace("ABNS", "api/booru-nav/supporter").Replace("ABN", "api/booru-nav")
                    };
            }
        }
    }
}

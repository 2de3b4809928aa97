using DalbeNia.Common.Enums;
using DalbeNia.Common.Models.AppInfo;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    /// <summary>
    /// Contains the global declarations for the app like its name or version.
    /// </summary>
    internal class AppInfo : BaseAuthenticatedAppInfo
    {
        /// <summary>
        /// Gets only the name of the application.
        /// </summary>
        public string AppNameOnly
        {
            get
            {
                return "Booru Nav";
            }
        }

        /// <summary>
        /// Gets the name of the application, which may be affected by the 'ad free' status. Not affected by the selected UI culture.
        /// </summary>
        public override string AppName
        {
            get
            {
                // The " Z" marker is added only when the purchase manager exists and reports
                // ad-free; a missing manager counts as not ad-free. The suffix is appended with a
                // leading space only when it holds non-whitespace text.
                return $"{AppNameOnly}{(State.IAPManager?.IsAdFree ?? false ? " Z" : "")}{(!string.IsNullOrWhiteSpace(AppVersionSuffix) ? " " + AppVersionSuffix : "")}";
            }
        }

        /// <summary>
        /// Gets the app's version suffix, which by default is not used (null < String.Empty).
        /// </summary>
        public override string AppVersionSuffix
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the URL to the homepage of this services.
        /// </summary>
        public override string SiteUrl
        {
            get
            {
                // Ends with a path separator, unlike ApiUrl, so callers must not add one of their
                // own.
                return "https://app.example/";
            }
        }

        /// <summary>
        /// Gets the URL to the API root of this services. Does not end with a path separator.
        /// </summary>
        public override string ApiUrl
        {
            get
            {
                // Callers append paths starting with "/", so a trailing separator here would
                // produce a double slash.
                return "https://app.example/api";
            }
        }

        /// <summary>
        /// Runs a connection test against the status endpoint and throws if it fails.
        /// </summary>
        internal async Task RevalidateEndpoints()
        {
            // Assigned but never read; the elapsed time is not reported.
            var startTime = DateTime.Now;

            //An insecure request, to check for all the ssl
            using (var insecureTrustRequest = GetInsecureHttpRequestTo(new Uri($"{ApiUrl}/booru-nav/status")))
            {
                var tlsPrewarm = DalbeNia.Common.Services.Web.SendTestRequestAndBench(HttpClient, insecureTrustRequest);
                var result = await tlsPrewarm;
                // Awaiting already rethrows a faulted task, so this branch only matters if the
                // await were removed.
                if (tlsPrewarm.IsFaulted)
                {
                    throw tlsPrewarm.Exception!;
                }
                // Checks run in order: a captured exception first, then the timeout flag, then the
                // success flag, so the most specific failure is the one thrown.
                if (result.Item3 != null)
                {
                    throw result.Item3;
                }
                if (result.Item2)
                {
                    throw new TimeoutException("Timeout occurred during connection test.");
                }
                // A failure with no exception and no timeout is still reported as a
                // TimeoutException.
                if (!result.Item1)
                {
                    throw new TimeoutException("An unexpected error occurred during connection test.");
                }
            }
        }
    }
}

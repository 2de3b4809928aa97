using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Enums;
using System.Threading;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Enums;
using BooruNav.Models.Settings;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;

namespace DalbeNia.BooruClient.Services
{
    /// <summary>
    /// A static class containing mapping information between each supported Booru's domain and their (probable) corresponding APIHandler
    /// </summary>
    internal static class BooruAPIHandlersManager
    {
        /// <summary>
        /// The keys double as handler names: GetBooruAPIHandlerNameFor strips "APIHandler" from the
        /// type name to get them back. "Gelbooru" and "GenericOne" build the same type, so that
        /// reverse lookup yields "GenericOne". The indexer initializer assigns, so a repeated key
        /// overwrites instead of throwing.
        /// </summary>
        private static Dictionary<string, Func<BooruAPIHandler>> APIMappings = new Dictionary<string, Func<BooruAPIHandler>>()
        {
            ["BooruOrgHTML"] = () => new BooruOrgHTMLAPIHandler(),
            ["BooruUsHTML"] = () => new BooruUsHTMLAPIHandler(),
            ["Cure"] = () => new CureAPIHandler(),
            ["Cursor"] = () => new CursorAPIHandler(),
            ["Danbooru"] = () => new DanbooruAPIHandler(),
            ["DanbooruEx"] = () => new DanbooruExAPIHandler(),
            ["Denied"] = () => new DeniedAPIHandler(),
            ["Derpibooru"] = () => new DerpibooruAPIHandler(),
            ["E621"] = () => new E621APIHandler(),
            ["E621v2"] = () => new E621v2APIHandler(),
            ["Gelbooru"] = () => new GenericOneAPIHandler(),
            ["GenericOne"] = () => new GenericOneAPIHandler(),
            ["IBSearch"] = () => new IBSearchAPIHandler(),
            ["Konachan"] = () => new KonachanAPIHandler(),
            ["IBSearch"] = () => new IBSearchAPIHandler(),
            ["Rails"] = () => new RailsAPIHandler(),
            ["Safebooru"] = () => new SafebooruAPIHandler(),
            ["Shimmie2HTML"] = () => new Shimmie2HTMLAPIHandler(),

        };

        // Just some utilities

        /// <summary>
        /// Attempts to obtain an APIHandler's name from a given hint
        /// </summary>
        /// <param name="hint"> The hint to try to obtain the APIHandler's name from. This is supposedly the Base64 SHA256 String of the APIHandler's name. </param>
        /// <returns> The APIHandler's name on success ; null on error (or hint repreents an unsupported APIHandler) </returns>
        internal static string? GetBooruAPIHandlerNameFromHint(string hint)
        {
            // The hint is compared against the base64 form of each key's SHA256 checksum. Keys are
            // hashed on every call, and the first match wins.
            foreach (string name in APIMappings.Keys)
                if (hint == ChecksumHelper.HexToBase64(ChecksumHelper.GetChecksumFor(name, ChecksumAlgorithm.SHA256)))
                    return name;
            return null; // No match found
        }

        /// <summary>
        /// Gets a BooruAPIHandler object corresponding to the given name (usually from GetBooruAPIHandlerNameFromHint(…)
        /// </summary>
        /// <param name="apiHandlerName"> The name of the BooruAPIHandler to retrieve the object of </param>
        /// <returns> A new BooruAPIHandler instance corresponding to <paramref name="apiHandlerName"/> </returns>
        internal static BooruAPIHandler GetBooruAPIHandlerObjectFor(string apiHandlerName)
        {
            // Each call to the factory builds a fresh, uninitialized instance.
            if (APIMappings.TryGetValue(apiHandlerName, out Func<BooruAPIHandler>? booruAPIHandlerFunc))
                return booruAPIHandlerFunc();
            // Unknown names never fail. They fall back to Safebooru, so GetBooruAPIHandlerTypeFor
            // always returns a type.
            return new Models.BooruAPIHandlers.SafebooruAPIHandler(); // Default to Safebooru's APIHandler
        }

        internal static Type GetBooruAPIHandlerTypeFor(string apiHandlerName)
        {
            // The "APIHandler" suffix is accepted here because full type names are turned back
            // into mapping keys.
            return GetBooruAPIHandlerObjectFor(apiHandlerName.Replace("APIHandler", "")).GetType();
        }

        internal static string GetBooruAPIHandlerNameFor(BooruAPIHandler booruAPIHandler)
        {
            return booruAPIHandler.GetType().Name.Replace("APIHandler", "");
        }

        private static IEnumerable<BooruAPIHandler>? existingBooruAPIHandlers;

        /// <summary>
        /// Gets an IEnumerable containing all existing BooruAPIHandler objects
        /// </summary>
        internal static IEnumerable<BooruAPIHandler> ExistingBooruAPIHandlers
        {
            get
            {
                // Built once and then reused, so these instances are shared. Callers that need
                // their own handler create a new one rather than initialize these.
                if (existingBooruAPIHandlers == null)
                {
                    List<BooruAPIHandler> list = new List<BooruAPIHandler>();
                    foreach (Func<BooruAPIHandler> createHandler in APIMappings.Values)
                        list.Add(createHandler());
                    // OrderByDescending is deferred, so the sort reruns on every enumeration over
                    // the same instances. Highest quality comes first.
                    existingBooruAPIHandlers = list.OrderByDescending(x => x.APIHandlerQualityLevel);
                }
                return existingBooruAPIHandlers;
            }
        }

        /// <summary>
        /// Attempts to retrieve a BooruAPIHANdler for the given FQDN
        /// </summary>
        /// <param name="fqdn"> The FQDN to obtain a BooruAPIHandler for </param>
        /// <param name="originalBooruProfile"> The booru profile which requested a booru API handler </param>
        /// <returns> The best BooruAPIHandler possible for fqdn; or null on error (or if fqdn is not supported) </returns>
        internal static BooruAPIHandler? GetBooruAPIHandlerForFQDN(string fqdn, BooruProfile originalBooruProfile)
        {
            BooruAPIHandler? bestBooruApiHandler = null;
            BooruProfile booruProfile = new BooruProfile()
            {
                FQDN = originalBooruProfile.FQDN,
                Name = originalBooruProfile.Name,
                Protocols = originalBooruProfile.Protocols,
                BooruAPIHandler = originalBooruProfile.BooruAPIHandler
            };
            // Exact matches win over suffix matches. Because the order is by descending quality,
            // the first exact match returned is the best exact one.
            foreach (BooruAPIHandler booruAPIHandler in ExistingBooruAPIHandlers)
            {
                var potentialCompatibleFqdn = booruAPIHandler.CompatibleFQDNs.Where(compatibleFQDN => compatibleFQDN.Item1.Equals(fqdn));  // Exact match
                if (potentialCompatibleFqdn.Count() > 0)
                {
                    // The caller's profile is updated here, not the local copy above.
                    originalBooruProfile.FQDN = potentialCompatibleFqdn.First().Item1;
                    originalBooruProfile.Protocols = potentialCompatibleFqdn.Select(compatibleFQDN => compatibleFQDN.Item2).Distinct().ToList();
                    // A fresh instance is created so the shared one from ExistingBooruAPIHandlers
                    // is never handed out.
                    var apihandler = (BooruAPIHandler)Activator.CreateInstance(booruAPIHandler.GetType())!;
                    if (bestBooruApiHandler == null || bestBooruApiHandler.APIHandlerQualityLevel < apihandler.APIHandlerQualityLevel)
                        return apihandler;
                }
            }
            foreach (BooruAPIHandler booruAPIHandler in ExistingBooruAPIHandlers)
            {
                // Suffix match: "img.site.org" matches an entry "site.org". The profile keeps the
                // requested fqdn rather than the listed one.
                var potentialCompatibleFqdn = booruAPIHandler.CompatibleFQDNs.Where(compatibleFQDN => fqdn.EndsWith(compatibleFQDN.Item1));  // Subset match
                if (potentialCompatibleFqdn.Count() > 0)
                {

                    // The profile is overwritten on every suffix hit, so its protocols come from
                    // the last matching handler, not necessarily the chosen one.
                    originalBooruProfile.FQDN = fqdn;
                    originalBooruProfile.Protocols = potentialCompatibleFqdn.Select(compatibleFQDN => compatibleFQDN.Item2).Distinct().ToList();
                    var apihandler = (BooruAPIHandler)Activator.CreateInstance(booruAPIHandler.GetType())!;
                    // The strict comparison keeps the first handler among equal quality levels.
                    if (bestBooruApiHandler == null || bestBooruApiHandler.APIHandlerQualityLevel < apihandler.APIHandlerQualityLevel)
                        bestBooruApiHandler = apihandler;
                }
            }
            return bestBooruApiHandler;
        }

        /// <summary>
        /// Attempts to retrieve a working BooruAPIHandler for the given FQDN
        /// </summary>
        /// <param name="fqdn"> The FQDN to obtain a working BooruAPIHandler for </param>
        /// <param name="originalBooruProfile"> The booru profile which requested a booru API handler </param>
        /// <returns> The best BooruAPIHandler possible for fqdn ; or null if fqdn is not supported or none work </returns>
        internal static async Task<BooruAPIHandler?> TestBooruAPIHandlersForFQDN(string fqdn, BooruProfile originalBooruProfile, CancellationToken ct = default, string? hint = null)
        {
            BooruAPIHandler? bestBooruApiHandler = null;
            Exception? exception = null;
            if (ct.IsCancellationRequested) return bestBooruApiHandler;
            BooruProfile booruProfile = new BooruProfile()
            {
                IsTestProfile = true,
                FQDN = originalBooruProfile.FQDN,
                Name = originalBooruProfile.Name,
                Protocols = originalBooruProfile.Protocols,
                BooruAPIHandler = originalBooruProfile.BooruAPIHandler
            };
            var tempSettingsSet = new SettingsSet();
            // https is tried before http. The loop stops after the first protocol that yields any
            // working handler, so http is not tried once https works.
            foreach (var testingProtocol in new string[] { "https", "http" })
            {
                // With a hint, only the mapping entry whose key equals the hint is tried, as a
                // fresh instance. Unknown hints therefore test nothing.
                foreach (BooruAPIHandler booruAPIHandler in hint == null ? ExistingBooruAPIHandlers.Select(x => (BooruAPIHandler)Activator.CreateInstance(x.GetType())!) : APIMappings.Where(x => string.Equals(x.Key, hint)).Select(x => x.Value()))
                    if (bestBooruApiHandler == null || bestBooruApiHandler.APIHandlerQualityLevel < booruAPIHandler.APIHandlerQualityLevel)
                    {
                        try
                        {  // This requires actually trying to use it
                            booruAPIHandler.Initialize(tempSettingsSet, booruProfile);
                            booruProfile.Protocols.Clear();
                            booruProfile.Protocols.Add(testingProtocol);
                            // A handler counts as working only if fetching the first page of posts
                            // returns a correct response.
                            var response = await booruAPIHandler.GetPostsAt(0, false);
                            if (response.ResponseType == ResponseType.Correct)
                            {
                                originalBooruProfile.FQDN = fqdn;
                                originalBooruProfile.Protocols = new List<string>() { testingProtocol };
                                // The returned handler is a new, uninitialized instance, not the
                                // one just tested.
                                var handler = GetBooruAPIHandlerObjectFor(GetBooruAPIHandlerNameFor(booruAPIHandler));
                                if (bestBooruApiHandler == null || bestBooruApiHandler.APIHandlerQualityLevel < handler.APIHandlerQualityLevel)
                                    bestBooruApiHandler = handler;
                            }
                            else
                            {
                                // Failures are only collected when a hint was given, and only the
                                // first one is kept.
                                if (hint != null && exception == null)
                                    exception = response.Exception;
                            }
                        }
                        catch (Exception e)
                        {
                            if (hint != null && exception == null)
                                exception = e;
                        }
                    }
                if (ct.IsCancellationRequested || bestBooruApiHandler != null) break;
            }
            // The first failure is rethrown only when nothing worked. Without a hint, failure is
            // always reported as null.
            if (bestBooruApiHandler != null)
                booruProfile.IsTestProfile = false;
            else if (exception != null)
                throw exception;
            return bestBooruApiHandler;
        }

        /// <summary>
        /// A module containing temporary profiles, used if not registered/in registration
        /// </summary>
        private static Dictionary<string, BooruProfile> _temporaryProfiles = new Dictionary<string, BooruProfile>();

        /// <summary>
        /// Creates a temporary profile for a given FQDN
        /// </summary>
        /// <param name="reference"> The reference to create a temporary profile for </param>
        /// <returns> A temporary profile for <paramref name="reference"/> </returns>
        internal static BooruProfile GetTemporaryProfileFor(BooruReference reference)
        {
            BooruProfile? profile;
            // Profiles are cached per FQDN, so repeated calls return the same object.
            lock (_temporaryProfiles)
            {
                if (_temporaryProfiles.TryGetValue(reference.Fqdn, out profile))
                    return profile;
            }

            profile = new BooruProfile()
            {
                Name = reference.Name,
                Fqdn = reference.Fqdn
            };
            profile.BooruAPIHandler = new Models.BooruAPIHandlers.GenericOneAPIHandler();
            // Initialized with no settings set. Temporary profiles always start on the GenericOne
            // handler.
            profile.BooruAPIHandler.Initialize(null, profile);

            lock (_temporaryProfiles)
            {
                // The lock is released between the lookup and this Add. Dictionary.Add throws if
                // the key is present.
                if (_temporaryProfiles.TryGetValue(reference.Fqdn, out BooruProfile? existingProfile))
                    return existingProfile;
                _temporaryProfiles.Add(reference.Fqdn, profile);
            }
            return profile;
        }
    }
}

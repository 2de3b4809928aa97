/*
 * Holds a set of filter settings that Newtonsoft.Json reads and writes. Under opt-in serialization
 * it sees only the private fields marked with JsonProperty, using the field names as JSON keys.
 * The internal properties are plain pass-throughs to those same fields and are not serialized
 * themselves.
 */
using Newtonsoft.Json;

namespace BooruNav.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class SuperSafeFilterDataDefinition
    {
        /// <summary>
        /// Field initializers act as defaults: when a key is missing from the JSON, the field keeps
        /// the value set here, such as 1, 70, -1 or true.
        /// </summary>
        [JsonProperty]
        private int initialPageWithTags = 1;
        [JsonProperty]
        private int initialPageWithoutTags = 70;
        [JsonProperty]
        private int dontTrustPostsAfterId = -1;
        [JsonProperty]
        private int trustPostsBeforeId = -1;
        [JsonProperty]
        private bool enforceSafe = true;
        [JsonProperty]
        private bool enforceAcceptable = true;
        /// <summary>
        /// The string and array fields have no initializer, so they stay null when their key is
        /// absent, and readers of the matching properties must allow for that.
        /// </summary>
        [JsonProperty] 
        private string fqdn;
        [JsonProperty] 
        private string[] forbiddenSearchableApproximateTags;
        [JsonProperty] 
        private string[] forbiddenSearchableExactTags;
        [JsonProperty] 
        private string[] forbiddenApproximateTags;
        [JsonProperty] 
        private string[] forbiddenExactTags;
        [JsonProperty] 
        private long[] forbiddenPostsIds;

        /// <summary>
        /// Setters store the given reference as is, so a caller that later changes an array it
        /// passed in also changes this object's data.
        /// </summary>
        internal string FQDN { get { return fqdn; } set { fqdn = value; } }
        internal string[] ForbiddenSearchableApproximateTags { get { return forbiddenSearchableApproximateTags; } set { forbiddenSearchableApproximateTags = value; } }
        internal string[] ForbiddenSearchableExactTags { get { return forbiddenSearchableExactTags; } set { forbiddenSearchableExactTags = value; } }
        internal string[] ForbiddenApproximateTags { get { return forbiddenApproximateTags; } set { forbiddenApproximateTags = value; } }
        internal string[] ForbiddenExactTags { get { return forbiddenExactTags; } set { forbiddenExactTags = value; } }
        internal long[] ForbiddenPostsIds { get { return forbiddenPostsIds; } set { forbiddenPostsIds = value; } }
        internal int InitialPageWithTags { get { return initialPageWithTags; } set { initialPageWithTags = value; } }
        internal int InitialPageWithoutTags { get { return initialPageWithoutTags; } set { initialPageWithoutTags = value; } }
        internal int DontTrustPostsAfterId { get { return dontTrustPostsAfterId; } set { dontTrustPostsAfterId = value; } }
        internal int TrustPostsBeforeId { get { return trustPostsBeforeId; } set { trustPostsBeforeId = value; } }
        internal bool EnforceSafe { get { return enforceSafe; } set { enforceSafe = value; } }
        internal bool EnforceAcceptable { get { return enforceAcceptable; } set { enforceAcceptable = value; } }
    }
}

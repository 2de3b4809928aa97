/*
 * Request body with a timestamp-only flag and an fqdn value that is stored hashed; only the two
 * members marked JsonProperty are serialized, under timestampOnly and fqdn.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Common.Enums;
using Newtonsoft.Json;
using DalbeNia.Common.Helpers;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagBundleRequest
    {
        [JsonProperty("timestampOnly")]
        internal bool TimestampOnly { get; set; }

        private string fqdn = string.Empty;

        [JsonProperty("fqdn")]
        internal string FQDN
        {
            get
            {
                return fqdn;
            }
            set
            {
                // Assigning stores the SHA1 checksum of the value, so the getter and the JSON
                // never return the assigned text; fqdn stays empty until the first assignment.
                fqdn = ChecksumHelper.GetChecksumFor(value, ChecksumAlgorithm.SHA1);
            }
        }

        public TagBundleRequest()
        {
            
        }
    }
}

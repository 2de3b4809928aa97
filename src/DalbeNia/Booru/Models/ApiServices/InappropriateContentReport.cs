/*
 * Carries one content report (a post ID, a reason, a device ID and a raw json string) as an
 * observable object whose setters raise change notifications through SetProperty. With opt-in
 * serialization only the four private fields carry JsonProperty, so the JSON keys are the field
 * names json, postId, reason and deviceId, not the property names.
 */
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class InappropriateContentReport : ObservableObject
    {
        public InappropriateContentReport()
        {
        }

        /// <summary>
        /// The attribute sits on the field, not on the property, so renaming a field changes its
        /// JSON key.
        /// </summary>
        [JsonProperty]
        private string json;
        [JsonProperty]
        private long postId;

        [JsonProperty]
        private string reason;

        [JsonProperty]
        private string deviceId;


        public string Json
        {
            get
            {
                return json;
            }
            set
            {
                SetProperty(ref json, value);
            }
        }

        public long PostId
        {
            get
            {
                return postId;
            }
            set
            {
                SetProperty(ref postId, value);
            }
        }

        public string Reason
        {
            get
            {
                return reason;
            }
            set
            {
                SetProperty(ref reason, value);
            }
        }

        public string DeviceId
        {
            get
            {
                return deviceId;
            }
            set
            {
                SetProperty(ref deviceId, value);
            }
        }
    }
}

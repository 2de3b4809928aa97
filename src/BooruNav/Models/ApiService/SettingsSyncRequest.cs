/*
 * Carries the body of a settings sync upload: an optional id, the settings as a raw JObject, the
 * global flag, the target and the update time in ticks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class SettingsSyncRequest
    {
        [JsonProperty("i")]
        public long? SettingsId { get; set; }

        [JsonProperty("j")]
        public JObject Json { get; set; }

        [JsonProperty("g")]
        public bool Global { get; set; }

        [JsonProperty("t")]
        public SettingsTarget Target { get; set; }

        [JsonProperty("u")]
        public long? UpdatedAtTicks
        {
            get => UpdatedAt?.Ticks;
            set => UpdatedAt = value == null ? null : new DateTime(value.Value, DateTimeKind.Utc);
        }

        /// <summary>
        /// This member has no JsonProperty, so opt-in serialization leaves it out, and the time is
        /// sent only as UpdatedAtTicks.
        /// </summary>
        internal DateTime? UpdatedAt { get; set; }
    }
}

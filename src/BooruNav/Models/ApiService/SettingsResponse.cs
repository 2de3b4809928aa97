/*
 * Wraps a settings payload of any type T, with its id, a global flag, a target and creation and
 * update times. The times travel as nullable tick counts and are exposed as UTC DateTime values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class SettingsResponse<T>
    {
        public SettingsResponse() { }

        [JsonProperty("i")]
        public long SettingsId { get; set; }

        [JsonProperty("j")]
        public T Json { get; set; }

        [JsonProperty("g")]
        public bool Global { get; set; }

        [JsonProperty("c")]
        public long? CreatedAtTicks
        {
            get => CreatedAt?.Ticks;
            // A null tick value maps to a null date. A non-null value is read as UTC no matter
            // what zone the sender used. Ticks outside DateTime's range make the constructor throw
            // during deserialization.
            set => CreatedAt = value == null ? null : new DateTime(value.Value, DateTimeKind.Utc);
        }
        /// <summary>
        /// Marked ignored so the date goes out only through CreatedAtTicks and is not written
        /// twice.
        /// </summary>
        [JsonIgnore]
        internal DateTime? CreatedAt { get; set; }

        [JsonProperty("u")]
        public long? UpdatedAtTicks
        {
            get => UpdatedAt?.Ticks;
            set => UpdatedAt = value == null ? null : new DateTime(value.Value, DateTimeKind.Utc);
        }
        [JsonIgnore]
        internal DateTime? UpdatedAt { get; set; }

        [JsonProperty("t")]
        public SettingsTarget Target { get; set; }
    }
}

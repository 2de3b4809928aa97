/*
 * Holds the id and last update time of a stored settings record, with the time in ticks on the
 * wire and as UTC in code.
 */
using DalbeNia.Common.Interfaces;
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class SettingsTimestamp : IStatefulAsJson
    {
        public SettingsTimestamp() { }

        [JsonIgnore]
        string IStatefulAsJson.StateJson { get; set; }

        [JsonProperty("i")]
        internal long? SettingsId { get; set; }

        [JsonProperty("u")]
        internal long? UpdatedAtTicks
        {
            get => UpdatedAt?.Ticks;
            set => UpdatedAt = value == null ? null : new DateTime(value.Value, DateTimeKind.Utc);
        }

        internal DateTime? UpdatedAt { get; set; }
    }

}

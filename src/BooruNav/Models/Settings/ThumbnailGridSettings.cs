/*
 * Persisted layout options for the thumbnail grid: scaling, sizing and margin strategies, column
 * and row counts, edge and spacing margins, and a ratio, stored under short upper-case keys.
 */
using BooruNav.Services;
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]

    class ThumbnailGridSettings
    {
        [JsonProperty("SCM")]
        internal ThumbnailScalingStrategy ScalingStrategy { get; set; }
        [JsonProperty("SZM")]
        internal ThumbnailSizingStrategy SizingStrategy { get; set; }
        /// <summary>
        /// Only MarginStrategy and Ratio start with non-default values; the others start at zero or
        /// the enum's zero value.
        /// </summary>
        [JsonProperty("MM")]
        internal ThumbnailMarginStrategy MarginStrategy { get; set; } = ThumbnailMarginStrategy.Between;
        [JsonProperty("X")]
        internal int Columns { get; set; }
        [JsonProperty("Y")]
        internal int Rows { get; set; }
        [JsonProperty("MT")]
        internal int MarginTop { get; set; }
        [JsonProperty("ML")]
        internal int MarginLeft { get; set; }
        [JsonProperty("MB")]
        internal int MarginBottom { get; set; }
        [JsonProperty("MR")]
        internal int MarginRight { get; set; }
        [JsonProperty("MBC")]
        internal int MarginBetweenColumns { get; set; }
        [JsonProperty("MBR")]
        internal int MarginBetweenRows { get; set; }
        [JsonProperty("MBI")]
        internal int MarginBetweenItems { get; set; }
        [JsonProperty("R")]
        internal double Ratio { get; set; } = 0.7;
        /// <summary>
        /// Derived and not saved: true only when thumbnails use Fill scaling and there is no gap
        /// between items.
        /// </summary>
        [JsonIgnore]
        internal bool BackgroundHighlight => ScalingStrategy == ThumbnailScalingStrategy.Fill && MarginBetweenItems == 0;
    }
}

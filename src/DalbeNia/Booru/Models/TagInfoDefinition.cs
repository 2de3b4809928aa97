/*
 * Pairs a tag's text with its TagType for JSON, under the short keys x and y.
 */
using DalbeNia.Booru.Enums;
using Newtonsoft.Json;

namespace DalbeNia.Booru.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagInfoDefinition
    {
        [JsonProperty("x")]
        internal string Text { get; set; }

        [JsonProperty("y")]
        internal TagType Type { get; set; }
    }
}

using DalbeNia.Booru.Enums;
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.TagsHistory
{
    /// <summary>
    /// <see cref="TagsHistory" />'s record.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagRecord
    {
        /// <summary>
        /// Tag text.
        /// </summary>
        [JsonProperty]
        internal string Text;

        /// <summary>
        /// Tag type.
        /// </summary>
        [JsonProperty]
        internal TagType TagType;

        /// <summary>
        /// Tag usage count.
        /// </summary>
        [JsonProperty]
        internal int UsageCount;

        /// <summary>
        /// Last time tag was used.
        /// </summary>
        [JsonProperty]
        internal DateTime LastTimeUsed;
    }
}

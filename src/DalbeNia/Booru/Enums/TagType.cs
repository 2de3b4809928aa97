using System;

namespace DalbeNia.Booru.Enums
{
    /// <summary>
    /// Unknown is zero, so HasFlag(TagType.Unknown) is true for every value.
    /// </summary>
    [Flags]
    public enum TagType
    {
        Unknown = 0,
        General = 1 << 0,
        Artist = 1 << 1,
        Copyright = 1 << 2,
        Character = 1 << 3,
        Species = 1 << 4,
        Questionable = 1 << 5,
        UnknownI = 1 << 6,
        Metadata = 1 << 7,
        Rating = 1 << 8,
        /// <summary>
        /// Selected is the highest bit, 512.
        /// </summary>
        Selected = 1 << 9,
        /// <summary>Marks tags of a downloaded post (runtime only).</summary>
        Downloaded = 1 << 10,
        /// <summary>Typed by hand, not identified.</summary>
        Raw = 1 << 11,
        /// <summary>Identification pending / identification failed.</summary>
        UnknownP = 1 << 12,
        UnknownIP = 1 << 13
    }
}

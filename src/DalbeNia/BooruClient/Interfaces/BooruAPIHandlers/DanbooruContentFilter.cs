/*
 * Rating filter flags that can be ORed together; All combines the four bits into 15, and
 * CharacterCopyright is an alias equal to Sensitive, 1.
 */
using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [Flags]
    public enum DanbooruContentFilter
    {
        None = 0,
        Sensitive = 1 << 0,
        Questionable = 1 << 1,
        Explicit = 1 << 2,
        General = 1 << 3,
        All = Sensitive | Questionable | Explicit | General,
        /// <summary>The lowest level above none.</summary>
        CharacterCopyright = Sensitive
    }
}

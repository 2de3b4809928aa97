using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// All is 1 | 2 | 4 = 7, and None is 0.
    /// </summary>
    [Flags]
    public enum StandardContentFilter
    {
        None = 0,
        Safe = 1,
        Questionable = 2,
        Explicit = 4,
        All = Safe | Questionable | Explicit,
        Exclusive = 1 << 3,
        /// <summary>The level that shows only safe (character and general) content.</summary>
        CharacterAndGeneral = Safe
    }
}

/*
 * Content filter levels numbered 0 to 7, from None up to Grotesque.
 */
using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    [Flags]
    public enum DerpibooruContentFilter
    {
        None = 0,
        Safe = 1,
        Questionable = 2,
        Suggestive = 3,
        Explicit = 4,
        Semi_grimdark = 5,
        Grimdark = 6,
        Grotesque = 7
    }
}

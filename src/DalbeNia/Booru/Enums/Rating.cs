/*
 * Rating flags, with 0 meaning unknown; Safe and Sensitive are aliases of the same bit, 1.
 */
using System;

namespace DalbeNia.Booru.Enums
{
    [Flags]
    enum Rating
    {
        Unknown = 0,
        Safe = 1 << 0,
        Sensitive = 1 << 0,
        Questionable = 1 << 1,
        Explicit = 1 << 2,
        General = 1 << 3,
    }
}

/*
 * Declares an empty internal sealed attribute in Microsoft.CodeAnalysis that carries no data.
 */
using System;

#pragma warning disable //We don't want to lose time understanding warnings with something that will never be used.

#nullable enable
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
#nullable disable

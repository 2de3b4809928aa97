/*
 * Declares three internal attributes in System.Runtime.CompilerServices. Each stores its
 * constructor argument in a public readonly field: a byte array of nullability flags, one context
 * flag byte, or an integer version for ref safety rules. The AttributeUsage on each one fixes
 * where it may be placed and forbids repeats and inheritance.
 */
using System;

#pragma warning disable //We don't want to lose time understanding warnings with something that will never be used.

#nullable enable
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single flag in a one-element array, so this path always yields exactly one
        /// entry.
        /// </summary>
        public NullableAttribute(byte value)
        {
            NullableFlags = new[] { value };
        }

        /// <summary>
        /// Stores the caller's array reference without copying it, so a null argument leaves
        /// NullableFlags null.
        /// </summary>
        public NullableAttribute(byte[] value)
        {
            NullableFlags = value;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte Flag)
        {
            this.Flag = Flag;
        }
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int Version)
        {
            this.Version = Version;
        }
    }
}
#nullable disable

/*
 * Declares internal versions of the attributes that the C# compiler uses to record nullable
 * annotations, for targets whose libraries lack them, along with EmbeddedAttribute.
 */
using System;

namespace Microsoft.CodeAnalysis
{
#pragma warning disable CS1591 // Compensate for https://github.com/dotnet/roslyn/issues/51605
    /// <summary>
    /// Sealed and empty, it carries only its type name.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
        internal sealed class NullableAttribute : Attribute
        {
            /// <summary>
            /// Holds one flag per type position; the single-byte constructor wraps its flag in a
            /// one-element array so both forms expose an array.
            /// </summary>
            public readonly byte[] NullableFlags;
            public NullableAttribute(byte flag) => NullableFlags = new byte[] { flag };
            public NullableAttribute(byte[] flags) => NullableFlags = flags;
        }

        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
        internal sealed class NullableContextAttribute : Attribute
        {
            /// <summary>
            /// The default flag for members in the annotated scope that carry no NullableAttribute
            /// of their own.
            /// </summary>
            public readonly byte Flag;
            public NullableContextAttribute(byte flag) => Flag = flag;
        }
#pragma warning restore CS1591  // Compensate for https://github.com/dotnet/roslyn/issues/51605
}

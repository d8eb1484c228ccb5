/*
 * Defines the attribute the C# compiler uses to record the nullability of types in metadata, as
 * one flag byte per type position.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
                AttributeTargets.Class |
                AttributeTargets.Event |
                AttributeTargets.Field |
                AttributeTargets.GenericParameter |
                AttributeTargets.Parameter |
                AttributeTargets.Property |
                AttributeTargets.ReturnValue,
                AllowMultiple = false,
                Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        // See https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md for details.
        public NullableAttribute(byte b)
        {
            // A single byte is wrapped in a one-element array, so both constructors leave
            // NullableFlags in the same array form.
            NullableFlags = new byte[] { b };
        }

        public NullableAttribute(byte[] b)
        {
            // The given array is assigned directly, without copying.
            NullableFlags = b;
        }
    }
}

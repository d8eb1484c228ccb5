/*
 * Defines the attribute the C# compiler uses to give a default nullability for a whole type or
 * method, which individual members may override.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
                AttributeTargets.Class |
                AttributeTargets.Delegate |
                AttributeTargets.Interface |
                AttributeTargets.Method |
                AttributeTargets.Struct,
                AllowMultiple = false,
                Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        // See https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md for details.
        public NullableContextAttribute(byte b)
        {
            // Stores the single default flag byte unchanged.
            Flag = b;
        }
    }
}

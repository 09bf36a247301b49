using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Polyfill for missing CodeAnalysis library or attributes in dotnet Standard 2.1
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum
        | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property
        | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface
        | AttributeTargets.Delegate)]
    internal sealed class EmbeddedAttribute : Attribute
    { }
}

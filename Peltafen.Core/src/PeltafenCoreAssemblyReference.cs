// ReSharper disable once CheckNamespace
namespace Peltafen.Core;

/// <summary>
///     Placeholder type used for assembly scanning to find Peltafen.Core.
/// </summary>
public class PeltafenCoreAssemblyReference
{
}

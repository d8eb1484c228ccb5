/*
 * Adds Bedrock version and platform fields to the common world properties; all of them are
 * nullable except the client version array.
 */
namespace Peltafen.Level.Abstractions.DataSources;

public interface IBedrockWorldProperties : IWorldProperties
{
    string? LastOpenedWithVersion { get; }

    string? MinimumCompatibleClientVersion { get; }

    string? InventoryVersion { get; }

    int? StorageVersion { get; }

    int? Platform { get; }

    int? NetworkVersion { get; }

    int[] MinimumCompatibleClientVersionArray { get; }
}

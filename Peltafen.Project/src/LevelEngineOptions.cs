/*
 * Options for a level engine; the factory applies datapack texture average colors only when both
 * datapack flags are true.
 */
namespace Peltafen.Project;

public record LevelEngineOptions
{
    public bool UseDatapacks { get; init; } = false;

    public bool UseDatapackTextureAverageColors { get; init; } = false;

    public string? BedrockVanillaResourcePackFileName { get; set; }

    public string? JavaClientJarFileName { get; set; }

    public string? HytaleVanillaAssetsFileName { get; set; }
}

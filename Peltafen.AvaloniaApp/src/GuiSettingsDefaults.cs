/*
 * Mutable, process-wide default values for the seed map settings.
 */
namespace Peltafen.AvaloniaApp;

public static class GuiSettingsDefaults
{
    public static int SeedMapOpacity { get; set; } = 25;
    public static int SeedMapY { get; set; } = 319;
}

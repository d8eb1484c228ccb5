namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

// Sent on the message bus to open a world; without DimensionId its first dimension opens.
public class OpenLevelMessage
{
    /// <summary>
    /// Path is the world folder to open and must be set when the message is created.
    /// </summary>
    public required string Path { get; init; }

    public string? DimensionId { get; init; }
}

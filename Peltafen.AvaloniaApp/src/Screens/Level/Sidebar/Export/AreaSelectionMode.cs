namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Export;

/// <summary>
/// World is zero, so an unset mode covers the entire world.
/// </summary>
public enum AreaSelectionMode
{
    /// <summary>
    ///     The entire world (or dimension).
    /// </summary>
    World,

    /// <summary>
    ///     The world border.
    /// </summary>
    WorldBorder,

    /// <summary>
    ///     As specified with the select tool.
    /// </summary>
    Selection
}

/*
 * Maps a SystemThemeColor key, selection background or selection text, to an Avalonia Color.
 */
using Avalonia.Media;

namespace Peltafen.AvaloniaApp.Misc;

public interface ISystemThemeInfo
{
    Color GetThemeColor(SystemThemeColor themeColor);
}

public enum SystemThemeColor
{
    SelectionBackground,
    SelectionPrimaryText
}

namespace Peltafen.Minecraft.Misc;

/// <summary>
/// Receives progress of a long operation: a fraction and a text.
/// </summary>
public interface IProgressHandler
{
    /// <summary>
    /// EnumRegionFileNames always passes 0 and reports a running count in the text.
    /// </summary>
    void Progress(double progress, string text);
}

/*
 * Stores one value per integer Y from MinY upward and returns the value for a Y after clamping it
 * into that range.
 */
namespace Peltafen.Core.Render.Terrain.StyleGenerator;

public class CompiledGradient<T>
{
    public required int MinY { get; init; }
    public required T[] Values { get; init; }

    public int MaxY => MinY + Values.Length - 1;

    public T GetValueFor(int y)
    {
        return Values[int.Clamp(y, MinY, MaxY) - MinY];
    }
}

/*
 * Gives each distinct item a stable index in insertion order, found by a linear search of Palette.
 */
namespace Peltafen.Core.Tiles.Terrain.Db;

public class PaletteBuilder<T>
{
    public PaletteBuilder() => Palette = [];

    public List<T> Palette { get; }

    public int GetOrAddPaletteIndex(T item)
    {
        // Null is never added to the palette.
        if (item is null)
        {
            //0 is the index for the 'Empty' BlockState
            return 0;
        }

        int index = Palette.IndexOf(item);
        if (index >= 0)
        {
            return index;
        }

        index = Palette.Count;
        Palette.Add(item);

        return index;
    }
}

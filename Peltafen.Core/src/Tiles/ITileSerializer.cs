/*
 * Reads a tile from a stream given its location and size, and writes one to a stream with optional
 * image format settings.
 */
using Peltafen.Core.Tiles.ImageSharp;
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles;

public interface ITileSerializer<T> where T : ITile
{
    public Task<T> DeserializeTileAsync(Stream stream, IntPoint tilePoint, int tileSize);

    public Task SerializeTileAsync(T tile, Stream stream, ImageFormatSettings? settings = null);
}

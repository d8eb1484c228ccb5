/*
 * Holds a resource pack's file name alongside a read-only Manifest property.
 */
using System.IO.Compression;
using Newtonsoft.Json;

namespace Peltafen.Core.Textures.BedrockResourcePacks;

public class BedrockResourcePack
{
    public BedrockResourcePack(string fileName)
    {
        FileName = fileName;
    }

    public string FileName { get; }

    public Manifest Manifest { get; }
}

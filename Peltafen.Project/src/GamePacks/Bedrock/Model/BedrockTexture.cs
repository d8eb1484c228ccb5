/*
 * Data shapes for a texture atlas: a map from texture name to an item that holds a list of
 * textures, each with a path and optional colors.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockTexture
{
    public string? OverlayColor { get; set; }
    public string? TintColor { get; set; }
    public string? Path { get; set; }
}

public class BedrockTextureAtlasItem
{
    public List<BedrockTexture>? Textures { get; set; }
}

public class BedrockTextureAtlas
{
    public Dictionary<string, BedrockTextureAtlasItem>? TextureData { get; set; }
}

/*
 * Models terrain_texture.json as a map from texture id to an item that holds one or more textures.
 * Each texture is a path with optional overlay and tint colors. Two read-only converters accept
 * the short forms the format allows: a plain path string in place of a texture object, and a
 * single string in place of a list.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Peltafen.Core.Textures.BedrockResourcePacks;

public class BedrockTextureAtlas
{
    /// <summary>
    /// Keys are the texture ids that block face entries refer to; snake-case mapping binds this
    /// property to texture_data.
    /// </summary>
    public Dictionary<string, BedrockTextureAtlasItem>? TextureData { get; set; }
}

public class BedrockTextureAtlasItem
{
    public List<BedrockTexture>? Textures { get; set; }
}


public class BedrockTexture
{
    public string? OverlayColor { get; set; }
    public string? TintColor { get; set; }

    /// <summary>
    /// Relative to the pack root and without a file extension; the texture source adds both.
    /// </summary>
    public string? Path { get; set; }
}

public class BedrockTextureConverter : JsonConverter<BedrockTexture>
{
    public override void WriteJson(JsonWriter writer, BedrockTexture value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override BedrockTexture ReadJson(JsonReader reader, Type objectType, [CanBeNull] BedrockTexture existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // if reader is a string value then create a texture with Path = (string)reader.Value
        // else populate an instance of the BedrockTexture

        switch (reader.TokenType)
        {
            case JsonToken.String:
                // A string value such as "textures/blocks/stone" becomes a texture with only Path
                // set.
                return new BedrockTexture { Path = (string)reader.Value };
            case JsonToken.StartObject:
                {
                    BedrockTexture tex = new();
                    serializer.Populate(reader, tex);
                    return tex;
                }
        }

        // Other tokens, null included, are skipped and read as no texture.
        reader.Skip();
        return null;
    }
}

public class BedrockTexturesConverter : JsonConverter<List<BedrockTexture>>
{
    public override void WriteJson(JsonWriter writer, List<BedrockTexture> value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override List<BedrockTexture> ReadJson(JsonReader reader, Type objectType,
        [CanBeNull] List<BedrockTexture> existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // If reader is a string then create a single BedrockTexture.
        // if array then load as array of textures

        switch (reader.TokenType)
        {
            case JsonToken.String:
                // A single string is wrapped as a one-element list, so later code can always take
                // the first item.
                return new List<BedrockTexture>(new BedrockTexture[]
                    { new() { Path = (string)reader.Value } });
            case JsonToken.StartArray:
                // Each element goes through the serializer and so through the single-texture
                // converter. This lets an array mix strings and objects such as
                // {"path":"p","tint_color":"c"}.
                return JArray.Load(reader)
                    .Select(i => i.ToObject<BedrockTexture>(serializer))
                    .ToList();
        }

        reader.Skip();
        return null;
    }
}

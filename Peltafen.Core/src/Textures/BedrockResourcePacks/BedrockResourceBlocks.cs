/*
 * Models one blocks.json entry with per-face texture ids and reads its textures value. That value
 * may be a single string for every face or an object that names faces. Side and All are write-only
 * shorthands that fan out to the individual faces.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Peltafen.Core.Textures.BedrockResourcePacks;

public class BedrockResourceBlock
{
    public BedrockResourceBlockTextures Textures { get; set; }
}


public class BedrockResourceBlockTextures
{
    public string Down { get; set; }
    public string Up { get; set; }
    public string North { get; set; }
    public string South { get; set; }
    public string East { get; set; }
    public string West { get; set; }

    public string Side
    {
        set { East = West = North = South = value; }
    }

    /// <summary>
    /// When populated from JSON, keys apply in document order. So {"all":"a","up":"b"} leaves up as
    /// b and the other faces as a, while the reverse key order gives a everywhere.
    /// </summary>
    public string All
    {
        set { Side = Up = Down = value; }
    }
}

public class BedrockResourceBlockTexturesConverter : JsonConverter<BedrockResourceBlockTextures>
{
    public override void WriteJson(JsonWriter writer, BedrockResourceBlockTextures value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override BedrockResourceBlockTextures ReadJson(JsonReader reader, Type objectType,
        BedrockResourceBlockTextures existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // if reader is a string value then use it for all faces
        // else populate an instance of BedrockResourceBlockTextures

        switch (reader.TokenType)
        {
            case JsonToken.String:
                // A bare string such as "stone" sets all six faces to that id.
                return new BedrockResourceBlockTextures{All=(string)reader.Value};
            case JsonToken.StartObject:
                {
                        
                    BedrockResourceBlockTextures tex = new();
                    // Populate applies the serializer's snake-case settings, so keys like up or
                    // side map onto the properties.
                    serializer.Populate(reader, tex);
                    return tex;
                }
        }

        // Any other token, null included, is skipped and the block gets no textures.
        reader.Skip();
        return null;
    }
}

/*
 * Reads one texture entry, given either as a bare path string or as an object filled property by
 * property. Writing throws.
 */
using Newtonsoft.Json;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockTextureConverter : JsonConverter<BedrockTexture>
{
    public override void WriteJson(JsonWriter writer, BedrockTexture? value, JsonSerializer serializer) =>
        throw new NotSupportedException();

#pragma warning disable CS8632
    public override BedrockTexture? ReadJson(JsonReader reader, Type objectType, BedrockTexture? existingValue, bool hasExistingValue, JsonSerializer serializer)
#pragma warning restore CS8632
    {
        if (reader.TokenType == JsonToken.String)
        {
            // A string becomes a texture with only Path set, and both colors left null.
            var value = (string)reader.Value!;
            return new()
            {
                Path = value
            };
        }

        if (reader.TokenType == JsonToken.StartObject)
        {
            BedrockTexture result = new();
            serializer.Populate(reader, result);
            return result;
        }

        // Any other token is skipped so the reader moves past the whole value, and null is
        // returned.
        reader.Skip();
        return null;
    }
}

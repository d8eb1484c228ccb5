/*
 * Reads a texture list that JSON may give as a single path string or as an array. A string becomes
 * a one-element list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockTexturesConverter : JsonConverter<List<BedrockTexture>>
{
    public override void WriteJson(JsonWriter writer, List<BedrockTexture>? value, JsonSerializer serializer) =>
        throw new NotSupportedException();

#pragma warning disable CS8632
    public override List<BedrockTexture>? ReadJson(JsonReader reader, Type objectType, List<BedrockTexture>? existingValue, bool hasExistingValue, JsonSerializer serializer)
#pragma warning restore CS8632
    {
        if (reader.TokenType == JsonToken.String)
        {
            var value = (string)reader.Value!;
            return [new() { Path = value }];
        }

        if (reader.TokenType == JsonToken.StartArray)
        {
            // The array is loaded whole. Each element is then converted with the same serializer,
            // so converters registered on it apply to every element, whether string or object.
            var jArray = JArray.Load(reader);
            return jArray.Select(i => i.ToObject<BedrockTexture>(serializer)!)
                .ToList();
        }

        // Any other token is skipped and yields null rather than an empty list.
        reader.Skip();
        return null;
    }
}

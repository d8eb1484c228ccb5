/*
 * Reads block textures from JSON in one of two shapes: a bare string that applies to every face,
 * or an object whose properties are filled into a new instance. Writing is not supported.
 */
using Newtonsoft.Json;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockResourceBlockTexturesConverter : JsonConverter<BedrockResourceBlockTextures>
{
    public override void WriteJson(JsonWriter writer, BedrockResourceBlockTextures? value, JsonSerializer serializer) => 
        throw new NotSupportedException();
#pragma warning disable CS8632
    public override BedrockResourceBlockTextures? ReadJson(JsonReader reader, Type objectType, BedrockResourceBlockTextures? existingValue, bool hasExistingValue, JsonSerializer serializer)
#pragma warning restore CS8632
    {
        // A plain string such as "stone" sets Up, Down and the four sides to that same name.
        if (reader.TokenType == JsonToken.String)
        {
            var value = (string)reader.Value!;
            return new()
            {
                All = value
            };
        }
        else if (reader.TokenType == JsonToken.StartObject)
        {
            BedrockResourceBlockTextures result = new();
            serializer.Populate(reader, result);
            return result;
        }
        else
        {
            // Any other token, such as null or an array, is skipped whole so the reader ends up
            // past the value, and the result is null.
            reader.Skip();
            return null;
        }
    }
}

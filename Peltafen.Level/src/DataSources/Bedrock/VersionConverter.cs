/*
 * Newtonsoft.Json converter that reads a version as a dot-joined string, accepting null, a plain
 * string, a bracketed list written inside a string, or a JSON array of strings.
 */
using Newtonsoft.Json;

namespace Peltafen.Level.DataSources.Bedrock;

public class VersionConverter : JsonConverter<string?>
{
    public override string? ReadJson(JsonReader reader, Type objectType, string? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        switch (reader.TokenType)
        {
            case JsonToken.Null:
                return null;
            case JsonToken.String:
            {
                var value = ((string) reader.Value!).Trim();
                // The string "[1, 20, 3]" becomes "1.20.3" and "[]" becomes an empty string; any
                // other string is returned trimmed.
                return ResolveArrayAsString(value);
            }
            case JsonToken.StartArray:
            {
                var array = serializer.Deserialize<string[]>(reader)!;
                return string.Join(".", array);
            }
            default:
                // Number tokens and all other token types reach this branch and fail.
                throw new JsonSerializationException("Invalid version value: " + reader.TokenType);
        }
    }

    private string ResolveArrayAsString(string value)
    {
        if (value.Length == 0) return value;
        if (value[0] == '[' && value[^1] == ']')
        {
            var innerString = value[1..^1].Trim();
            if (innerString.Length == 0) return string.Empty;
            return string.Join(".", innerString.Split(',').Select(x => x.Trim()));
        }

        return value;
    }

    public override void WriteJson(JsonWriter writer, string? value, JsonSerializer serializer)
    {
        // Writes the joined string back as it is, so a version that was read from an array is
        // written out as a string.
        writer.WriteValue(value);
    }
}

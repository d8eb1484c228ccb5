/*
 * Gives pack types a shared snake_case JSON contract resolver and a helper that turns manifest
 * JSON text into a Manifest.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public abstract class BedrockPackBase
{
    protected static readonly IContractResolver ContractResolver = new DefaultContractResolver
    {
        NamingStrategy = new SnakeCaseNamingStrategy()
    };

    public static Manifest LoadManifestFromJson(string json)
    {
        using JsonTextReader r = new JsonTextReader(new StringReader(json));
        // Lets the reader accept several JSON values in a row; Deserialize consumes only the
        // first.
        r.SupportMultipleContent = true;
        JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = ContractResolver
        };
        var ser = JsonSerializer.Create(settings);
        // A null result, such as a bare JSON null, becomes InvalidDataException.
        return ser.Deserialize<Manifest>(r) ?? throw new InvalidDataException("Error deserializing manifest from json");
    }
}

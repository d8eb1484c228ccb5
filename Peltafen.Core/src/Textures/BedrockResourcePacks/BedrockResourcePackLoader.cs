/*
 * Parses the JSON of a Bedrock resource pack into typed objects: block definitions, the pack
 * manifest and the texture atlas. Each method builds its own Newtonsoft.Json settings, adds the
 * custom converters that object type needs, and deserializes the string in one pass. The methods
 * share no state and can be called in any order.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace Peltafen.Core.Textures.BedrockResourcePacks;

public static class BedrockResourcePackLoader
{
   
    public static Dictionary<string, BedrockResourceBlock> LoadBlocks(string json)
    {
        var obj = JObject.Parse(json);
        
        // The version sits beside the block entries at the top level, so leaving it in would make
        // it be read as one more block.
        obj.Remove("format_version");

        // Both flags false keep dictionary keys such as block names exactly as written, and only
        // member names map from snake case.
        var ser = JsonSerializer.Create(new JsonSerializerSettings
        {
            // All blocks json's are snake case
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy(false, false)
            },
            Converters = new[] { new BedrockResourceBlockTexturesConverter() }
        });
        
        
        return obj.ToObject<Dictionary<string,BedrockResourceBlock>>(ser);
        
        
    }

    public static Manifest LoadManifest(string json)
    {
        // Errors on members other than "type" stay unhandled and still throw from
        // DeserializeObject.
        var jsonSerializerSettings = new JsonSerializerSettings
        {
            // All manifest json's are snake case
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy(false, false)
            },
            // A module type other than resources or data (script, client_data, skin_pack, ...) is left null
            Error = (_, e) => e.ErrorContext.Handled = e.ErrorContext.Member is "type"
        };

        return JsonConvert.DeserializeObject<Manifest>(json, jsonSerializerSettings);
    }

    public static BedrockTextureAtlas LoadTextureAtlas(string json)
    {
        var settings = new JsonSerializerSettings
        {
            // All texture atlas json's are snake case
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy(false, false)
            },
            Converters = new JsonConverter[] { new BedrockTextureConverter(), new BedrockTexturesConverter() }
        };

        return JsonConvert.DeserializeObject<BedrockTextureAtlas>(json, settings);
    }
}

using System.Text.Json.Serialization;

namespace Peltafen.Project;

/// <summary>One entry of config/bedrockmapping.json: a Bedrock block (state) and the Java block state drawn for it.</summary>
public class BedrockToJavaMapping
{
    /// <summary>"minecraft:stone" or, to match only some states, "minecraft:stone[stone_type=granite]".</summary>
    [JsonPropertyName("bedrock")]
    public required string Bedrock { get; init; }

    /// <summary>"minecraft:granite" or "minecraft:oak_log[axis=y]".</summary>
    [JsonPropertyName("java")]
    public required string Java { get; init; }
}

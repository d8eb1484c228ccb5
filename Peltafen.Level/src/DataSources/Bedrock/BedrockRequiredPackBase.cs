/*
 * JSON shape of a required pack: its id, and its version read through VersionConverter.
 */
using Newtonsoft.Json;

namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockRequiredPackBase {
    [JsonProperty("pack_id")]
    public required string PackId { get; set; }

    [JsonProperty("version")]
    [JsonConverter(typeof(VersionConverter))]
    public required string Version { get; set; }
}

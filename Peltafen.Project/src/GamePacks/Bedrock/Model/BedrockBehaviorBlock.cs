/*
 * Pairs a block's description with its components; both must be set when the object is created.
 */
namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockBehaviorBlock
{
    public required BlockDescription Description { get; set; }

    public required BlockComponents Components { get; set; }
}

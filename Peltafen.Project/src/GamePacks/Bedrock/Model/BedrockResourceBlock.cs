/*
 * Holds a block's optional texture settings; Textures stays null when none are set.
 */
namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockResourceBlock
{
    public BedrockResourceBlockTextures? Textures { get; set; }
}

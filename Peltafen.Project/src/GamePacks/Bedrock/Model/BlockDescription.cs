/*
 * Carries a block's identifier, which must be set at construction because it is required.
 */
namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BlockDescription
{
    public required string Identifier { get; set; }
}

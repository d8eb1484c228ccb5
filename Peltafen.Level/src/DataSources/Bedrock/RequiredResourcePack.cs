/*
 * Resource-pack variant of the Bedrock required-pack base that adds no members.
 */
namespace Peltafen.Level.DataSources.Bedrock;

public class RequiredResourcePack : BedrockRequiredPackBase
{
}

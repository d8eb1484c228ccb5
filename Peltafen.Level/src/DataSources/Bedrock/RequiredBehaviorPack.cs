/*
 * Behavior-pack variant of the Bedrock required-pack base that adds no members.
 */
namespace Peltafen.Level.DataSources.Bedrock;

public class RequiredBehaviorPack : BedrockRequiredPackBase
{
}

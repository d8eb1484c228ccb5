/*
 * Converts a Bedrock block state index to a Java block state number.
 */
namespace Peltafen.Project;

public interface IBedrockToJavaBlockStateMapper
{
    int GetJavaBlockState(int bedrockBlockStateIndex);
}

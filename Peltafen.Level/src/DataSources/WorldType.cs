/*
 * Kinds of world source: Java, Bedrock or Hytale, with Java as zero.
 */
namespace Peltafen.Level.DataSources;

public enum WorldType
{
    Java = 0,
    Bedrock = 1,
    Hytale = 2,
}

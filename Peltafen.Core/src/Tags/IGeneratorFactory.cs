/*
 * Creates the generation task that GeneratorEntry starts for a parameter.
 */
namespace Peltafen.Core.Tags;

public interface IGeneratorFactory
{
    Task CreateGeneratorTask(int param);
}

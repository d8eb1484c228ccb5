/*
 * Contract with a pair of calls that add and remove a consumer of the implementing object.
 */
namespace Peltafen.Core.Processing;

public interface IHaveConsumers
{
    void AddConsumer();

    void RemoveConsumer();
}

using System.Threading.Tasks;
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

public interface IBlockStateShadowMapProvider
{
	/// <summary>
	/// Prepares the model, params and quads sources, in that order.
	/// </summary>
	Task EnsureSourcesGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	/// <summary>
	/// Generates the shadow maps themselves for the given block states.
	/// </summary>
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStates);

	/// <summary>
	/// One <see cref="BlockModelShadowMap"/> per model variant of
	/// <paramref name="blockStateId"/>.
	/// </summary>
	BlockModelShadowMap[] GetItem(int blockStateId);
}

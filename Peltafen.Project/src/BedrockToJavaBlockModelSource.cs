/*
 * Serves block models for Bedrock block states by translating each state id through the mapper and
 * asking the Java model provider for the result. EnsureGeneratedAsync maps the whole batch first,
 * so the Java provider only ever sees Java ids.
 */
using Peltafen.Common;
using Peltafen.Core.Isometric;
using Peltafen.Project.RenderImageProvider;

namespace Peltafen.Project;

/// <summary>Block models of a Bedrock world taken from the Java models of the mapped Java block states.</summary>
public class BedrockToJavaBlockModelSource : IBlockStateModelProvider
{
    private readonly BlockStateModelProvider _javaModelSource;
    private readonly IBedrockToJavaBlockStateMapper _mapper;

    public BedrockToJavaBlockModelSource(BlockStateModelProvider javaModelSource, IBedrockToJavaBlockStateMapper mapper)
    {
        _javaModelSource = javaModelSource;
        _mapper = mapper;
    }

    public Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds)
    {
        var javaIds = new int[blockStateIds.Length];
        for (var i = 0; i < javaIds.Length; i++)
            javaIds[i] = _mapper.GetJavaBlockState(blockStateIds.Span[i]);
        return _javaModelSource.EnsureGeneratedAsync(javaIds);
    }

    public IRefC<RandomVariants<BlockStateModel>> GetItem(int blockStateId) => _javaModelSource.GetItem(_mapper.GetJavaBlockState(blockStateId))!;

    /// <summary>
    /// Disposing this source also disposes the wrapped Java provider.
    /// </summary>
    public void Dispose() => _javaModelSource.Dispose();
}

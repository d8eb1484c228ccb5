/*
 * Defines a named tag with a target expression, and a cache that works out once per block which
 * registered tags match that block. Each block's list is built by testing every registered tag's
 * target through the resolver. EnsureGenerated must finish for a block before GetTags is called
 * for it, because GetTags indexes the dictionary directly.
 */
using System.Collections.Concurrent;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.Resolver;
using Peltafen.Level.Abstractions.Tags;

namespace Peltafen.Level.Registry.Tags;
public class BlockTag : IBlockTag
{
    public BlockTag(string name, string target)
    {
        // Only the name is trimmed; the target is kept as given, for the resolver to tokenize.
        Name = name.Trim();
        Target = target;
    }

    public string Name { get; }
    public string Target { get; }
}


public class BlockTagAssociations : IBlockTagAssociations

{
    private readonly ConcurrentDictionary<IBlock, List<IBlockTag>> _blockTags = new();
    private readonly ConcurrentDictionary<IBlock, Lazy<Task>> _generators = new();
    public BlockTagAssociations(IBlockTagRegistry blockTagRegistry, IBlockResolver blockResolver)
    {
        BlockTagRegistry = blockTagRegistry;
        BlockResolver = blockResolver;
    }

    public IBlockResolver BlockResolver { get; }
    public IBlockTagRegistry BlockTagRegistry { get; }

    public IReadOnlyList<IBlockTag> GetTags(IBlock block)
        => _blockTags[block];

    public async Task EnsureGenerated(ReadOnlyMemory<IBlock> blocks)
    {
        List<Task>? tasks = null;
        for (var i = 0; i < blocks.Length; i++)
        {
            var block = blocks.Span[i];
            if (!_generators.TryGetValue(block, out var lazyTask))
                lazyTask = _generators.GetOrAdd(block, b => new Lazy<Task>(() => Task.Run(() =>
                {
                    _blockTags.TryAdd(b, BlockTagsFactory(b));
                })));

            // Finished tasks are not collected, so the method returns without awaiting when every
            // block is already done.
            if (!lazyTask.Value.IsCompleted)
            {
                tasks ??= new List<Task>();
                tasks.Add(lazyTask.Value);
            }
        }
        if (tasks is not null)
            await Task.WhenAll(tasks).ConfigureAwait(false);

    }

    /// <summary>
    /// Associations are switched off here so matching evaluates tag targets directly instead of
    /// reading the cache that is still being built.
    /// </summary>
    private List<IBlockTag> BlockTagsFactory(IBlock block) =>
        BlockTagRegistry.GetTags().Where(tag => BlockResolver.IsTargetMatchBlock(tag.Target, block, false)).ToList();
}

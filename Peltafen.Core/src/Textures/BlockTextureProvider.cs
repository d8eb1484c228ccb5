/*
 * Resolves block states to sized texture sets in two phases. EnsureGenerated loads textures for
 * the given block states and adds them to sprite sheets; GetBlockTexture later reads the result
 * without waiting. Candidate names come from the block style's TextureName, resolved against the
 * block's own name, and the first one the texture source has is used. Loads are shared per texture
 * name, so block states with the same texture share one sprite set.
 */
using System.Collections.Concurrent;
using Nito.AsyncEx;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain;
using Peltafen.Level;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Textures;

public class BlockTextureProvider : IBlockTextureProvider
{
    /// <summary>
    /// Holds one lazy load per resolved texture name. Awaiting the stored instance starts it once,
    /// and later callers get the same result.
    /// </summary>
    private readonly ConcurrentDictionary<string, AsyncLazy<IMultiTexture?>> _textures = new();
    /// <summary>
    /// Holds the result per block state; a null value records that the chosen texture failed to
    /// load.
    /// </summary>
    private readonly ConcurrentDictionary<int, IMultiTexture?> _blockStateTextures = new();
    
    private readonly ITextureSource _source;
    private IBlockRegistry _blockRegistry;
    private readonly TextureSprites _textureSprites = new();

    public BlockTextureProvider(ITextureSource source, ITerrainRendererBlockStyleProvider blockStyleProvider, IBlockRegistry blockRegistry)
    {
        BlockStyleProvider = blockStyleProvider;
        this._blockRegistry = blockRegistry;
        _source = source;
    }

    public ITerrainRendererBlockStyleProvider BlockStyleProvider { get; }


    public async Task EnsureGenerated(ReadOnlyMemory<int> blockStates)
    {

        // Ensure textures for all passed blockstates have been generated
        for (int i = 0; i < blockStates.Span.Length; i++)
        {
            var blockState = blockStates.Span[i];

            // States already mapped are skipped. States with no style or no available texture are
            // never added, so later calls check them again.
            if(_blockStateTextures.ContainsKey(blockState)) continue;
        
            var style = BlockStyleProvider.GetOvergroundStyle(blockState);

            if (style?.TextureName == null)
            {
                continue;
            }
            
            // The projection is lazy, so candidates are resolved and checked in order only until
            // HasTexture first returns true.
            var textureNames = style.TextureName.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => GetTextureName(_blockRegistry.GetBlockState(blockState).Block, x));
                
            // Find first texture that has a definition and exists
            var textureName = textureNames.FirstOrDefault(_source.HasTexture);
            
            if(textureName == null)continue;
            
        
            // GetOrAdd may build an AsyncLazy that loses the race. Only the stored one is awaited,
            // so the image is loaded once per texture name.
            var multiTexture = await _textures.GetOrAdd(textureName, new AsyncLazy<IMultiTexture?>(async () =>
            {
                // The image reference is disposed after AddAsync has drawn scaled copies of it
                // onto the sprite sheets.
                using var img = await _source.GetTextureImage(textureName).ConfigureAwait(false);

                if (img == null)
                {
                    return null;
                }

                return await _textureSprites.AddAsync(img.Value.Item).ConfigureAwait(false);

            })).ConfigureAwait(false);

            _blockStateTextures.TryAdd(blockState, multiTexture);
        }
    }
    
    string GetTextureName(IBlock block, string textureExpression)
    {
        NamespaceParser.GetNameAndNamespace(textureExpression, out var nameSpace, out var name);
        
        if (nameSpace == "*" || string.IsNullOrWhiteSpace(nameSpace))
        {
            // Use the namespace from the block
            
            nameSpace = NamespaceParser.GetNamespace(((IHaveName)block).Name);
        }
        
        // For a block named demo:oak_log and the expression *:*_top, both stars take the block's
        // parts, giving demo:oak_log_top.
        name = nameSpace + ":" + name.Replace("*", NamespaceParser.GetName(((IHaveName)block).Name));
        
        return name;
    }

    public IMultiTexture? GetBlockTexture(int blockState, int? biome)
    {
        // States that were never generated, or that had no usable texture, give null.
        if (!_blockStateTextures.TryGetValue(blockState, out var texture))
        {
            return null;
        }

        return texture;
    }


}

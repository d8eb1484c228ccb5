/*
 * Interns block names, property names and block states so each distinct key maps to one shared
 * instance with a stable, sequential index. Blocks and states are reachable two ways: a dictionary
 * keyed by UTF-8 name bytes for lookup by name, and a ConcurrentGrowArray for lookup by index.
 * Creation runs under a lock after a lock-free read, and BlockAdded or BlockStateAdded fire on a
 * thread-pool task afterwards. The constructor registers the world type's air, water and lava
 * states up front, so Air receives block index 0 and state index 0.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Text;

using Microsoft.Extensions.Primitives;

using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;

using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.Registry.Blocks
{
    public class BlockRegistry : IBlockRegistry
    {
        /// <summary>
        /// Keyed by the UTF-8 bytes of the full block name. Each value is a Block whose Index is
        /// its slot in _blocksByIndex.
        /// </summary>
        private readonly ConcurrentDictionary<BlockKey, IBlock> _blocks;
        private readonly ConcurrentDictionary<ReadOnlyMemory<byte>, BlockProperty> _properties;
        private readonly Signal<IBlock> _blockAdded = new();
        private readonly Signal<IBlockState> _blockStateAdded = new();
        private readonly object _blockIndexLock = new();
        private readonly object _blockStateIndexLock = new();
        private readonly ConcurrentGrowArray<IBlock> _blocksByIndex = new();
        private readonly ConcurrentGrowArray<IBlockState> _blockStatesByIndex = new();

        public BlockRegistry(WorldType worldType)
        {
            _blocks = new ConcurrentDictionary<BlockKey, IBlock>();
            // ByteMemoryComparer makes keys compare by byte content, so separately encoded copies
            // of the same property name find the same entry.
            _properties = new ConcurrentDictionary<ReadOnlyMemory<byte>, BlockProperty>(ByteMemoryComparer.Default);

            // Registered first, so it gets block index 0 and state index 0. Hytale worlds use the
            // name "Empty".
            Air = GetOrAddEmptyBlockState(worldType == WorldType.Hytale ? "Empty" : "minecraft:air");

            // Only Java worlds get a cave air state; for the other types CaveAir is null.
            CaveAir = worldType == WorldType.Java
                ? GetOrAddEmptyBlockState("minecraft:cave_air")
                : null;

            // Java trace: after air (block 0) and cave air (block 1), water becomes block 2 with
            // state 2, and lava later becomes block 3. An undefined worldType throws here, after
            // Air and CaveAir are already registered.
            Water = worldType switch
            {
                WorldType.Bedrock => GetBedrockWater(),
                WorldType.Java => GetJavaWater(0),
                WorldType.Hytale => GetHytaleWater(),
                _ => throw new ArgumentOutOfRangeException(nameof(worldType), worldType, null)
            };

            // For Bedrock this calls GetBedrockWater again with the same property and value as
            // Water; LavaTopmost repeats GetBedrockLava in the same way.
            WaterTopmost = worldType switch
            {
                WorldType.Bedrock => GetBedrockWater(),
                WorldType.Java => GetJavaWater(1),
                WorldType.Hytale => null,
                _ => throw new ArgumentOutOfRangeException(nameof(worldType), worldType, null)
            };

            // Hytale worlds get no lava states, so Lava and LavaTopmost stay null.
            Lava = worldType switch
            {
                WorldType.Bedrock => GetBedrockLava(),
                WorldType.Java => GetJavaLava(0),
                WorldType.Hytale => null,
                _ => throw new ArgumentOutOfRangeException(nameof(worldType), worldType, null)
            };

            LavaTopmost = worldType switch
            {
                WorldType.Bedrock => GetBedrockLava(),
                WorldType.Java => GetJavaLava(1),
                WorldType.Hytale => null,
                _ => throw new ArgumentOutOfRangeException(nameof(worldType), worldType, null)
            };

            BlockAdded = _blockAdded.AsObservable();
            BlockStateAdded = _blockStateAdded.AsObservable();
        }

        public IBlockState Air { get; }
        public IBlockState CaveAir { get; }
        public IBlockState Water { get; }
        public IBlockState WaterTopmost { get; }
        public IBlockState Lava { get; }
        public IBlockState LavaTopmost { get; }

        public IObservable<IBlockState> BlockStateAdded { get; }
        public IObservable<IBlock> BlockAdded { get; }

        public IBlock? FindBlock(string? blockName)
        {
            // Null, empty or whitespace names return null without encoding anything. FindBlock
            // never adds a block.
            return string.IsNullOrWhiteSpace(blockName)
                ? null
                : FindBlock(new BlockKey(Encoding.UTF8.GetBytes(blockName)));
        }

        public IBlock? FindBlock(BlockKey blockKey)
        {
            return _blocks.TryGetValue(blockKey, out IBlock? block)
                ? block
                : null;
        }

        public BlockProperty? FindBlockProperty(StringSegment blockPropertyName)
        {
            return FindBlockProperty(Encoding.UTF8.GetBytes(blockPropertyName.Buffer, blockPropertyName.Offset, blockPropertyName.Length));
        }

        public BlockProperty? FindBlockProperty(ReadOnlyMemory<byte> blockPropertyKey)
        {
            return _properties.TryGetValue(blockPropertyKey, out BlockProperty? property)
                ? property
                : null;
        }

        public int GetBlockIndexFromState(int blockStateIndex)
        {
            // Resolves the state by its index, then returns the index of the block that state
            // belongs to.
            IBlockState blockState = GetBlockState(blockStateIndex);
            return blockState.Block.Index;
        }

        public ICollection<BlockProperty> GetBlockProperties()
        {
            // ConcurrentDictionary.Values returns a snapshot copy, so properties or blocks added
            // later do not appear in it.
            return _properties.Values;
        }

        public ICollection<IBlock> GetBlocks()
        {
            return _blocks.Values;
        }

        public int GetMaxBlockIndex()
        {
            // Count includes only finished adds. Since the constructor always adds Air, the result
            // is at least 0.
            return _blocksByIndex.Count - 1;
        }

        public int GetMaxBlockStateIndex()
        {
            return _blockStatesByIndex.Count - 1;
        }

        public IBlock GetBlock(int blockIndex)
        {
            return _blocksByIndex.GetItem(blockIndex);
        }

        public IBlockState GetBlockState(int blockStateIndex)
        {
            return _blockStatesByIndex.GetItem(blockStateIndex);
        }

        public IBlock GetOrAddBlock(StringSegment blockName)
        {
            return GetOrAddBlock(new BlockKey(Encoding.UTF8.GetBytes(blockName.Buffer, blockName.Offset, blockName.Length)));
        }

        public IBlock GetOrAddBlock(BlockKey blockKey)
        {
            // Try fast path first (no lock)
            if (_blocks.TryGetValue(blockKey, out IBlock? block)) return block;

            bool created = false;
            // The lookup is repeated inside the lock because another thread may create the same
            // block between the lock-free check and taking the lock. Without the recheck, one name
            // could end up with two blocks and two indexes.
            lock (_blockIndexLock)
            {
                if (!_blocks.TryGetValue(blockKey, out block))
                {
                    // The Index of a block will never change because the index of a block is declared
                    // once at the time this block is created. No block will be renamed after creation.

                    block = new Block(blockKey.ToString());

                    // Index is set before the block is published in _blocks, so any thread that
                    // finds it there sees its final index.
                    int index = _blocksByIndex.AddItem(block);
                    ((Block)block).Index = index;

                    _blocks.TryAdd(blockKey.Clone(), block);
                    created = true;
                }
            }

            // Raised outside the lock, so listeners never run while _blockIndexLock is held.
            if (created) OnBlockAdded(block);
            return block;
        }

        public BlockProperty GetOrAddBlockProperty(StringSegment blockPropertyName)
        {
            return GetOrAddBlockProperty(Encoding.UTF8.GetBytes(blockPropertyName.Buffer, blockPropertyName.Offset,
                blockPropertyName.Length));
        }

        public BlockProperty GetOrAddBlockProperty(ReadOnlyMemory<byte> blockPropertyKey)
        {
            // No lock is taken. Racing callers may each build a BlockProperty, but GetOrAdd keeps
            // only the first one stored, so every caller gets the same instance.
            if (_properties.TryGetValue(blockPropertyKey, out BlockProperty? property)) return property;

            BlockProperty tempProperty = new BlockProperty(blockPropertyKey);
            // ToArray copies the key bytes, so the stored key does not depend on memory the caller
            // may reuse.
            return _properties.GetOrAdd(blockPropertyKey.ToArray(), tempProperty);
        }

        public IBlockState GetOrAddBlockState(BlockKey blockKey, ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> properties)
        {
            // Ensures the block exists first. The cast holds because GetOrAddBlock only ever
            // creates Block instances.
            Block block = (Block)GetOrAddBlock(blockKey);

            if (block.TryGetBlockState(properties, out IBlockState? blockState)) return blockState;

            bool added = false;
            // Uses its own lock, separate from the block lock. The block's states are rechecked
            // inside it for the same reason as in GetOrAddBlock.
            lock (_blockStateIndexLock)
            {
                if (!block.TryGetBlockState(properties, out blockState))
                {
                    blockState = new BlockState(block, properties);
                    // State indexes come from one registry-wide counter shared by all blocks, so
                    // states of different blocks are numbered in creation order.
                    int stateIndex = _blockStatesByIndex.AddItem(blockState);
                    ((BlockState)blockState).Index = stateIndex;

                    // Attached to the block only after Index is set, so later lookups through the
                    // block return a state with its final index.
                    block.AddBlockState(properties, blockState);
                    added = true;
                }
            }

            if (added) OnBlockStateAdded(blockState);
            return blockState;
        }

        public IBlockState GetOrAddEmptyBlockState(StringSegment blockName)
        {
            BlockKey blockKey =
                new BlockKey(Encoding.UTF8.GetBytes(blockName.Buffer, blockName.Offset, blockName.Length));
            // An empty property list yields the block's plain state; "minecraft:air" here has no
            // properties.
            return GetOrAddBlockState(blockKey, Array.Empty<KeyValuePair<BlockProperty, BlockPropertyValue>>());
        }

        private IBlockState GetBedrockWater()
        {
            BlockKey blockKey = new BlockKey(Encoding.UTF8.GetBytes("minecraft:water"));

            BlockProperty property = GetOrAddBlockProperty("liquid_depth");
            // Bedrock stores liquid_depth as a little-endian Int tag, and four zero bytes give a
            // depth of 0. Water and lava share this one interned property.
            BlockPropertyValue value = property.GetOrAddValue(new byte[4], TagType.Int, BinaryNbtFormat.Little);

            return GetOrAddBlockState(blockKey,
                new[]
                {
                    new KeyValuePair<BlockProperty, BlockPropertyValue>(property, value)
                });
        }

        private IBlockState GetBedrockLava()
        {
            BlockKey blockKey = new BlockKey(Encoding.UTF8.GetBytes("minecraft:lava"));

            BlockProperty property = GetOrAddBlockProperty("liquid_depth");
            BlockPropertyValue value = property.GetOrAddValue(new byte[4], TagType.Int, BinaryNbtFormat.Little);

            return GetOrAddBlockState(blockKey,
                new[]
                {
                    new KeyValuePair<BlockProperty, BlockPropertyValue>(property, value)
                });
        }

        private IBlockState GetJavaWater(int level)
        {
            BlockKey blockKey = new BlockKey("minecraft:water"u8.ToArray());

            BlockProperty property = GetOrAddBlockProperty("level");
            // Java stores level as a String tag formatted with the invariant culture, so level 1
            // becomes the UTF-8 bytes of "1".
            BlockPropertyValue value = property.GetOrAddValue(
                Encoding.UTF8.GetBytes(level.ToString(CultureInfo.InvariantCulture)), TagType.String,
                BinaryNbtFormat.Big);

            return GetOrAddBlockState(blockKey,
                new[]
                {
                    new KeyValuePair<BlockProperty, BlockPropertyValue>(property, value)
                });
        }

        private IBlockState GetJavaLava(int level)
        {
            BlockKey blockKey = new BlockKey("minecraft:lava"u8.ToArray());

            BlockProperty property = GetOrAddBlockProperty("level");
            BlockPropertyValue value = property.GetOrAddValue(
                Encoding.UTF8.GetBytes(level.ToString(CultureInfo.InvariantCulture)), TagType.String,
                BinaryNbtFormat.Big);

            return GetOrAddBlockState(blockKey,
                new[]
                {
                    new KeyValuePair<BlockProperty, BlockPropertyValue>(property, value)
                });
        }

        /// <summary>
        /// Hytale water is the property-less state of Water_Source.
        /// </summary>
        private IBlockState GetHytaleWater()
        {
            BlockKey blockKey = new BlockKey("Water_Source"u8.ToArray());

            return GetOrAddBlockState(blockKey,
                Array.Empty<KeyValuePair<BlockProperty, BlockPropertyValue>>());
        }

        private void OnBlockAdded(IBlock block)
        {
            // Signal nobody is listening synchronous. If anybody is listening then
            // the original caller will be blocked until the listeners are finished.

            // Therefor there is no synchronous possibility to alter the _blocks collection
            // while some other thread is enumerating the collection.
            Task.Run(() =>
            {
                _blockAdded.OnNext(block);
            });
        }

        private void OnBlockStateAdded(IBlockState blockState)
        {
            // see OnBlockAdded
            Task.Run(() =>
            {
                _blockStateAdded.OnNext(blockState);
            });
        }
    }
}

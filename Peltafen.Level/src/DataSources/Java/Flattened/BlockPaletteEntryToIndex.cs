using System.Buffers;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java.Flattened;

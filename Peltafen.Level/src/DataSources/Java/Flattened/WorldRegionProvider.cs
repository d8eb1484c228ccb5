using CommunityToolkit.HighPerformance.Buffers;
using Nito.AsyncEx;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java.Flattened;

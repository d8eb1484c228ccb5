using CommunityToolkit.HighPerformance.Helpers;
using Peltafen.Geometry;
using Peltafen.Minecraft.BitPacked;

namespace Peltafen.Level.DataSources.Java.Flattened.PayloadState;

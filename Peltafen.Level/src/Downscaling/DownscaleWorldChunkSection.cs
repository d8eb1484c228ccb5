using System.Buffers;
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.DataSources.Java.Flattened.Utils;
using Peltafen.Minecraft.BitPacked;
using Peltafen.Minecraft.Services;

namespace Peltafen.Level.Downscaling;

using static DownscaleUtil;

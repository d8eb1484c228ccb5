using System.Buffers;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;
using CommunityToolkit.HighPerformance.Helpers;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.Downscaling;
using Peltafen.Level.Abstractions.Logging;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.Downscaling.MemoryOwners;
using Peltafen.Level.Registry.Biomes;

namespace Peltafen.Level.Downscaling;

using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;
using CommunityToolkit.HighPerformance.Helpers;
using Peltafen.Geometry;
using Peltafen.Level.Registry.Biomes;

namespace Peltafen.Level.DataSources.Java.Flattened;

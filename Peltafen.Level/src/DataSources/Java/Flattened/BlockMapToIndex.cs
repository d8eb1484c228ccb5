using System.Buffers;
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Geometry;

namespace Peltafen.Level.DataSources.Java.Flattened;

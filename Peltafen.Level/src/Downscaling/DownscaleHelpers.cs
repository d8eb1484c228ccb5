using System.Buffers;
using CommunityToolkit.HighPerformance.Helpers;
using Peltafen.Geometry;

namespace Peltafen.Level.Downscaling;

using System.Buffers;

namespace Peltafen.Level.Downscaling.MemoryOwners;

using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Abstractions.EntityRegistry;
using Peltafen.Level.Registry.Biomes;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Level.Registry.EntityRegistry;

using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry.Mapping;

using System.Buffers;
using System.Runtime.CompilerServices;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.ColorIndexRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Serialization;

namespace Peltafen.Level.DataSources.Java.Flattened;

using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Abstractions.EntityRegistry;
using Peltafen.Level.Abstractions.Logging;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Minecraft.Nbt.Util;

namespace Peltafen.Level.DataSources.Log;

using System.Threading.Channels;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt.Serialization;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Minecraft.Serialization;

namespace Peltafen.Level.DataSources.Java.Flattened;

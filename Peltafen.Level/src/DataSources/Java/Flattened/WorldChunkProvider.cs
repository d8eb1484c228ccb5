using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt.Serialization;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Minecraft.Serialization;
using Peltafen.Minecraft.Services;

namespace Peltafen.Level.DataSources.Java.Flattened;

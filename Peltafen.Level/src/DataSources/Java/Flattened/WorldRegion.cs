using System.Runtime.CompilerServices;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java.Flattened.Helpers;
using Peltafen.Minecraft.Nbt.Serialization;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java.Flattened;

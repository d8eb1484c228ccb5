using System.Buffers.Binary;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Peltafen.Geometry;
using Peltafen.Minecraft.BitPacked;
using Peltafen.Minecraft.Nbt.Naming;
using Peltafen.Minecraft.Nbt.Reflection;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java.Flattened;

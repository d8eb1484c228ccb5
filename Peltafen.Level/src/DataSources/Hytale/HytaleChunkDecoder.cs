using System.Buffers;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.DataSources.Java.Flattened.PayloadState;
using Peltafen.Level.DataSources.Java.Flattened.Utils;
using Peltafen.Minecraft.BitPacked;

namespace Peltafen.Level.DataSources.Hytale;

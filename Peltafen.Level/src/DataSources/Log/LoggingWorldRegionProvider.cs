using CommunityToolkit.HighPerformance.Helpers;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Abstractions.Logging;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Minecraft.Nbt.Util;

namespace Peltafen.Level.DataSources.Log;

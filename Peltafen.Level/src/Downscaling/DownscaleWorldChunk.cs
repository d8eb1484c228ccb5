using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java.Flattened.Utils;

namespace Peltafen.Level.Downscaling;

using static DownscaleUtil;

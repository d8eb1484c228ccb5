using Peltafen.Geometry;

namespace Peltafen.Level.DataSources.Java.Flattened;

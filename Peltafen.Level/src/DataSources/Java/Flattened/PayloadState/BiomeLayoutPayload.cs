using System.Buffers;

namespace Peltafen.Level.DataSources.Java.Flattened.PayloadState;

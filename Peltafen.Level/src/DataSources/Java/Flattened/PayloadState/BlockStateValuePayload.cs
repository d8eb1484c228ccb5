namespace Peltafen.Level.DataSources.Java.Flattened.PayloadState;

namespace Peltafen.Level.Container;

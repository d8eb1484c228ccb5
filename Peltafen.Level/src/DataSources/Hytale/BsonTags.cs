using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Hytale;

/*
 * Object-pool policy that creates new NBT stream parsers and closes each returned one, always
 * keeping it for reuse.
 */
using Microsoft.Extensions.ObjectPool;
using Peltafen.Minecraft.Nbt;

namespace Peltafen.Level.DataSources.Java
{
    public class NbtStreamParserPolicy : PooledObjectPolicy<NbtStreamParser>
    {
        public override NbtStreamParser Create()
        {
            return new NbtStreamParser();
        }

        public override bool Return(NbtStreamParser obj)
        {
            obj.Close();
            return true;
        }
    }
}

/*
 * BSON binary subtype codes as byte values, with 128 marking the start of user-defined subtypes.
 */
namespace Peltafen.Level.DataSources.Hytale;

public enum BsonBinarySubtype : byte
{
    Generic = 0,
    Function = 1,
    BinaryOld = 2,
    UuidOld = 3,
    Uuid = 4,
    Md5 = 5,
    EncryptedBson = 6,
    Column = 7,
    Sensitive = 8,
    Vector = 9,
    UserDefined = 128,
}

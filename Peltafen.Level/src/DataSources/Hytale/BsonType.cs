/*
 * BSON element type codes as bytes; MinKey and MaxKey hold 255 and 127, and codes 12 to 15 have no
 * member.
 */
namespace Peltafen.Level.DataSources.Hytale;

public enum BsonType : byte
{
    EndOfDocument = 0,
    Double = 1,
    String = 2,
    Document = 3,
    Array = 4,
    Binary = 5,
    Undefined = 6,
    ObjectId = 7,
    Boolean = 8,
    DateTime = 9,
    Null = 10,
    Regex = 11,
    Int32 = 16,
    Timestamp = 17,
    Int64 = 18,
    Decimal128 = 19,
    MinKey = 255,
    MaxKey = 127,
}

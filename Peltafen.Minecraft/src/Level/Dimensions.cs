using System.Globalization;

namespace Peltafen.Minecraft.Level;

/// <summary>
/// Routines to work with dimension ids, numbers and names
/// </summary>
public static class Dimensions
{
    public const string Overworld = "minecraft:overworld";
    public const string Nether = "minecraft:the_nether";
    public const string End = "minecraft:the_end";

    /// <summary>
    /// Convert dimension number to a string id. 
    /// </summary>
    /// <param name="dimension"></param>
    /// <returns></returns>
    public static string NumberToId(int dimension)
    {
        // Legacy Java numbers: 0 overworld, 1 End, -1 Nether. Others become invariant decimal
        // text, such as "7", which IdToBedrockNumber can parse back.
        switch(dimension)
        {
            case 0:
                return Overworld;
            case 1:
                return End;
            case -1:
                return Nether;
            default:
                return dimension.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Convert a dimension id to a bedrock dimension number
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static int IdToBedrockNumber(string id)
    {
        // Bedrock numbers the Nether 1 and the End 2, unlike Java. Any other id must be integer
        // text, or int.Parse throws.
        switch(id)
        {
            case Overworld:
                return 0;
            case End:
                return 2;
            case Nether:
                return 1;
            default:
                return int.Parse(id, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Get a display name of the dimension id
    /// </summary>
    /// <param name="dimensionId"></param>
    /// <returns></returns>
    public static string GetDisplayName(string dimensionId)
    {
        // Unknown ids are shown as they are.
        switch(dimensionId)
        {
            case Nether:
                return "(Nether)";
            case Overworld:
                return "(Overworld)";
            case End:
                return "(End)";
            default:
                return dimensionId;
        }
    }

    /// <summary>
    /// Parse free text as a dimension Id
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static string Parse(string text)
    {
        // Null or blank input means the overworld.
        if(string.IsNullOrWhiteSpace(text))
            return Overworld;

        // Legacy int dimension number
        if(int.TryParse(text, out var dimensionNumber))
            return NumberToId(dimensionNumber);

        // Short names match in any case; anything else, including namespaced ids, is returned
        // unchanged.
        if(text.Equals("nether", StringComparison.InvariantCultureIgnoreCase))
            return Nether;

        if(text.Equals("end", StringComparison.InvariantCultureIgnoreCase))
            return End;

        if(text.Equals("overworld", StringComparison.InvariantCultureIgnoreCase))
            return Overworld;

        return text;
    }
}

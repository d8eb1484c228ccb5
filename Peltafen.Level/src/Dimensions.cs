/*
 * Maps dimension identifiers between namespaced string ids, the Java numbering (0, -1, 1), the
 * Bedrock numbering (0, 1, 2) and loose user text. Unknown numbers become their invariant decimal
 * text, so IdToBedrockNumber reads back what BedrockNumberToId wrote: 5 gives "5", which gives 5
 * again.
 */
using System.Globalization;

namespace Peltafen.Level;

public static class Dimensions
{
    public const string Overworld = "minecraft:overworld";
    public const string Nether = "minecraft:the_nether";
    public const string End = "minecraft:the_end";

    public static string GetDisplayName(string dimensionId)
    {
        return dimensionId switch
        {
            Nether => "(Nether)",
            Overworld => "(Overworld)",
            End => "(End)",
            _ => dimensionId,
        };
    }

    public static int IdToBedrockNumber(string id)
    {
        return id switch
        {
            Overworld => 0,
            Nether => 1,
            End => 2,
            _ => int.Parse(id, CultureInfo.InvariantCulture),
        };
    }

    public static string JavaNumberToId(int dimension)
    {
        return dimension switch
        {
            0 => Overworld,
            -1 => Nether,
            1 => End,
            _ => dimension.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string BedrockNumberToId(int dimension)
    {
        return dimension switch
        {
            0 => Overworld,
            1 => Nether,
            2 => End,
            _ => dimension.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Numbers follow the Java scheme, so "-1" gives the nether and "2" gives "2". The names
        // below are matched case-insensitively, and any other text is returned unchanged.
        if (int.TryParse(text, out int v))
        {
            return JavaNumberToId(v);
        }

        if (text.Equals("nether", StringComparison.OrdinalIgnoreCase))
        {
            return Nether;
        }

        if (text.Equals("end", StringComparison.OrdinalIgnoreCase))
        {
            return End;
        }

        if (text.Equals("overworld", StringComparison.OrdinalIgnoreCase))
        {
            return Overworld;
        }

        return text;
    }
}

/*
 * Holds one texture name per block face. The write-only Side and All setters copy a single value
 * onto several faces at once.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BedrockResourceBlockTextures
{
    public string? Down { get; set; }
    public string? Up { get; set; }
    public string? North { get; set; }
    public string? South { get; set; }
    public string? East { get; set; }
    public string? West { get; set; }

    public string Side
    {
        set
        {
            East = value;
            West = value;
            North = value;
            South = value;
        }
    }

    /// <summary>
    /// All goes through Side, so one string fills all six faces. It has no getter, so callers read
    /// the individual faces.
    /// </summary>
    public string All
    {
        set
        {
            Side = value;
            Up = value;
            Down = value;
        }
    }
}

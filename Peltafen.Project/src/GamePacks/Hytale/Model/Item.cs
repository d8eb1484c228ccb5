/*
 * One Hytale item definition. Its null fields are inherited from the item named by Parent.
 */
namespace Peltafen.Project.GamePacks.Hytale.Model;

public class Item
{
    public string Set { get; set; }
    public string Parent { get; set; }
    public string Icon { get; set; }
    public BlockType BlockType { get; set; }
    public string[] Categories { get; set; }
    public string SubCategory { get; set; }
}

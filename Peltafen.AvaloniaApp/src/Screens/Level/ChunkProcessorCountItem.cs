namespace Peltafen.AvaloniaApp.Screens.Level;

// A choice of how many processors read chunks; Value null: all of them.
public record ChunkProcessorCountItem(string Title, int? Value)
{
    /// <summary>
    /// The title is also what a list or combo box shows for this item.
    /// </summary>
    public override string ToString() => Title;
}

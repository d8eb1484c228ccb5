namespace Peltafen.AvaloniaControls.Map.Model;

/// <summary>A pool of writeable bitmaps handed to image tile layers (no caller uses its members yet).</summary>
public interface IWriteableBitmapPool
{
}

/*
 * Code-behind that only loads the entity location view's markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Layers;

public partial class EntityLocationView : UserControl
{
    public EntityLocationView()
    {
        InitializeComponent(true);
    }
}

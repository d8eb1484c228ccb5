/*
 * Holds a background layer's two reactive display settings: a checkerboard flag that the
 * constructor switches on, and a light/dark background style.
 */
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaControls.Map.Model;

public partial class BackgroundLayer : Layer
{
    public BackgroundLayer(string id) : base(id)
    {
        UseCheckerboard = true;
    }

    [Reactive]
    public partial bool UseCheckerboard { get; set; }

    [Reactive]
    public partial LightDarkStyle BackgroundStyle { get; set; }
}

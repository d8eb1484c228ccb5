/*
 * A layer whose only state is a reactive LightDarkStyle Style property.
 */
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaControls.Map.Model;

public partial class RulerLayer : Layer
{
    public RulerLayer(string id) : base(id)
    {
    }

    [Reactive] public partial LightDarkStyle Style { get; set; }
}

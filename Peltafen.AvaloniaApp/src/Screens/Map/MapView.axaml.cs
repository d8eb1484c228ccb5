using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaApp.Controls;

namespace Peltafen.AvaloniaApp.Screens.Map;

public class MapView : UserControl
{
    private PeltafenMapControl _map;

    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal StackPanel TopLeftToolbarPanel;

    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal Button ShowHideMarkersButton;

    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal Button ShadowsButton;

    private MultipleDisposable _disposables = new();

    public MapView()
    {
        InitializeComponent();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);

        _disposables.Dispose();
        _map = null;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        _map = this.FindLogicalDescendantOfType<PeltafenMapControl>();
    }

    public void FocusMap()
    {
        if (_map is { Focusable: true })
        {
            _map.Focus();
        }
    }

    [ExcludeFromCodeCoverage]
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
        TopLeftToolbarPanel = this.FindNameScope()?.Find<StackPanel>("TopLeftToolbarPanel");
        ShowHideMarkersButton = this.FindNameScope()?.Find<Button>("ShowHideMarkersButton");
        ShadowsButton = this.FindNameScope()?.Find<Button>("ShadowsButton");
    }

    private void ShadowFlyoutClick(object sender, RoutedEventArgs e)
    {
        ShadowsButton.Flyout?.Hide();
    }
}

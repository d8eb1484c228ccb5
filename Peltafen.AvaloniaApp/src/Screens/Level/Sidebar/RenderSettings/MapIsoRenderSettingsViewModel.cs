/*
 * Presents a workspace map's isometric render settings to a sidebar view and keeps them in sync
 * with that map. Angle and projection are read and written straight through eight boolean options,
 * where each pairs one of four angles with either isometric or cabinet projection. The lighting
 * and zoom values are copied into local reactive properties by subscriptions, which also fall back
 * to the map's default settings. WorkspaceMap must be assigned before any getter runs or
 * initialization subscribes, since every getter dereferences it. Subscriptions start in
 * OnInitializedAsync and end when the screen closes.
 */
using Caliburn.Micro;
using DynamicModel.Idm;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;

public partial class MapIsoRenderSettingsViewModel : Screen
{
    /// <summary>
    /// Collects every subscription made in OnInitializedAsync so that all of them are disposed
    /// together.
    /// </summary>
    private readonly MultipleDisposable _disposables = new();

    public MapIsoRenderSettingsViewModel(IFactory factory)
    {
        Factory = factory;

        DisplayName = "Isometric";
        Title = "BoxIcons.RegularCog";
    }

    [Reactive]
    public partial string Title { get; set; }

    [Reactive]
    public partial WorkspaceMap WorkspaceMap { get; set; }

    public IFactory Factory { get; }

    /// <summary>
    /// A null CabinetProjection counts as isometric.
    /// </summary>
    public bool IsCabinet => WorkspaceMap.Settings.IsometricSettings.CabinetProjection ?? false;

    public double NorthAngle
    {
        get
        {
            // A null ViewAngle is treated as 0.
            int angle = WorkspaceMap.Settings.IsometricSettings.ViewAngle ?? 0;

            // To normalize clockwise angle to counter-clockwise
            // For isometric we have adjustment of 45 degrees, for cabinet it is 90 degrees.
            if (!IsCabinet)
                angle = -angle + 45;
            else
                angle = -angle + 90;

            // The C# remainder keeps the sign, so the result can be negative. For example,
            // isometric at 90 gives -90 + 45 = -45, and cabinet at 270 gives -270 + 90 = -180.
            return angle % 360;
        }
    }

    /// <summary>
    /// The setter ignores the assigned value, so assigning false also selects this option. This
    /// getter treats a null angle as 0, while the 90, 180 and 270 getters compare the nullable
    /// directly and return false for null.
    /// </summary>
    public bool ViewAngle0
    {
        get => !IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle.GetValueOrDefault() == 0;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 0;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = false;
        }
    }

    public bool ViewAngle90
    {
        get => !IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle == 90;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 90;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = false;
        }
    }

    public bool ViewAngle180
    {
        get => !IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle == 180;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 180;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = false;
        }
    }

    public bool ViewAngle270
    {
        get => !IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle == 270;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 270;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = false;
        }
    }


    /// <summary>
    /// The cabinet group mirrors the isometric group but matches only when CabinetProjection is
    /// true. A null angle again matches 0 here.
    /// </summary>
    public bool ViewAngleCabinet0
    {
        get => IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle.GetValueOrDefault() == 0;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 0;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = true;
        }
    }

    public bool ViewAngleCabinet90
    {
        get => IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle == 90;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 90;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = true;
        }
    }

    public bool ViewAngleCabinet180
    {
        get => IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle == 180;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 180;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = true;
        }
    }

    public bool ViewAngleCabinet270
    {
        get => IsCabinet && WorkspaceMap.Settings.IsometricSettings.ViewAngle == 270;
        set
        {
            WorkspaceMap.Settings.IsometricSettings.ViewAngle = 270;
            WorkspaceMap.Settings.IsometricSettings.CabinetProjection = true;
        }
    }

    /// <summary>
    /// OnInitializedAsync fills these four from the map settings. Assigning them does not write
    /// anything back to the settings.
    /// </summary>
    [Reactive]
    public partial int MinZoomLevel { get; set; }

    [Reactive]
    public partial bool UsingShadows { get; set; }

    [Reactive]
    public partial bool UsingAmbientOcclusion { get; set; }

    [Reactive]
    public partial bool UsingTopEdgeLightening { get; set; }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        await base.OnDeactivateAsync(close, cancellationToken);

        // Subscriptions survive a deactivation that is not a close, so a hidden but open screen
        // keeps following the map.
        if (close)
        {
            _disposables.Dispose();
        }
    }

    protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
    {
        await base.OnInitializedAsync(cancellationToken);

        // ViewAngle, CabinetProjection
        this
            .WhenAnyValue(
                x => x.WorkspaceMap.Settings.IsometricSettings.ViewAngle,
                x => x.WorkspaceMap.Settings.IsometricSettings.CabinetProjection
            )
            .SubscribePrimitives(v =>
            {
                // The option, IsCabinet and NorthAngle getters compute from the settings and raise
                // no notifications of their own. This subscription announces all of them whenever
                // the angle or projection changes, so bindings read them again.
                this.RaisePropertyChanged(nameof(ViewAngle0));
                this.RaisePropertyChanged(nameof(ViewAngle90));
                this.RaisePropertyChanged(nameof(ViewAngle180));
                this.RaisePropertyChanged(nameof(ViewAngle270));

                this.RaisePropertyChanged(nameof(ViewAngleCabinet0));
                this.RaisePropertyChanged(nameof(ViewAngleCabinet90));
                this.RaisePropertyChanged(nameof(ViewAngleCabinet180));
                this.RaisePropertyChanged(nameof(ViewAngleCabinet270));

                this.RaisePropertyChanged(nameof(IsCabinet));
                this.RaisePropertyChanged(nameof(NorthAngle));
            })
            .DisposeWith(_disposables);

        // MinZoomLevel
        this
            .WhenAnyValue(
                x => x.WorkspaceMap.Settings.IsometricSettings.MinZoomLevel
            )
            .SubscribePrimitives(v =>
            {
                // Falls back from the map value to the default setting, then to 2. For example, a
                // null map value with a default of 4 gives 4. Only the map's own value is
                // observed, so a change to the default alone does not re-run this.
                MinZoomLevel = v ?? WorkspaceMap.DefaultSettings.IsometricSettings.MinZoomLevel ?? 2;
            })
            .DisposeWith(_disposables);

        // UsingShadows
        this
            .WhenAnyValue(
                x => x.WorkspaceMap.Settings.IsometricSettings.UseShadows,
                x => x.WorkspaceMap.DefaultSettings.IsometricSettings.UseShadows
            )
            .SubscribePrimitives(v =>
            {
                // A map value wins even when it is false. For example, map false with default true
                // gives false, and both null gives false.
                UsingShadows = v.Property1 ?? v.Property2 ?? false;
            })
            .DisposeWith(_disposables);

        // UsingAmbientOcclusion
        this
            .WhenAnyValue(
                x => x.WorkspaceMap.Settings.IsometricSettings.UseAmbientOcclusion,
                x => x.WorkspaceMap.DefaultSettings.IsometricSettings.UseAmbientOcclusion
            )
            .SubscribePrimitives(v =>
            {
                // Resolves with the same precedence as shadows: the map value, then the default,
                // then false.
                UsingAmbientOcclusion = v.Property1 ?? v.Property2 ?? false;
            })
            .DisposeWith(_disposables);

        // UsingTopEdgeLightening
        this
            .WhenAnyValue(
                x => x.WorkspaceMap.Settings.IsometricSettings.UseTopEdgeLight,
                x => x.WorkspaceMap.DefaultSettings.IsometricSettings.UseTopEdgeLight
            )
            .SubscribePrimitives(v =>
            {
                // Resolves with the same precedence: the map value, then the default, then false.
                UsingTopEdgeLightening = v.Property1 ?? v.Property2 ?? false;
            })
            .DisposeWith(_disposables);
    }
}

/*
 * Backs a sidebar panel that edits a map's 2D render settings (coloring, heightmap gradients,
 * water heightmap mode and shadow mode) and shows color-strip previews of the gradients in use.
 * OnInitializedAsync wires ReactiveUI subscriptions in both directions: changes in
 * WorkspaceMap.Settings.RendererSettings recompute the preview bitmaps and four exclusive shadow
 * flags, and selecting a flag writes the matching shadow settings back. Preview bitmaps come from
 * GetGradientBitmap or GetHeightmapColorsBitmap, which repeat one row of per-altitude colors. The
 * two load commands read a gradient from a user-picked JSON file and store it in the settings,
 * where the subscriptions pick it up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Caliburn.Micro;
using CommunityToolkit.HighPerformance;
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Core;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Project;
using Screen = Caliburn.Micro.Screen;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings
{
    public partial class Map2DRenderSettingsViewModel : Screen
    {
        /// <summary>
        /// Owns every subscription and both commands created in OnInitializedAsync; it is disposed
        /// only when the screen closes, so a deactivation without close keeps them all alive.
        /// </summary>
        private readonly MultipleDisposable _disposables = new MultipleDisposable();

        public Map2DRenderSettingsViewModel(IFactory factory)
        {
            Factory = factory;
            // DisplayName carries the visible text, while Title is set to an icon key rather than
            // a caption.
            DisplayName = "2D";
            Title = "BoxIcons.RegularCog";
        }

        /// <summary>
        /// The leading null entry lets a picker choose "not set", so the map falls back to its
        /// default settings instead of an explicit mode.
        /// </summary>
        public ColoringMode?[] ColoringModes { get; } =
            new ColoringMode?[] { null }.Concat(Enum.GetValues<ColoringMode>().Cast<ColoringMode?>()).ToArray();

        public WaterHeightmapMode?[] WaterHeightmapModes { get; } =
            new WaterHeightmapMode?[] { null }.Concat(Enum.GetValues<WaterHeightmapMode>().Cast<WaterHeightmapMode?>()).ToArray();

        [Reactive]
        public partial bool IsHeightmapSettingsVisible { get; private set; }

        [Reactive]
        public partial ReactiveCommand<RxVoid, RxVoid> LoadHeightmapCommand { get; private set; }

        [Reactive]
        public partial ReactiveCommand<RxVoid, RxVoid> LoadWaterHeightmapCommand { get; private set; }

        [Reactive]
        public partial string Title { get; set; }

        [Reactive]
        public partial WorkspaceMap WorkspaceMap { get; set; }

        public IFactory Factory { get; }

        [Reactive]
        public partial Bitmap HeightmapColorsBitmap { get; set; }

        [Reactive]
        public partial Bitmap WaterHeightmapColorsBitmap { get; set; }

        /// <summary>
        /// The four default altitudes read the map's world dimension and fall back to 0 while no
        /// WorkspaceMap is assigned.
        /// </summary>
        public int DefaultAltitudeMin => WorkspaceMap?.WorkspaceDimension.WorldDimension.MinY ?? 0;

        public int DefaultAltitudeMax => WorkspaceMap?.WorkspaceDimension.WorldDimension.MaxY ?? 0;

        public int DefaultAltitudeSea => WorkspaceMap?.WorkspaceDimension.WorldDimension.SeaY ?? 0;

        public int DefaultAltitudeMountain => WorkspaceMap?.WorkspaceDimension.WorldDimension.MountainY ?? 0;

        /// <summary>
        /// NoShadow, HeightmapShadow, BlockmapShadow and BlockmapOpacityShadow act as a radio
        /// group: they are recomputed together from Shadows and ShadowMode, so at most one is true
        /// at a time.
        /// </summary>
        [Reactive]
        public partial bool NoShadow { get; set; }

        [Reactive]
        public partial bool HeightmapShadow { get; set; }

        [Reactive]
        public partial bool BlockmapShadow { get; set; }

        [Reactive]
        public partial bool BlockmapOpacityShadow { get; set; }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            if (close)
            {
                _disposables.Dispose();
            }
        }

        /// <summary>
        /// Subscriptions are created once here, not in the constructor, and all are tied to
        /// _disposables.
        /// </summary>
        protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializedAsync(cancellationToken);

            this.WhenAnyValue(
                    x => x.WorkspaceMap.Settings.RendererSettings.Shadows,
                    x => x.WorkspaceMap.Settings.RendererSettings.ShadowMode)
                .SubscribePrimitives(tuple =>
                {
                    // Each value falls back from the map setting to the map's defaults and then to
                    // a fixed value, so an unset configuration shows as shadows off, with Blockmap
                    // as the mode.
                    var shadows = tuple.Property1 ?? WorkspaceMap.DefaultSettings.RendererSettings.Shadows ?? false;
                    var shadowMode = tuple.Property2 ?? WorkspaceMap.DefaultSettings.RendererSettings.ShadowMode ?? ShadowMode.Blockmap;
                    NoShadow = !shadows;
                    HeightmapShadow = shadows && shadowMode == ShadowMode.Heightmap;
                    BlockmapShadow = shadows && shadowMode == ShadowMode.Blockmap;
                    BlockmapOpacityShadow = shadows && shadowMode == ShadowMode.BlockmapWithOpacity;
                })
                .DisposeWith(_disposables);

            // Unlike the other subscriptions, a null coloring mode is not looked up in the
            // defaults; GetValueOrDefault turns it into the enum's default value.
            this.WhenAnyValue(x => x.WorkspaceMap.Settings.RendererSettings.ColoringMode)
                .Select(c => c.GetValueOrDefault() == ColoringMode.Heightmap)
                .SubscribePrimitives(v => IsHeightmapSettingsVisible = v)
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.WorkspaceMap.Settings.RendererSettings.HeightmapGradient)
                .SubscribePrimitives(gradient =>
                {
                    // When neither the map nor its defaults define a gradient, the built-in
                    // heightmap colors are drawn; both paths produce a strip 16 pixels tall.
                    gradient ??= WorkspaceMap.DefaultSettings.RendererSettings.HeightmapGradient;
                    HeightmapColorsBitmap = gradient == null
                        ? GetHeightmapColorsBitmap(TerrainRendererOptions.Default.HeightmapColors, 16)
                        : GetGradientBitmap(gradient, 16);
                })
                .DisposeWith(_disposables);

            this.WhenAnyValue(
                    x => x.WorkspaceMap.Settings.RendererSettings.WaterHeightmapMode,
                    x => x.WorkspaceMap.Settings.RendererSettings.HeightmapGradient,
                    x => x.WorkspaceMap.Settings.RendererSettings.WaterHeightmapGradient,
                    x => x.WorkspaceMap.Settings.RendererSettings.WaterDepthmapGradient)
                .SubscribePrimitives(x =>
                {
                    // Which gradient is previewed depends on the mode: Same reuses the terrain
                    // gradient, Heightmap and Depthmap use their own, each falling back to the
                    // defaults; a mode outside these three reaches the throwing arm.
                    var mode = x.Property1 ?? WorkspaceMap.DefaultSettings.RendererSettings.WaterHeightmapMode;
                    var gradient = mode switch
                    {
                        WaterHeightmapMode.Same => x.Property2 ?? WorkspaceMap.DefaultSettings.RendererSettings.HeightmapGradient,
                        WaterHeightmapMode.Heightmap => x.Property3 ?? WorkspaceMap.DefaultSettings.RendererSettings.WaterHeightmapGradient,
                        WaterHeightmapMode.Depthmap => x.Property4 ?? WorkspaceMap.DefaultSettings.RendererSettings.WaterDepthmapGradient,
                        _ => throw new ArgumentOutOfRangeException()
                    };

                    // With no gradient the built-in palette matches the mode, and the discard arm
                    // covers Heightmap.
                    WaterHeightmapColorsBitmap = gradient == null
                        ? GetHeightmapColorsBitmap(mode switch
                        {
                            WaterHeightmapMode.Same => TerrainRendererOptions.Default.HeightmapColors,
                            WaterHeightmapMode.Depthmap => TerrainRendererOptions.Default.WaterDepthmapColors,
                            _ => TerrainRendererOptions.Default.WaterHeightmapColors
                        }, 16)
                        : GetGradientBitmap(gradient, 16);
                })
                .DisposeWith(_disposables);

            // The four flag handlers act only on a flag becoming true; flags turning false are
            // ignored, so only the newly selected option writes to the settings, and that write
            // feeds back through the first subscription to clear the others.
            this.WhenAnyValue(x => x.NoShadow)
                .SubscribePrimitives(v =>
                {
                    if (v && WorkspaceMap != null)
                    {
                        // A null Shadows counts as off here and is left null, and an already false
                        // value is not rewritten.
                        if (WorkspaceMap.Settings.RendererSettings.Shadows.GetValueOrDefault())
                        {
                            WorkspaceMap.Settings.RendererSettings.Shadows = false;
                        }
                    }
                })
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.HeightmapShadow)
                .SubscribePrimitives(v =>
                {
                    if (v && WorkspaceMap != null)
                    {
                        // ShadowMode is set before Shadows is enabled, so by the time shadows turn
                        // on the mode is already the chosen one.
                        WorkspaceMap.Settings.RendererSettings.ShadowMode = ShadowMode.Heightmap;
                        WorkspaceMap.Settings.RendererSettings.Shadows = true;
                    }
                })
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.BlockmapShadow)
                .SubscribePrimitives(v =>
                {
                    if (v && WorkspaceMap != null)
                    {
                        WorkspaceMap.Settings.RendererSettings.ShadowMode = ShadowMode.Blockmap;
                        WorkspaceMap.Settings.RendererSettings.Shadows = true;
                    }
                })
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.BlockmapOpacityShadow)
                .SubscribePrimitives(v =>
                {
                    if (v && WorkspaceMap != null)
                    {
                        WorkspaceMap.Settings.RendererSettings.ShadowMode = ShadowMode.BlockmapWithOpacity;
                        WorkspaceMap.Settings.RendererSettings.Shadows = true;
                    }
                })
                .DisposeWith(_disposables);

            LoadHeightmapCommand = ReactiveCommand.CreateFromTask(LoadHeightmapAsync)
                .DisposeWith(_disposables);

            // Loading a water gradient is only enabled in Heightmap or Depthmap mode; in Same mode
            // the water preview reuses the terrain gradient, which has no separate file.
            LoadWaterHeightmapCommand = ReactiveCommand.CreateFromTask(
                    LoadWaterHeightmapAsync,
                    this.WhenAnyValue(x => x.WorkspaceMap.Settings.RendererSettings.WaterHeightmapMode)
                        .Select(m => m is WaterHeightmapMode.Heightmap or WaterHeightmapMode.Depthmap))
                .DisposeWith(_disposables);
        }

        private Bitmap GetGradientBitmap(IStylesheetGradient gradient, int height)
        {
            // Converts the gradient into per-altitude colors using the map engine's style
            // generator, so WorkspaceMap must be set when this runs.
            var heightmapColors = RendererSettingsExtensions.GenerateHeightmapColors(gradient, WorkspaceMap.MapEngine.StyleGenerator);
            return GetHeightmapColorsBitmap(heightmapColors, height);
        }

        private Bitmap GetHeightmapColorsBitmap(HeightmapColors heightmapColors, int height)
        {
            // One pixel per altitude, both ends included: for MinY -64 and MaxY 319 the width is
            // 384.
            var width = heightmapColors.MaxY - heightmapColors.MinY + 1;
            var rgba32S = new Rgba32[width * height];
            for (var i = 0; i < height; i++)
            {
                // Every row gets the same color map copied to its start offset i * width, so the
                // bitmap is a horizontal strip with identical rows.
                heightmapColors.ColorMap.AsSpan().CopyTo(rgba32S.AsSpan(i * width));
            }

            // Rgba32 is four bytes, so the row stride is width * 4 bytes; the pixels are declared
            // opaque at 96 DPI.
            return BitmapExtensions.CreateBitmap(
                PixelFormat.Rgba8888,
                AlphaFormat.Opaque,
                rgba32S.AsMemory().AsBytes(),
                new PixelSize(width, height),
                new Vector(96d, 96d),
                width * 4);
        }

        /// <summary>
        /// Quietly does nothing when there is no map, no top-level window, or the user cancels the
        /// picker.
        /// </summary>
        private async Task LoadHeightmapAsync()
        {
            if (WorkspaceMap == null) return;

            // The picker is attached to the shell window's top level, since a view model has no
            // visual of its own.
            var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
            if (topLevel == null) return;

            var storageProvider = topLevel.StorageProvider;
            // The dialog starts in the heightmaps library folder next to the executable and offers
            // a JSON filter plus an all-files fallback.
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load heightmap gradient",
                SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(
                    Path.Combine(AppContext.BaseDirectory, "library", "heightmaps")),
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("JSON files") { Patterns = new[] { "*.json" } },
                    FilePickerFileTypes.All
                }.ToList()
            });
            // Only the first selected file is read.
            var file = files.FirstOrDefault();
            if (file == null) return;

            // Disposing the reader also closes the stream opened from the picked file.
            using var reader = new StreamReader(await file.OpenReadAsync());
            var gradientText = await reader.ReadToEndAsync();
            var gradient = Factory.DeserializeFromJson<IStylesheetGradient>(gradientText);
            // Assigning the gradient is the whole effect; the HeightmapGradient subscriptions
            // observe this property and redraw the terrain preview and, in Same mode, the water
            // preview.
            WorkspaceMap.Settings.RendererSettings.HeightmapGradient = gradient;
        }

        private async Task LoadWaterHeightmapAsync()
        {
            if (WorkspaceMap == null) return;

            // The mode is read once before the picker opens, so the title, start folder and target
            // property agree even if the mode changes while the dialog is open; a null mode counts
            // as the enum's default value.
            var depthmapMode =
                WorkspaceMap.Settings.RendererSettings.WaterHeightmapMode.GetValueOrDefault() == WaterHeightmapMode.Depthmap;

            var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
            if (topLevel == null) return;

            var storageProvider = topLevel.StorageProvider;
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = depthmapMode ? "Load water depthmap gradient" : "Load water heightmap gradient",
                SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(
                    Path.Combine(AppContext.BaseDirectory, "library", depthmapMode ? "depthmaps" : "heightmaps")),
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("JSON files") { Patterns = new[] { "*.json" } },
                    FilePickerFileTypes.All
                }.ToList()
            });
            var file = files.FirstOrDefault();
            if (file == null) return;

            using var reader = new StreamReader(await file.OpenReadAsync());
            var gradientText = await reader.ReadToEndAsync();
            var gradient = Factory.DeserializeFromJson<IStylesheetGradient>(gradientText);
            // The gradient goes to the property for the mode captured above; the water
            // subscription then rebuilds the water preview bitmap.
            if (depthmapMode)
            {
                WorkspaceMap.Settings.RendererSettings.WaterDepthmapGradient = gradient;
            }
            else
            {
                WorkspaceMap.Settings.RendererSettings.WaterHeightmapGradient = gradient;
            }
        }
    }
}

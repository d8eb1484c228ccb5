using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Caliburn.Micro;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Primitives.Disposables;
using Peltafen.Level;

namespace Peltafen.AvaloniaApp.Screens.Settings;

// The Java page of the settings: the Minecraft installation and the client JAR (block models and textures) in GuiSettings.
public partial class JavaSettingsViewModel(GuiSettings guiSettings) : Screen
{
	private readonly MultipleDisposable _disposables = new();

	public GuiSettings GuiSettings { get; } = guiSettings;

	public string DefaultJavaInstallationPath { get; } = JavaInstallation.GetMinecraftPath();

	[Reactive] public partial ReactiveCommand<RxVoid, RxVoid> BrowseJavaInstallationPathCommand { get; private set; }

	[Reactive] public partial ReactiveCommand<RxVoid, RxVoid> BrowseJavaClientJarCommand { get; private set; }

	[Reactive] public partial string DefaultJavaClientJar { get; private set; }

	protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
	{
		await base.OnInitializedAsync(cancellationToken);
		BrowseJavaInstallationPathCommand = ReactiveCommand.CreateFromTask(async () =>
		{
			if (TopLevel.GetTopLevel(ShellWindowView.Instance) is { } top
			    && await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select local Minecraft installation folder" }) is [var folder]
			    && folder.TryGetLocalPath() is { } path)
				GuiSettings.JavaInstallationPath = path;
		}).DisposeWith(_disposables);
		BrowseJavaClientJarCommand = ReactiveCommand.CreateFromTask(async () =>
		{
			var options = new FilePickerOpenOptions
			{
				Title = "Select Minecraft client JAR file",
				FileTypeFilter = [new FilePickerFileType("*.jar") { Patterns = ["*.jar"] }, FilePickerFileTypes.All],
				SuggestedFileName = GuiSettings.JavaClientJar ?? DefaultJavaClientJar,
			};
			if (TopLevel.GetTopLevel(ShellWindowView.Instance) is { } top
			    && await top.StorageProvider.OpenFilePickerAsync(options) is [var file] && file.TryGetLocalPath() is { } path)
				GuiSettings.JavaClientJar = path;
		}).DisposeWith(_disposables);
		this.WhenAnyValue(x => x.GuiSettings.JavaInstallationPath)
			.SubscribePrimitives(path => DefaultJavaClientJar = EngineFiles.DefaultJavaClientJar(path))
			.DisposeWith(_disposables);
	}

	protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
	{
		await base.OnDeactivateAsync(close, cancellationToken);
		if (close)
			_disposables.Dispose();
	}
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Caliburn.Micro;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Primitives.Disposables;
using Peltafen.Common;
using Peltafen.Level;
using Serilog;

namespace Peltafen.AvaloniaApp.Screens.Settings;

public partial class JavaSettingsViewModel : Screen
{
	private MultipleDisposable _disposables = new MultipleDisposable();

	public GuiSettings GuiSettings { get; }

	public string DefaultJavaInstallationPath { get; } = JavaInstallation.GetMinecraftPath();

	[Reactive]
	public partial ReactiveCommand<RxVoid, RxVoid> BrowseJavaInstallationPathCommad { get; private set; }

	[Reactive]
	public partial ReactiveCommand<RxVoid, RxVoid> BrowseJavaClientJarCommad { get; private set; }

	[Reactive]
	public partial string DefaultJavaClientJar { get; private set; }

	public JavaSettingsViewModel(GuiSettings guiSettings)
	{
		GuiSettings = guiSettings;
	}

	protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
	{
		await base.OnInitializedAsync(cancellationToken);

		BrowseJavaInstallationPathCommad = ReactiveCommand.CreateFromTask(BrowseJavaInstallationPath).DisposeWith(_disposables);
		BrowseJavaClientJarCommad = ReactiveCommand.CreateFromTask(BrowseJavaClientJar).DisposeWith(_disposables);

		this.WhenAnyValue(x => x.GuiSettings.JavaInstallationPath)
			.SubscribePrimitives(x => RefreshDefaultJavaClientJar())
			.DisposeWith(_disposables);
	}

	// The newest installed version's client JAR under the installation path (the default one when none is set).
	private void RefreshDefaultJavaClientJar()
	{
		var versions = new InstalledJavaVersions(Log.Logger, GuiSettings.JavaInstallationPath.NullIfEmptyOrWhitespace());
		DefaultJavaClientJar = versions.LatestVersion?.MinecraftJarFileName;
	}

	private async Task BrowseJavaInstallationPath()
	{
		var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
		if (topLevel == null)
		{
			return;
		}

		var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select local Minecraft installation folder" });

		if (folders == null || folders.Count != 1)
		{
			return;
		}

		string? path = folders[0].TryGetLocalPath();
		if (path == null)
		{
			return;
		}

		GuiSettings.JavaInstallationPath = path;
	}

	private async Task BrowseJavaClientJar()
	{
		var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
		if (topLevel == null)
		{
			return;
		}

		var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Select Minecraft client JAR file",
			FileTypeFilter =
			[
				new FilePickerFileType("*.jar") { Patterns = ["*.jar"] },
				FilePickerFileTypes.All
			],
			SuggestedFileName = GuiSettings.JavaClientJar ?? DefaultJavaClientJar
		});

		if (files == null || files.Count != 1)
		{
			return;
		}

		string? path = files[0].TryGetLocalPath();
		if (path == null)
		{
			return;
		}

		GuiSettings.JavaClientJar = path;
	}

	protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
	{
		await base.OnDeactivateAsync(close, cancellationToken);

		if (close)
		{
			_disposables.Dispose();
		}
	}
}

/*
 * Backs the Hytale settings screen, letting the user pick an installation folder and an Assets.zip
 * file through Avalonia pickers and writing the chosen paths into the shared GuiSettings. The two
 * browse commands and a subscription are built in OnInitializedAsync. Each change of the
 * installation path recomputes the suggested default Assets.zip. All of these are held in one
 * disposable group, which is released when the screen closes.
 */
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

namespace Peltafen.AvaloniaApp.Screens.Settings;

public partial class HytaleSettingsViewModel : Screen
{
	/// <summary>
	/// Collects the commands and the path subscription so they can be released together on close.
	/// </summary>
	private MultipleDisposable _disposables = new MultipleDisposable();

	public GuiSettings GuiSettings { get; }

	public string DefaultHytaleInstallationPath { get; } = HytaleInstallation.GetHytalePath();

	[Reactive]
	public partial ReactiveCommand<RxVoid, RxVoid> BrowseHytaleInstallationPathCommand { get; private set; }

	[Reactive]
	public partial ReactiveCommand<RxVoid, RxVoid> BrowseHytaleAssetsZipFileCommand { get; private set; }

	[Reactive]
	public partial string DefaultHytaleAssetsZipFile { get; private set; }

	public HytaleSettingsViewModel(GuiSettings guiSettings)
	{
		GuiSettings = guiSettings;
	}

	protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
	{
		await base.OnInitializedAsync(cancellationToken);

		BrowseHytaleInstallationPathCommand = ReactiveCommand.CreateFromTask(BrowseHytaleInstallationPath).DisposeWith(_disposables);
		BrowseHytaleAssetsZipFileCommand = ReactiveCommand.CreateFromTask(BrowseHytaleAssetsZipFile).DisposeWith(_disposables);

		// WhenAnyValue also emits the current value on subscription, so the default zip is
		// computed once at startup as well as on every later path change.
		this.WhenAnyValue(x => x.GuiSettings.HytaleInstallationPath)
			.SubscribePrimitives(x =>
			{
				_ = RefreshDefaultHytaleAssetsZipFile();
			})
			.DisposeWith(_disposables);
	}

	private async Task RefreshDefaultHytaleAssetsZipFile()
	{
		// A null, empty or whitespace-only setting falls back to the detected install path, so "
		// " resolves the same as no setting.
		string installPath = GuiSettings.HytaleInstallationPath.NullIfEmptyOrWhitespace() is { } ip ? ip : HytaleInstallation.GetHytalePath();

		DefaultHytaleAssetsZipFile = HytaleInstallation.GetLatestPreReleaseAssetsZip(installPath);
	}

	private async Task BrowseHytaleInstallationPath()
	{
		var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
		if (topLevel == null)
		{
			return;
		}

		var storageProvider = topLevel.StorageProvider;

		var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select local Hytale installation folder" });

		// A cancelled picker yields no folders, and any result other than exactly one folder
		// leaves the setting untouched.
		if (folders == null ||folders.Count != 1)
		{
			return;
		}

		// Items that are not on the local file system give null here, and then the setting stays
		// as it was.
		string? path = folders[0].TryGetLocalPath();
		if (path == null)
		{
			return;
		}

		GuiSettings.HytaleInstallationPath = path;
	}

	private async Task BrowseHytaleAssetsZipFile()
	{
		var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
		if (topLevel == null)
		{
			return;
		}

		var storageProvider = topLevel.StorageProvider;

		// The suggestion uses the user's configured zip if one is set, otherwise the computed
		// default.
		var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Select Hytale Assets.zip file",
			FileTypeFilter =
			[
				new FilePickerFileType("*.zip") { Patterns = ["*.zip"] },
				FilePickerFileTypes.All
			],
			SuggestedFileName = GuiSettings.HytaleAssetsZipFile ?? DefaultHytaleAssetsZipFile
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

		GuiSettings.HytaleAssetsZipFile = path;
	}

	protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
	{
		await base.OnDeactivateAsync(close, cancellationToken);

		// Disposal happens only on a real close, so a screen that is merely deactivated keeps its
		// commands and subscription when it becomes active again.
		if (close)
		{
			_disposables.Dispose();
		}
	}
}

/*
 * Lets the user pick a Bedrock vanilla resource pack ZIP and stores its local path in the
 * GuiSettings object passed to the constructor. The browse command is created only when the screen
 * initializes, so it is null before then. It is collected in a disposable group that is disposed
 * when the screen deactivates with close set. The picker starts in the folder of the previously
 * stored pack when one is set.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Caliburn.Micro;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Peltafen.AvaloniaApp.Screens.Settings
{
    public partial class BedrockSettingsViewModel : Screen
    {
        /// <summary>
        /// Holds the browse command so it is released together with the screen on close.
        /// </summary>
        private MultipleDisposable _disposables = new();

        public BedrockSettingsViewModel(GuiSettings guiSettings)
        {
            this.GuiSettings = guiSettings;
        }

        [Reactive]
        public partial ReactiveCommand<RxVoid, RxVoid> BrowseBedrockVanillaResourcePackCommand { get; private set; }

        protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializedAsync(cancellationToken);

            // Runs after base initialization, so the property stays null until this point.
            BrowseBedrockVanillaResourcePackCommand = ReactiveCommand.CreateFromTask(BrowseBedrockVanillaResourcePack).DisposeWith(_disposables);
        }

        private async Task BrowseBedrockVanillaResourcePack()
        {
            // Without a top-level there is no storage provider, so the method quietly does
            // nothing.
            var topLevel = TopLevel.GetTopLevel(ShellWindowView.Instance);
            if (topLevel == null)
            {
                return;
            }

            var storageProvider = topLevel.StorageProvider;

            // The start folder comes from the stored path's directory, e.g. a stored
            // "C:\packs\vanilla.zip" gives "C:\packs"; with no stored path the picker uses its own
            // default.
            var options = new FilePickerOpenOptions
            {
                Title = "Select vanilla resource pack ZIP file",

                // Default to a file browsing location.
                SuggestedStartLocation = GuiSettings.BedrockVanillaResourcePack != null ? await topLevel.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(GuiSettings.BedrockVanillaResourcePack)) : null,
                FileTypeFilter = new[] { new FilePickerFileType("ZIP files") {  Patterns = new[] { "*.zip" } }, FilePickerFileTypes.All }
            };

            // Open the file picker
            var files = await storageProvider.OpenFilePickerAsync(options);

            // Anything other than exactly one chosen file, such as a cancelled dialog, leaves the
            // setting unchanged.
            if (files == null || files.Count != 1)
            {
                return;
            }

            var file = files[0];

            // Only a real file system path is stored; a file without one gives null and is
            // ignored.
            var filePath = file.TryGetLocalPath();

            if (filePath == null)
            {
                return;
            }

            GuiSettings.BedrockVanillaResourcePack = filePath;
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            // A screen that is only deactivated, not closed, keeps its working command.
            if (close)
            {
                _disposables.Dispose();
            }
        }

        public GuiSettings GuiSettings { get; }
    }
}

/*
 * Hosts a settings dialog that shows one child screen per game in a tree. Initialization creates
 * the close command and the tree entries, then watches SelectedItem so each selection builds a
 * view model and activates it. The command and subscription share one disposable group, released
 * when the screen closes.
 */
using Avalonia.Collections;
using Caliburn.Micro;
using DialogHostAvalonia;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Extensions;
using ReactiveUI.SourceGenerators;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Peltafen.AvaloniaApp.Screens.Settings
{
	public partial class GlobalSettingsViewModel : Conductor<Screen>
	{
		[Reactive]
		public partial ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; private set; }
		[Reactive]
		public partial SettingsTreeItem SelectedItem { get; set; }
		/// <summary>
		/// Disposed only when deactivation closes the screen, not when it merely deactivates.
		/// </summary>
		private MultipleDisposable _disposables = new();

		public AvaloniaList<SettingsTreeItem> TreeItems { get; } = [];

		protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
		{
			await base.OnDeactivateAsync(close, cancellationToken);
			if (close)
			{
				_disposables.Dispose();
			}
		}

		protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
		{
			await base.OnInitializedAsync(cancellationToken);
			CloseCommand = ReactiveUI.Primitives.LinqExtensions.DisposeWith(
				ReactiveCommand.CreateFromTask(async () =>
				{
					await TryCloseAsync();
					// After the conductor closes the screen, this also closes the hosting dialog
					// registered under this name.
					DialogHost.Close("GlobalSettings");
				}),
				_disposables
			);

			// Java
			TreeItems.Add(new()
			{
				Title = "Minecraft Java Edition",
				ViewModelFactory = () => IoC.Get<JavaSettingsViewModel>(),
			});
			// Bedrock
			TreeItems.Add(new()
			{
				Title = "Minecraft Bedrock Edition",
				ViewModelFactory = () => IoC.Get<BedrockSettingsViewModel>(),
			});
			// Hytale
			TreeItems.Add(new()
			{
				Title = "Hytale",
				ViewModelFactory = () => IoC.Get<HytaleSettingsViewModel>(),
			});

			this.WhenAnyValue(x => x.SelectedItem)
				.SelectLatestAsync(async i =>
				{
					// Each selection change calls the factory again, so a new view model instance
					// is built each time.
					var vm = i?.ViewModelFactory();
					await ActivateItemAsync(vm);
					return null as object;
				})
				.SubscribePrimitives()
				.DisposeWith(_disposables);

			// Set after the subscription exists so the first entry activates immediately.
			SelectedItem = TreeItems.FirstOrDefault();
		}
	}
}

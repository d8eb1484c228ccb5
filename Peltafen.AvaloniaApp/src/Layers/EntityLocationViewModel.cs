/*
 * View model for one entity marker on the map. Assigning Entity fires the WhenAnyValue
 * subscription, which recomputes Name, CustomName and IsCustomNameVisible and starts loading the
 * marker image without awaiting it. World must be set before Entity, because Name stays null while
 * World is null. ContentLocation places the marker at the entity's horizontal position.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Media;
using Caliburn.Micro;
using ReactiveUI;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Primitives;
using Peltafen.AvaloniaApp.Services;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.AvaloniaApp.Layers;

public partial class EntityLocationViewModel : ViewAware, IHaveLocation
{
	private MarkerImageProvider _markerImageProvider;

	private readonly MultipleDisposable _disposables = new();

	public EntityLocationViewModel(
		MarkerImageProvider markerImageProvider)
	{
		_markerImageProvider = markerImageProvider;

		this.WhenAnyValue(x => x.Entity)
			.SubscribePrimitives(_ =>
			{
				// Name is parsed from the entity's Id and is null when either Entity or World is
				// missing.
				Name = Entity is null || World is null
					? null
					: NamespaceParser.GetName(Entity.Id);

				CustomName = Entity?.CustomName;
				IsCustomNameVisible = CustomName is not null;

				LoadImageAsync(Entity);
			})
			.DisposeWith(_disposables);
	}

	private async Task LoadImageAsync(IWorldEntity? entity)
	{
		// The image key is "Entity:" plus the entity Id plus ".png". With no entity the image is
		// cleared.
		Image = Entity is null
			? null
			: await _markerImageProvider
				.GetImageAsync("Entity:" + Entity.Id + ".png")
				.ConfigureAwait(true);
	}

	[Reactive]
	public partial IImage? Image { get; private set; }

	[Reactive]
	public partial string? CustomName { get; private set; }

	[Reactive]
	public partial bool IsCustomNameVisible { get; private set; }

	public IWorld World { get; set; } = null!;

	[Reactive]
	public partial IWorldEntity? Entity { get; set; }

	[Reactive]
	public partial string? Name { get; private set; }

	/// <summary>
	/// Map X comes from the entity's X and map Y from its Z. With no entity or location the point
	/// is (0,0).
	/// </summary>
	public Point ContentLocation => 
		Entity?.Location is not null 
			? new Point(Entity.Location.X, Entity.Location.Z) 
			: default;
}

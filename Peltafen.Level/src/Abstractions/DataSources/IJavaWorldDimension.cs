/*
 * Java dimension that redeclares both region providers with the Java-specific provider type,
 * hiding the base members.
 */
namespace Peltafen.Level.Abstractions.DataSources;

public interface IJavaWorldDimension : IWorldDimension
{
    new IJavaRegionProvider<IWorldRegion> Regions { get; }

    new IJavaRegionProvider<IWorldEntityRegion> EntityRegions { get; }
}

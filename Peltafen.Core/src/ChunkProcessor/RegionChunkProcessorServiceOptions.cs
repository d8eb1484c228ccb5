/*
 * Options for the region chunk processor service, with an optional processor count limit.
 */
namespace Peltafen.Core.ChunkProcessor;

public class RegionChunkProcessorServiceOptions
{
    public int? MaxRegionProcessorCount { get; set; }
}

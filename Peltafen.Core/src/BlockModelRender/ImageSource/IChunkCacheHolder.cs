/*
 * Contract returned by ChunkCache.HoldChunksAsync: await PreloadAsync, then read chunks inside
 * ChunkRect with GetChunk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Core.Tags;
using Peltafen.Geometry;
using Peltafen.Level;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Abstractions.Models;
using Peltafen.Level.Abstractions.ResourceResolving;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public interface IChunkCacheHolder : IAsyncDisposable
{
	ChunkRect ChunkRect { get; }
	HashSet<ChunkPoint> ChunksToHold { get; }
	/// <summary>
	/// Returns null for positions outside ChunkRect.
	/// </summary>
	IWorldChunk? GetChunk(ChunkPoint chunkPoint);
	Task PreloadAsync(CancellationToken cancellationToken);
}

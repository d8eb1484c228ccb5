/*
 * Holds one section's block, fluid and light data as optional array segments, with palettes and
 * bit widths, and recycles instances through a shared pool. Create takes an instance from the
 * pool. If that instance was disposed, Create resets it first. Dispose acts only on its first
 * call: it passes each held segment to Return and then hands the instance back to the pool. An
 * instance must not be used after Dispose.
 */
using Microsoft.Extensions.ObjectPool;
using System.Runtime.CompilerServices;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.DataSources.Hytale;

public class HytaleSectionData : IDisposable
{
	public int Y = 0;

	public ArraySegment<byte>? BlockStates;
	public ArraySegment<int>? BlockPaletteMap;
	public ArraySegment<int>? BlockPalette;
	public ArraySegment<byte>? Fluids;
	public ArraySegment<int>? FluidPaletteMap;
	public ArraySegment<int>? FluidPalette;
	public ArraySegment<byte>? LocalLight { get; set; }

	public ArraySegment<byte>? GlobalLight { get; set; }

	public int BitsPerBlock = 0;
	public int BitsPerFluid = 0;

	#region ObjectPool

	private int _isDisposed = 0;
	/// <summary>
	/// At most 64 idle instances per processor are kept; the pool drops any returned beyond that.
	/// </summary>
	private static readonly ObjectPool<HytaleSectionData> Pool =
		new DefaultObjectPool<HytaleSectionData>(
			policy: new DefaultPooledObjectPolicy<HytaleSectionData>(),
			maximumRetained: Environment.ProcessorCount * 64
		);

	public static HytaleSectionData Create()
	{
		var hytaleSectionData = Pool.Get();

		// Instances the pool has just constructed still have the flag at 0, so they skip Recycle.
		if (hytaleSectionData._isDisposed == 1)
		{
			hytaleSectionData.Recycle();
		}

		return hytaleSectionData;
	}

	private void ReturnArrays()
	{
		if (BlockPalette is not null) BlockPalette.Value.Return();
		if (BlockPaletteMap is not null) BlockPaletteMap.Value.Return();
		if (BlockStates is not null) BlockStates.Value.Return();
		if (Fluids is not null) Fluids.Value.Return();
		if (FluidPalette is not null) FluidPalette.Value.Return();
		if (FluidPaletteMap is not null) FluidPaletteMap.Value.Return();
		if (GlobalLight is not null) GlobalLight.Value.Return();
		if (LocalLight is not null) LocalLight.Value.Return();

		// The fields are cleared after their arrays are handed back, so a later Recycle or Dispose
		// cannot return the same arrays twice.
		BlockPalette = null;
		BlockPaletteMap = null;
		BlockStates = null;
		Fluids = null;
		FluidPalette = null;
		FluidPaletteMap = null;
		GlobalLight = null;
		LocalLight = null;
	}

	public void Dispose()
	{
		// The atomic swap lets exactly one caller run the cleanup; repeated or concurrent calls
		// return at once.
		if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
			return;

		ReturnArrays();
		Pool.Return(this);
	}

	private void Recycle()
	{
		if (Interlocked.Exchange(ref _isDisposed, 0) != 1)
			throw new InvalidOperationException("Cannot recycle an object in use.");

		Y = 0;
		ReturnArrays();
	}

	#endregion
}

/*
 * A mutable value type carrying the slice generator's switches: filter enable, a Y range,
 * underground x-ray and flowing-water replacement.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public struct SliceGeneratorOptions
{
    private bool _filterEnabled;
    private short _maxY;
    private short _minY;
    private bool _useUndergroundXRay;
    private bool _replaceFlowingWater;
    /// <summary>
    /// Through this constructor the Y range spans the whole short range. A
    /// default(SliceGeneratorOptions) skips it and gets MinY = MaxY = 0.
    /// </summary>
    public SliceGeneratorOptions()
    {
        _filterEnabled = false;
        _maxY = short.MaxValue;
        _minY = short.MinValue;
        _useUndergroundXRay = false;
        _replaceFlowingWater = false;
    }

    /// <summary>
    /// Builds the copy through the constructor and sets each of the five properties again.
    /// </summary>
    public SliceGeneratorOptions Clone()
        => new()
        {
            MinY = MinY,
            MaxY = MaxY,
            IsFilterEnabled = IsFilterEnabled,
            UseUndergroundXRay = UseUndergroundXRay,
            ReplaceFlowingWater = ReplaceFlowingWater,
        };

    public bool IsFilterEnabled
    {
        // Readonly getters let the properties be read on readonly instances without the compiler
        // making a defensive copy.
        readonly get => _filterEnabled;
        set => _filterEnabled = value;
    }
    public short MaxY
    {
        readonly get => _maxY;
        set => _maxY = value;
    }
    public short MinY
    {
        readonly get => _minY;
        set => _minY = value;
    }
    public bool UseUndergroundXRay
    {
        readonly get => _useUndergroundXRay;
        set => _useUndergroundXRay = value;
    }
    public bool ReplaceFlowingWater
    {
        readonly get => _replaceFlowingWater;
        set => _replaceFlowingWater = value;
    }
}

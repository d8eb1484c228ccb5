/*
 * Maps slicer settings onto SliceGeneratorOptions. The top and bottom limits apply only when their
 * Use flag is set and a value is present. Otherwise the range is left open at short.MaxValue and
 * short.MinValue, and underground X-ray defaults to false.
 */
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Tiles.Terrain.Slice;

namespace Peltafen.Core;

public static class SlicerSettingsExtensions
{
    extension(ISlicerSettings settings)
    {
        public SliceGeneratorOptions ToSliceGeneratorOptions(bool isFilterEnabled)
        {
            // The property patterns fail on a null settings, so a null receiver yields the full
            // short range instead of throwing.
            return new SliceGeneratorOptions
                {
                    MaxY = (short)(settings is { UseTopY: true, TopY: not null }
                        ? settings.TopY.Value
                        : short.MaxValue),
                    MinY = (short)(settings is { UseBottomY: true, BottomY: not null }
                        ? settings.BottomY.Value
                        : short.MinValue),
                    UseUndergroundXRay = settings?.UseUndergroundXRay ?? false,
                    IsFilterEnabled = isFilterEnabled
                };
        }
    }
}

/*
 * Declares one style entry: a selector, overground and underground restrictions, and a color given
 * directly or by elevation and depth as strings. It also holds optional effects, a biome filter,
 * biome tint toggles and a texture tint mode.
 */
using System.Collections.Generic;
using DynamicModel.Idm;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStyle
{
    string? Selector { set; get; }
    bool IsUndergroundOnly { set; get; }
    bool IsOvergroundOnly { set; get; }
    string? Color { set; get; }
    string? ColorByElevation { set; get; }
    string? LightnessByElevation { set; get; }
    string? ColorByDepth { set; get; }
    string? LightnessByDepth { set; get; }
    IList<IStylesheetEffect>? Effects { set; get; }
    string? Biome { set; get; }
    bool? UseBiomeFoliageTint { set; get; }
    bool? UseBiomeGrassTint { set; get; }
    bool? UseBiomeWaterTint { set; get; }
    TextureTint? TextureTint { set; get; }
}

/*
 * Texture tint choices: none, grass, foliage or water.
 */
namespace Peltafen.Core.Model.Stylesheets;

public enum TextureTint
{
    None,
    Grass,
    Foliage,
    Water
}

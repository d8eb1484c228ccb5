/*
 * Lists the shadow oversampling choices: One, Four or Five.
 */
namespace Peltafen.Core.Render.Terrain;

public enum ShadowOversampling
{
    One,
    Four,
    Five
}

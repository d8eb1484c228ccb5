/*
 * Offers four flat shading styles: None, Static, SunAligned and Realistic.
 */
namespace Peltafen.Core.Isometric;

public enum FlatShadingStyle
{
	None,
	Static,
	SunAligned,
	Realistic
}

/*
 * Lists five viewpoints, Top plus four compass sides, numbered 0 to 4.
 */
namespace Peltafen.Core.Isometric;

public enum Viewpoint
{
	Top = 0,
	North = 1,
	South = 2,
	East = 3,
	West = 4,
}

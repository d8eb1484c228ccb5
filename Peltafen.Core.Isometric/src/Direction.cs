/*
 * Lists the six block face directions, numbered 0 through 5.
 */
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

public enum Direction
{
	North = 0,
	South = 1,
	West = 2,
	East = 3,
	Up = 4,
	Down = 5
}

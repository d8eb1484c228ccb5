/*
 * Names the three world axes X, Y and Z as 0 to 2.
 */
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

public enum Axis
{
	X = 0,
	Y = 1,
	Z = 2
}

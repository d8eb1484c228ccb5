/*
 * Pairs a 3D world position with a 2D UV coordinate.
 */
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

public struct Vertex
{
	public Point3D WorldPos;

	public Point2D UV;
}

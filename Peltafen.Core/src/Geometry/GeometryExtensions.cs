/*
 * Converts an IntRect into an ImageSharp Rectangle, with the rect's Z coordinate used as the
 * rectangle's Y.
 */
using System.Runtime.CompilerServices;
using SixLabors.ImageSharp;
using Peltafen.Geometry;

namespace Peltafen.Core.Geometry;

public static class GeometryExtensions
{
  public static Rectangle ToRectangle(this IntRect intRect)
  {
    return new Rectangle(intRect.X, intRect.Z, intRect.Width, intRect.Height);
  }
}

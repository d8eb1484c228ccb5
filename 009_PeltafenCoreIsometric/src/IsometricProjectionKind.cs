namespace Peltafen.Core.Isometric;

public enum IsometricProjectionKind
{
	/// <summary>
	/// True axonometric.
	/// </summary>
	Axonometric,

	/// <summary>
	/// Cabinet projection.
	/// </summary>
	Cabinet
}

namespace Peltafen.Core.Isometric;

/// <summary>
/// Isometric shares Axonometric's value, so the two compare equal.
/// </summary>
public enum IsometricProjectionKind
{
	/// <summary>
	/// True axonometric.
	/// </summary>
	Axonometric,

	/// <summary>
	/// Cabinet projection.
	/// </summary>
	Cabinet,

	/// <summary>
	/// The app's name for the axonometric view.
	/// </summary>
	Isometric = Axonometric
}

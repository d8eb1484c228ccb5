namespace Peltafen.Core.Stylesheets;

/// <summary>
/// Describes the point or range of code where this was sourced from
/// </summary>
public class DebugSourceInfo
{
	/// <summary>
	/// The position in the source code where the point of interest exists
	/// </summary>
	public int? Position { get; set; }

	/// <summary>
	/// The line in the source code where the point of interest exists
	/// </summary>
	public int? Line { get; set; }

	/// <summary>
	/// The column in the source code where the point of interest exists
	/// </summary>
	public int? Column { get; set; }

	/// <summary>
	/// The source text of the script body
	/// </summary>
	public string? Source { get; set; }

	/// <summary>
	/// The range of characters highlighted in this info
	/// </summary>
	public int? RangeStart { get; set; }

	/// <summary>
	/// The range of characters highlighted in this info
	/// </summary>
	public int? RangeEnd { get; set; }
}

using System.Collections.Generic;

using RTSPTools.Onvif;
namespace RTSPTools.Onvif;

/// A camera's cell-based motion grid, for cameras whose motion is configured
/// as a per-cell grid rather than a numeric region.
public sealed class MotionGrid
{
	public int Columns { get; init; }
	public int Rows { get; init; }
	/// <summary>
	/// One flag per cell; the writer is expected to keep its length at Columns times Rows.
	/// </summary>
	public bool[] Cells { get; set; } = [];
	public int Sensitivity { get; set; }
	public int MinCount { get; set; }
	public int AlarmOnDelayMs { get; set; }
	public int AlarmOffDelayMs { get; set; }
	/// <summary>
	/// These identify the configuration and rule on the camera that a write goes back to, so they
	/// are set once from the read.
	/// </summary>
	public string ConfigurationToken { get; init; } = "";
	public string ModuleName { get; init; } = "";
	public string RuleName { get; init; } = "";
	/// Device information, carried alongside so a caller can apply
	/// manufacturer rules (e.g. never write an Axis) without a second lookup.
	public string Manufacturer { get; init; } = "";
	public string Model { get; init; } = "";

	/// Settings the camera silently did not keep - a note, not payload.
	public List<string> NotKept { get; } = [];
}

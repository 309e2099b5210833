using System;

namespace RTSPTools.Onvif;

/// Whatever the camera makes of it, one move is written back so the camera has
/// to recalculate, vendor-neutral: first the cell-based grid, and only for a
/// camera that offers no such grid, its numeric motion regions. Never on Axis.
public static class OnvifMotionArm
{
	public static string Arm(OnvifSoapClient client) {
		try {
			var grid = OnvifMotionGrid.Read(client);
			if (IsAxis(grid.Manufacturer)) return $"not armed: {grid.Manufacturer} {grid.Model} (Axis - never written to)";
			var original = grid.Sensitivity;
			// Any value above 1 moves down by one and 1 or less moves up by one, so the nudge
			// always changes the value, e.g. 5 becomes 4 and 1 becomes 2.
			grid.Sensitivity = original > 1 ? original - 1 : original + 1;
			// A camera that rejects the nudged value still gets the original
			// written back.
			try { OnvifMotionGrid.Write(client, grid); }
			catch (InvalidOperationException) { }
			grid.Sensitivity = original;
			// The original is always written back, so the camera ends on its own setting even when
			// the nudge was refused.
			var back = OnvifMotionGrid.Write(client, grid);
			return $"armed: sensitivity nudged and put back to {back.Sensitivity} ({grid.Manufacturer} {grid.Model})"
				+ (back.Sensitivity != original ? $" - NOTE the camera kept {back.Sensitivity}, not {original}" : "");
		}
		catch (NotSupportedException) { /* no cell grid - the numeric region does it */ }

		// Reached only when the grid reports NotSupportedException; other failures propagate to
		// the caller.
		var regions = OnvifMotionRegions.Read(client);
		if (IsAxis(regions.Manufacturer)) return $"not armed: {regions.Manufacturer} (Axis - never written to)";
		OnvifMotionRegions.Write(client, regions);
		return $"armed: its motion regions written back unchanged ({regions.Manufacturer})";
	}

	static bool IsAxis(string manufacturer) =>
		manufacturer?.Contains("axis", StringComparison.OrdinalIgnoreCase) == true;
}

/*
 * Each command becomes a SOAP body for the PTZ service, sent through OnvifSoapClient.Call, and
 * replies are read by local element name, so namespace prefixes do not matter. Capabilities builds
 * the PtzCapabilities that every other method takes, and Send puts its ProfileToken ahead of each
 * operation's own parameters.
 */
using System.Globalization;
using System.Net;

namespace RTSPTools.Onvif;

/// <summary>PTZ commands (ONVIF PTZ ver20) on one media profile of a camera.</summary>
public static class OnvifPtz
{
	const string Ptz = "http://www.onvif.org/ver20/ptz/wsdl";
	const string Tt = "http://www.onvif.org/ver10/schema";

	/// <summary>Moves at the given speeds (-1..1) until stopped; an axis the profile lacks is left out.</summary>
	public static void ContinuousMove(OnvifSoapClient client, PtzCapabilities ptz, double pan, double tilt, double zoom) {
		// Invariant culture keeps a decimal point rather than a comma, and "0.###" rounds to three
		// places, e.g. 0.12345 gives "0.123" and -1 gives "-1".
		string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
		// With neither axis offered the velocity is empty and the camera gets a Velocity with no
		// children.
		var velocity = (ptz.PanTilt ? $"<tt:PanTilt x=\"{N(pan)}\" y=\"{N(tilt)}\"/>" : "")
			+ (ptz.Zoom ? $"<tt:Zoom x=\"{N(zoom)}\"/>" : "");
		// Velocity itself takes the PTZ namespace from the operation element around it; only its
		// children need the tt prefix.
		Send(client, ptz, "ContinuousMove", $"<Velocity xmlns:tt=\"{Tt}\">{velocity}</Velocity>");
	}

	public static void Stop(OnvifSoapClient client, PtzCapabilities ptz)
		=> Send(client, ptz, "Stop", "<PanTilt>true</PanTilt><Zoom>true</Zoom>");

	public static void GotoHome(OnvifSoapClient client, PtzCapabilities ptz)
		=> Send(client, ptz, "GotoHomePosition", "");

	public static void GotoPreset(OnvifSoapClient client, PtzCapabilities ptz, string token)
		=> Send(client, ptz, "GotoPreset", Element("PresetToken", token));

	public static List<PtzPresetEntry> GetPresets(OnvifSoapClient client, PtzCapabilities ptz)
		=> Send(client, ptz, "GetPresets", "").Descendants().Where(e => e.Name.LocalName == "Preset")
			.Select(p => new PtzPresetEntry((string)p.Attribute("token") ?? "",
				p.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value.Trim() ?? ""))
			.ToList();

	/// <summary>Saves the current view; a token overwrites that preset. Returns the camera's token for it.</summary>
	public static string SetPreset(OnvifSoapClient client, PtzCapabilities ptz, string name, string token)
		=> Send(client, ptz, "SetPreset", Element("PresetName", name) + (string.IsNullOrEmpty(token) ? "" : Element("PresetToken", token)))
			.Descendants().FirstOrDefault(e => e.Name.LocalName == "PresetToken")?.Value.Trim() ?? token ?? "";

	public static void RemovePreset(OnvifSoapClient client, PtzCapabilities ptz, string token)
		=> Send(client, ptz, "RemovePreset", Element("PresetToken", token));

	/// <summary>What PTZ the camera's first PTZ node offers, for a profile that has PTZ.</summary>
	public static PtzCapabilities Capabilities(OnvifSoapClient client, string profileToken) {
		// Only the first PTZNode is read; with none, node is null, so both axes are false,
		// MaxPresets is -1 and Home is false.
		var node = client.Call(Ptz, "GetNodes", $"<GetNodes xmlns=\"{Ptz}\"/>").Descendants()
			.FirstOrDefault(e => e.Name.LocalName == "PTZNode");
		// Searches the whole node, so a velocity space nested at any depth counts.
		bool Has(string name) => node?.Descendants().Any(e => e.Name.LocalName == name) == true;
		// MaxPresets stays -1 when the element is missing or is not an integer.
		var presets = node?.Elements().FirstOrDefault(e => e.Name.LocalName == "MaximumNumberOfPresets")?.Value;
		return new PtzCapabilities {
			ProfileToken = profileToken,
			PanTilt = Has("ContinuousPanTiltVelocitySpace"),
			Zoom = Has("ContinuousZoomVelocitySpace"),
			MaxPresets = int.TryParse(presets, out var n) ? n : -1,
			Home = node?.Elements().FirstOrDefault(e => e.Name.LocalName == "HomeSupported")?.Value.Trim() == "true",
		};
	}

	/// <summary>
	/// HtmlEncode escapes markup characters, so a token holding "&amp;" is sent as "&amp;amp;".
	/// </summary>
	static string Element(string name, string value) => $"<{name}>{WebUtility.HtmlEncode(value)}</{name}>";

	/// <summary>
	/// A SOAP fault or HTTP error in the reply surfaces from Call as an InvalidOperationException.
	/// </summary>
	static System.Xml.Linq.XDocument Send(OnvifSoapClient client, PtzCapabilities ptz, string operation, string parameters)
		=> client.Call(Ptz, operation, $"<{operation} xmlns=\"{Ptz}\">{Element("ProfileToken", ptz.ProfileToken)}{parameters}</{operation}>");
}

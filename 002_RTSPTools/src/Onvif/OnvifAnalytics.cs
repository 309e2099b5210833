using System.Xml.Linq;

namespace RTSPTools.Onvif;

/// <summary>Reading for the ONVIF analytics module that has no write of its own.</summary>
internal static class OnvifAnalytics
{
	// Manufacturer and model, or two empty strings when the camera will not
	// say: a camera that withholds its identity still gets its regions read.
	public static (string Manufacturer, string Model) DeviceInformation(OnvifSoapClient c)
	{
		try
		{
			var info = c.Call("http://www.onvif.org/ver10/device/wsdl", "GetDeviceInformation", "<GetDeviceInformation xmlns=\"http://www.onvif.org/ver10/device/wsdl\"/>");
			string Text(string name) => info.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
			return (Text("Manufacturer"), Text("Model"));
		}
		catch (InvalidOperationException)
		{
			return ("", "");
		}
	}

	/// <summary>The analytics configurations the media service knows under a token each.</summary>
	public static List<string> ConfigurationTokens(OnvifSoapClient c)
	{
		List<string> tokens = [];
		void Collect(XDocument doc)
			=> tokens.AddRange(doc.Descendants().Where(e => e.Name.LocalName == "Configurations")
				.Select(e => (string?)e.Attribute("token")).Where(t => !string.IsNullOrEmpty(t) && !tokens.Contains(t))!);
		// Media (ver10) first; Media2 only when the older service lists none.
		if (c.ServicePath("http://www.onvif.org/ver10/media/wsdl") != null)
		{
			try { Collect(c.Call("http://www.onvif.org/ver10/media/wsdl", "GetVideoAnalyticsConfigurations",
				"<GetVideoAnalyticsConfigurations xmlns=\"http://www.onvif.org/ver10/media/wsdl\"/>")); }
			catch (InvalidOperationException) { /* Media2 may still answer */ }
		}
		// Media2 is asked only when Media lists no token, so a camera listing tokens in both uses
		// the Media ones.
		if (tokens.Count == 0 && c.ServicePath("http://www.onvif.org/ver20/media/wsdl") != null)
		{
			try { Collect(c.Call("http://www.onvif.org/ver20/media/wsdl", "GetAnalyticsConfigurations",
				"<GetAnalyticsConfigurations xmlns=\"http://www.onvif.org/ver20/media/wsdl\"/>")); }
			catch (InvalidOperationException) { /* no analytics configuration */ }
		}
		return tokens;
	}

	/// <summary>The rule's type, namespace prefix or not.</summary>
	public static bool IsType(XElement e, string localType)
	{
		var t = (string?)e.Attribute("Type") ?? "";
		// Only a match after a colon counts, so "XMotionRegionDetector" is not taken for the type.
		return t == localType || t.EndsWith(":" + localType, StringComparison.Ordinal);
	}

	/// <summary>
	/// A copy ready to be rewritten and sent back: every namespace declared on
	/// an ancestor of the original is restated on the copy, because the element
	/// is sent on its own and the camera must resolve its `tt:` attribute
	/// values without the document the device sent it inside of.
	/// </summary>
	public static XElement Detached(XElement original)
	{
		// The copy leaves the rule in the response untouched; it only needs namespace declarations
		// the copy does not already state.
		var d = new XElement(original);
		// Walking up from the original itself restates the nearest declaration first, since an
		// already-present name is never overwritten.
		for (XElement? e = original; e != null; e = e.Parent)
			foreach (var ns in e.Attributes().Where(a => a.IsNamespaceDeclaration))
				if (d.Attribute(ns.Name) == null)
					d.Add(new XAttribute(ns.Name, ns.Value));
		return d;
	}

	/// <summary>
	/// Formatting is disabled so the element is sent without added whitespace between points.
	/// </summary>
	public static string Xml(XElement e) => e.ToString(SaveOptions.DisableFormatting);
}

/// <summary>The PTZ capabilities of a media profile.</summary>
public sealed record PtzCapabilities
{
    /// <summary>Profile token this describes.</summary>
    public string ProfileToken { get; init; } = "";
    public bool PanTilt { get; init; }
    public bool Zoom { get; init; }
    /// <summary>Slots PTZ presets may use (<c>-1</c> when unknown).</summary>
    public int MaxPresets { get; init; } = -1;
    public bool Home { get; init; }
}

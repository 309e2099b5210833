using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace RTSPTools.Onvif;

/// <summary>
/// A camera's ONVIF services over SOAP 1.2, logged in with a WS-UsernameToken digest made on the
/// camera's own clock. Open reads that clock and the list of services; Call then reaches any of
/// them. Every refusal - a SOAP fault, an HTTP error, a refused login - is an
/// InvalidOperationException, which is what callers catch to pass over what a camera lacks.
/// </summary>
public sealed class OnvifSoapClient : IDisposable
{
	const string DeviceWsdl = "http://www.onvif.org/ver10/device/wsdl";
	const string MediaWsdl = "http://www.onvif.org/ver10/media/wsdl";
	static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

	readonly string _address;
	readonly ushort _port;
	readonly string _username;
	readonly string _password;
	readonly HttpClient _http = new() { Timeout = CallTimeout };
	readonly Dictionary<string, string> _services = new(StringComparer.OrdinalIgnoreCase);
	TimeSpan _clockOffset;

	public OnvifSoapClient(string address, ushort port, string username, string password) {
		_address = address;
		_port = port;
		_username = username ?? "";
		_password = password ?? "";
	}

	string BaseUrl => $"http://{(_address.Contains(':') ? "[" + _address + "]" : _address)}:{_port}";

	/// <summary>Reads the camera's clock, then logs in and asks where its services are. Throws
	/// InvalidOperationException when the camera does not answer or refuses the login.</summary>
	public void Open() {
		XDocument system;
		try {
			system = Post(_http, BaseUrl + "/onvif/device_service",
				"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>" +
				$"<GetSystemDateAndTime xmlns=\"{DeviceWsdl}\"/></s:Body></s:Envelope>", CancellationToken.None);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException) {
			throw new InvalidOperationException("The camera did not answer: " + ex.Message, ex);
		}
		_clockOffset = ClockOffset(system);

		_services[DeviceWsdl] = "/onvif/device_service";
		try {
			var services = Call(DeviceWsdl, "GetServices",
				$"<GetServices xmlns=\"{DeviceWsdl}\"><IncludeCapability>false</IncludeCapability></GetServices>");
			foreach (var service in services.Descendants().Where(e => e.Name.LocalName == "Service")) {
				string Text(string name) => service.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
				if (Text("Namespace") is { Length: > 0 } ns && PathOf(Text("XAddr")) is { } path) _services[ns] = path;
			}
		}
		catch (InvalidOperationException ex) when (!ex.Message.Contains("401")) {
			// An older camera lists its services only as capabilities.
			var capabilities = Call(DeviceWsdl, "GetCapabilities",
				$"<GetCapabilities xmlns=\"{DeviceWsdl}\"><Category>All</Category></GetCapabilities>");
			foreach (var (name, ns) in new[] { ("Media", MediaWsdl), ("Events", "http://www.onvif.org/ver10/events/wsdl"),
				         ("PTZ", "http://www.onvif.org/ver20/ptz/wsdl"), ("Analytics", "http://www.onvif.org/ver20/analytics/wsdl") }) {
				var xaddr = capabilities.Descendants().FirstOrDefault(e => e.Name.LocalName == name)
					?.Elements().FirstOrDefault(e => e.Name.LocalName == "XAddr")?.Value.Trim();
				if (PathOf(xaddr) is { } path) _services[ns] = path;
			}
		}
	}

	/// <summary>Only the path and query of an address the camera gives are kept, so requests go
	/// to the host and port configured here.</summary>
	static string PathOf(string xaddr)
		=> Uri.TryCreate(xaddr, UriKind.Absolute, out var u) ? u.PathAndQuery : null;

	/// <summary>The path of a service the camera lists, or null when it does not.</summary>
	public string ServicePath(string serviceNamespace)
		=> _services.TryGetValue(serviceNamespace, out var path) ? path : null;

	/// <summary>One operation; returns the whole reply envelope.</summary>
	public XDocument Call(string serviceNamespace, string action, string body, string servicePath = null) {
		var path = servicePath ?? ServicePath(serviceNamespace)
			?? throw new InvalidOperationException("The camera does not offer " + serviceNamespace + ".");
		var url = BaseUrl + path;
		try {
			return ThrowOnFault(Post(_http, url, Envelope(url, serviceNamespace + "/" + action, body, null,
				_username, _password, _clockOffset), CancellationToken.None));
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException) {
			throw new InvalidOperationException(ex.Message, ex);
		}
	}

	/// <summary>The camera's media profiles, each with its RTSP stream address.</summary>
	public List<OnvifProfile> Profiles() {
		var profiles = new List<OnvifProfile>();
		foreach (var profile in ProfileElements()) {
			var token = profile.Attribute("token")?.Value ?? "";
			string Text(string name) => profile.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
			int Number(string name) => int.TryParse(Text(name), out var n) ? n : 0;
			var reply = Call(MediaWsdl, "GetStreamUri", $"<GetStreamUri xmlns=\"{MediaWsdl}\"><StreamSetup>" +
				"<Stream xmlns=\"http://www.onvif.org/ver10/schema\">RTP-Unicast</Stream><Transport xmlns=\"http://www.onvif.org/ver10/schema\">" +
				"<Protocol>RTSP</Protocol></Transport></StreamSetup>" +
				$"<ProfileToken>{WebUtility.HtmlEncode(token)}</ProfileToken></GetStreamUri>");
			var uri = reply.Descendants().FirstOrDefault(e => e.Name.LocalName == "Uri")?.Value.Trim() ?? "";
			profiles.Add(new OnvifProfile(token, Text("Name"), uri, Text("Encoding").ToUpperInvariant(), Number("Width"), Number("Height"),
				Number("FrameRateLimit"), profile.Elements().Any(e => e.Name.LocalName == "PTZConfiguration")));
		}
		return profiles;
	}

	IEnumerable<XElement> ProfileElements()
		=> Call(MediaWsdl, "GetProfiles", $"<GetProfiles xmlns=\"{MediaWsdl}\"/>").Descendants().Where(e => e.Name.LocalName == "Profiles");

	/// <summary>A JPEG of the first media profile, or null when the camera gives none.</summary>
	public byte[] Snapshot() {
		var token = ProfileElements().FirstOrDefault()?.Attribute("token")?.Value;
		if (token == null) return null;
		var reply = Call(MediaWsdl, "GetSnapshotUri",
			$"<GetSnapshotUri xmlns=\"{MediaWsdl}\"><ProfileToken>{WebUtility.HtmlEncode(token)}</ProfileToken></GetSnapshotUri>");
		var uri = reply.Descendants().FirstOrDefault(e => e.Name.LocalName == "Uri")?.Value.Trim();
		if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return null;
		// The picture is fetched from the configured host, with HTTP Basic or Digest as the camera asks.
		using var handler = new HttpClientHandler { Credentials = new NetworkCredential(_username, _password) };
		using var http = new HttpClient(handler) { Timeout = CallTimeout };
		var bytes = http.GetByteArrayAsync(BaseUrl + u.PathAndQuery).GetAwaiter().GetResult();
		return bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? bytes : null;
	}

	public void Dispose() => _http.Dispose();

	/// <summary>Host time less the camera's, from a GetSystemDateAndTime reply; zero when it cannot
	/// be read, and the host's clock is used.</summary>
	internal static TimeSpan ClockOffset(XDocument system) {
		var utc = system.Descendants().FirstOrDefault(e => e.Name.LocalName == "UTCDateTime");
		int Num(string section, string name) {
			var s = utc?.Elements().FirstOrDefault(e => e.Name.LocalName == section)?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
			return int.TryParse(s, out var v) ? v : -1;
		}
		try {
			// A missing or unreadable field gives -1, which the DateTime constructor rejects, and
			// that leaves the offset at zero.
			var cameraUtc = new DateTime(Num("Date", "Year"), Num("Date", "Month"), Num("Date", "Day"),
				Num("Time", "Hour"), Num("Time", "Minute"), Num("Time", "Second"), DateTimeKind.Utc);
			// Positive when the host is ahead, e.g. host 12:05:00 against camera 12:00:00 gives +5
			// min, which the digest takes off the host's time.
			return DateTime.UtcNow - cameraUtc;
		}
		catch { return TimeSpan.Zero; }
	}

	/// <summary>A SOAP 1.2 envelope with WS-Addressing and a UsernameToken digest made on the
	/// camera's clock; reference parameters of a subscription are echoed in the header.</summary>
	internal static string Envelope(string url, string action, string body, List<XElement> referenceParameters,
		string username, string password, TimeSpan clockOffset) {
		OnvifComms.GetPasswordDigest(password, clockOffset, out var nonce64, out var created, out var digest);

		var header = new StringBuilder();
		header.Append($"<a:Action s:mustUnderstand=\"1\">{action}</a:Action>");
		header.Append($"<a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID>");
		header.Append("<a:ReplyTo><a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address></a:ReplyTo>");
		header.Append($"<a:To s:mustUnderstand=\"1\">{WebUtility.HtmlEncode(url)}</a:To>");
		// The flag is added to a fresh copy; the subscription reply's blocks
		// are kept as the camera returned them.
		foreach (var p in referenceParameters ?? []) {
			var parameter = new XElement(p);
			parameter.SetAttributeValue(XName.Get("IsReferenceParameter", "http://www.w3.org/2005/08/addressing"), "true");
			header.Append(parameter.ToString(SaveOptions.DisableFormatting));
		}
		header.Append("<Security s:mustUnderstand=\"1\" xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-" +
			"wss-wssecurity-secext-1.0.xsd\"><UsernameToken><Username>" + WebUtility.HtmlEncode(username) +
			"</Username><Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-" +
			"username-token-profile-1.0#PasswordDigest\">" + digest +
			"</Password><Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-" +
			"soap-message-security-1.0#Base64Binary\">" + nonce64 + "</Nonce>" +
			"<Created xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-" +
			"1.0.xsd\">" + created + "</Created></UsernameToken></Security>");

		return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
			"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
			$"<s:Header>{header}</s:Header><s:Body>{body}</s:Body></s:Envelope>";
	}

	/// <summary>A reply with a SOAP fault anywhere in it becomes an InvalidOperationException
	/// carrying the fault's texts.</summary>
	internal static XDocument ThrowOnFault(XDocument xml) {
		var fault = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
		if (fault != null) {
			var detail = string.Join(" - ", fault.Descendants()
				.Where(e => e.Name.LocalName is "Text" or "Value" && !e.HasElements)
				.Select(e => e.Value.Trim()).Where(s => s.Length > 0));
			throw new InvalidOperationException("SOAP fault: " + (detail.Length > 0 ? detail : "(no detail)"));
		}
		return xml;
	}

	internal static XDocument Post(HttpClient http, string url, string envelope, CancellationToken cancel) {
		using var request = new HttpRequestMessage(HttpMethod.Post, url);
		request.Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml");
		using var response = http.Send(request, cancel);
		string text;
		using (var reader = new StreamReader(response.Content.ReadAsStream(cancel)))
			text = reader.ReadToEnd();
		// A fault arrives with a 500, a short rejection with 400 and no body:
		// only a real 401 is called out as a login problem.
		if (response.StatusCode == HttpStatusCode.Unauthorized)
			throw new InvalidOperationException("The camera refused the login (HTTP 401).");
		// A body that did not come back cleanly must never be parsed as if it
		// had; only a real SOAP fault is reported instead.
		if (!response.IsSuccessStatusCode && text.IndexOf("Fault", StringComparison.Ordinal) < 0)
			throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
		return XDocument.Parse(text);
	}
}

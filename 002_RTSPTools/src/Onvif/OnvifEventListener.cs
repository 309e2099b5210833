using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Xml.Linq;
using System.Net.Http;

namespace RTSPTools.Onvif;

/// Pulls a camera's ONVIF events (WS-Addressing / WS-Notification over SOAP)
/// on a background thread. The event service's path comes from the camera's
/// own list of services.
///
/// The digest is the one OnvifComms uses, but the camera's own clock is read
/// first and the offset kept - a camera on a clock minutes adrift still
/// accepts a digest made from what its own GetSystemDateAndTime said.
public sealed partial class OnvifEventListener : IDisposable
{
	const string EventsWsdl = "http://www.onvif.org/ver10/events/wsdl";
	const string WsnB2 = "http://docs.oasis-open.org/wsn/b-2";

	readonly string _address;
	readonly ushort _port;
	readonly string _username;
	readonly string _password;
	readonly ILogger _log;
	readonly HttpClient _http;
	Thread _thread;
	TimeSpan _clockOffset;
	readonly CancellationTokenSource _stop = new();

	public static TimeSpan PullWait { get; set; } = TimeSpan.FromSeconds(5);
	public static TimeSpan SubscriptionLength { get; set; } = TimeSpan.FromSeconds(60);
	public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(15);

	public OnvifEventListener(string address, ushort port, string username, string password, ILogger log = null) {
		_address = address;
		_port = port;
		_username = username;
		_password = password;
		_log = log ?? NullLogger.Instance;
		_http = new HttpClient { Timeout = PullWait + TimeSpan.FromSeconds(10) };
	}

	public void Start() {
		if (_thread != null) return;
		_thread = new Thread(Run) { IsBackground = true, Name = $"ONVIF events {_address}:{_port}" };
		_thread.Start();
	}

	string BaseUrl => $"http://{(_address.Contains(':') ? "[" + _address + "]" : _address)}:{_port}";

	// --- SOAP client (mirrors OnvifComms, but gets the service path itself) ---
	XDocument Call(string url, string action, string body, List<XElement> referenceParameters, TimeSpan? timeout = null) {
		OnvifComms.GetPasswordDigest(_password, _clockOffset, out var nonce64, out var created, out var digest);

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
			"wss-wssecurity-secext-1.0.xsd\"><UsernameToken><Username>" + WebUtility.HtmlEncode(_username) +
			"</Username><Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-" +
			"username-token-profile-1.0#PasswordDigest\">" + digest +
			"</Password><Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-" +
			"soap-message-security-1.0#Base64Binary\">" + nonce64 + "</Nonce>" +
			"<Created xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-" +
			"1.0.xsd\">" + created + "</Created></UsernameToken></Security>");

		var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
			"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
			$"<s:Header>{header}</s:Header><s:Body>{body}</s:Body></s:Envelope>";
		var xml = Post(url, envelope, timeout ?? PullWait + TimeSpan.FromSeconds(10));
		var fault = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
		if (fault != null) {
			var detail = string.Join(" - ", fault.Descendants()
				.Where(e => e.Name.LocalName is "Text" or "Value" && !e.HasElements)
				.Select(e => e.Value.Trim()).Where(s => s.Length > 0));
			throw new InvalidOperationException("SOAP fault: " + (detail.Length > 0 ? detail : "(no detail)"));
		}

		return xml;
	}



	XDocument Post(string url, string envelope, TimeSpan timeout) {
		using var request = new HttpRequestMessage(HttpMethod.Post, url);
		request.Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml");
		// The listener's stop aborts the request instead of adding up to the
		// whole timeout to the wait.
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
		stop.CancelAfter(timeout);
		using var response = _http.Send(request, stop.Token);
		string text;
		using (var reader = new StreamReader(response.Content.ReadAsStream(stop.Token)))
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


	/// xs:duration - these cameras take whole "PT<n>S".
	static string Duration(TimeSpan t) => $"PT{Math.Max(1, (int)t.TotalSeconds)}S";

	static string FirstLine(string s)
		=> string.IsNullOrWhiteSpace(s) ? "(no detail)" : s.Trim().Split('\n')[0].Trim();

	public void Dispose() {
		_stop.Cancel();
		_thread?.Join(TimeSpan.FromSeconds(5));
		_http.Dispose();
	}
}

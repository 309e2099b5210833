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
		var envelope = OnvifSoapClient.Envelope(url, action, body, referenceParameters, _username, _password, _clockOffset);
		return OnvifSoapClient.ThrowOnFault(Post(url, envelope, timeout ?? PullWait + TimeSpan.FromSeconds(10)));
	}

	XDocument Post(string url, string envelope, TimeSpan timeout) {
		// The listener's stop aborts the request instead of adding up to the
		// whole timeout to the wait. A request made once stopped - the last
		// unsubscribe - is held to its timeout alone, so it is still sent.
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.IsCancellationRequested ? CancellationToken.None : _stop.Token);
		stop.CancelAfter(timeout);
		return OnvifSoapClient.Post(_http, url, envelope, stop.Token);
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

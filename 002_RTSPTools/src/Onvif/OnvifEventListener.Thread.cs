using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RTSPTools.Onvif;

public sealed partial class OnvifEventListener
{
	// --- Subscription ---

	public string State { get; private set; } = "Starting";
	public event Action<OnvifEvent> EventReceived;
	public bool Subscribed => _subscriptionUrl is not null;

	string _subscriptionUrl;
	List<XElement> _referenceParameters = new();

	void Run() {
		while (!_stop.IsCancellationRequested) {
			try {
				if (Subscribe(out var why)) {
					State = "Subscribed";
					_log.LogInformation("ONVIF events: subscribed ({Url})", _subscriptionUrl);
					PullUntilFailure();
				}
				else {
					State = why;
					_log.LogWarning("ONVIF events: {Why} - trying again in {Seconds:0} s", why, RetryDelay.TotalSeconds);
				}
			}
			catch (Exception) when (_stop.IsCancellationRequested) { break; }
			catch (Exception ex) {
				State = "Events failed: " + ex.Message;
				_log.LogWarning("ONVIF events failed: {Message} - trying again in {Seconds:0} s", ex.Message, RetryDelay.TotalSeconds);
			}

			// Whatever stopped the loop, the camera still holds a subscription
			// until it times out; never two at once on one camera.
			Unsubscribe();
			// The wait returns true as soon as the listener is stopped, so a stop during the retry
			// pause ends the loop at once instead of after the whole delay.
			if (_stop.Token.WaitHandle.WaitOne(RetryDelay)) break;
		}

		// The loop can also end without passing through the in-loop unsubscribe, so the last
		// subscription is released here too.
		Unsubscribe();
	}



	/// Asks the camera whether it has an event service, and where.
	bool Subscribe(out string why) {
		if (!ReadCameraClock(out why)) return false;

		var login = new OnvifComms(_address, _port, _username, _password);
		if (!login.Authenticated) { why = "ONVIF login failed: " + FirstLine(login.lastException); return false; }

		var contents = login.ServicePath(EventsWsdl);
		if (contents is null) { why = "The camera does not offer ONVIF events."; return false; }

		var serviceUrl = BaseUrl + contents;
		var reply = Call(serviceUrl, "http://www.onvif.org/ver10/events/wsdl/EventPortType/CreatePullPointSubscriptionRequest",
			$"<CreatePullPointSubscription xmlns=\"{EventsWsdl}\">" +
			$"<InitialTerminationTime>{Duration(SubscriptionLength)}</InitialTerminationTime>" +
			"</CreatePullPointSubscription>", null);

		var reference = reply.Descendants().FirstOrDefault(e => e.Name.LocalName == "SubscriptionReference");
		// The reply reports the manager where the camera chose to put it.
		var address = reference?.Elements().FirstOrDefault(e => e.Name.LocalName == "Address")?.Value?.Trim();
		if (string.IsNullOrEmpty(address)) { why = "The camera's subscription reply had no address."; return false; }

		// Only the path and query of the reported address are kept, so requests still go to the
		// host and port given here; an address that is not absolute falls back to the event
		// service URL.
		_subscriptionUrl = Uri.TryCreate(address, UriKind.Absolute, out var u)
			? BaseUrl + u.PathAndQuery
			: serviceUrl;
		// Copies are kept so later calls can mark them as reference parameters without changing
		// the reply.
		_referenceParameters = reference?.Elements().FirstOrDefault(e => e.Name.LocalName == "ReferenceParameters")
			?.Elements().Select(e => new XElement(e)).ToList() ?? [];
		why = "";
		return true;
	}

	/// What the camera reported as "now", read once, so the login digest is
	/// made with the time the camera believes - without it, a camera on a
	/// clock minutes adrift rejects the subscription as not yet valid. The
	/// host's time is used instead only when the camera's reply could not be read.
	bool ReadCameraClock(out string why) {
		XDocument system;
		try {
			system = Post(BaseUrl + "/onvif/device_service",
				"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>" +
				"<GetSystemDateAndTime xmlns=\"http://www.onvif.org/ver10/device/wsdl\"/>" +
				"</s:Body></s:Envelope>", TimeSpan.FromSeconds(8));
		}
		catch (Exception ex) { why = "The camera did not answer: " + ex.Message; return false; }

		// A read that misses leaves the offset at zero and the subscription is
		// tried on the host's clock.
		_clockOffset = OnvifSoapClient.ClockOffset(system);
		why = "";
		return true;
	}
	void PullUntilFailure() {
		// With the default 60 s subscription, renewal comes due 30 s in; a pull can take up to
		// PullWait, so the renewal may be sent a few seconds late.
		var renewAt = DateTime.UtcNow + SubscriptionLength / 2;
		while (!_stop.IsCancellationRequested) {
			var body = Call(_subscriptionUrl, "http://www.onvif.org/ver10/events/wsdl/PullPointSubscription/PullMessagesRequest",
				$"<PullMessages xmlns=\"{EventsWsdl}\">" +
				$"<Timeout>{Duration(PullWait)}</Timeout>" +
				"<MessageLimit>64</MessageLimit>" +
				"</PullMessages>", _referenceParameters);

			foreach (var message in body.Descendants().Where(e => e.Name.LocalName == "NotificationMessage")) {
				var parsed = Parse(message);
				// A handler that throws is logged and skipped, so one bad handler never ends the
				// pull loop or loses the other messages.
				if (parsed is null) continue; // no topic or no message item
				try { EventReceived?.Invoke(parsed); }
				catch (Exception ex) { _log.LogError(ex, "ONVIF event handler failed"); }
			}

			if (DateTime.UtcNow >= renewAt) {
				// Before the subscription runs out; renewing at half its length
				// leaves plenty of head room.
				Call(_subscriptionUrl, "http://docs.oasis-open.org/wsn/bw-2/SubscriptionManager/RenewRequest",
					$"<Renew xmlns=\"{WsnB2}\">" +
					$"<TerminationTime>{Duration(SubscriptionLength)}</TerminationTime></Renew>", _referenceParameters);
				renewAt = DateTime.UtcNow + SubscriptionLength / 2;
			}
		}
	}

	void Unsubscribe() {
		// The URL is cleared before the call, so a failing or repeated unsubscribe never tries the
		// same subscription twice.
		var url = _subscriptionUrl;
		_subscriptionUrl = null;
		if (url is null) return;
		try {
			Call(url, "http://docs.oasis-open.org/wsn/bw-2/SubscriptionManager/UnsubscribeRequest", "<Unsubscribe xmlns=\"http://docs.oasis-open.org/wsn/b-2\"/>", _referenceParameters, TimeSpan.FromSeconds(3));
		}
		catch { }
	}

	static OnvifEvent Parse(XElement message) {
		var topic = message.Elements().FirstOrDefault(e => e.Name.LocalName == "Topic");
		var item = message.Elements().FirstOrDefault(e => e.Name.LocalName == "Message")?.Elements().FirstOrDefault();
		if (topic is null || item is null) return null;

		var utc = DateTime.UtcNow;
		// A missing or unparsable UtcTime keeps the host's time of receipt.
		if (item.Attribute("UtcTime")?.Value is { } t &&
			DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
			utc = parsed;

		IReadOnlyDictionary<string, string> Items(XElement o, string section) {
			// Names are matched without regard to case; a repeated name keeps the last value.
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var group = o.Elements().FirstOrDefault(e => e.Name.LocalName == section);
			if (group is not null)
				foreach (var si in group.Descendants().Where(e => e.Name.LocalName == "SimpleItem")) {
					var name = si.Attribute("Name")?.Value;
					if (name is not null) d[name] = si.Attribute("Value")?.Value ?? "";
				}

			return d;
		}
		return new OnvifEvent(topic.Value.Trim(), utc, item.Attribute("PropertyOperation")?.Value,
			Items(item, "Source"), Items(item, "Data"));
	}
}

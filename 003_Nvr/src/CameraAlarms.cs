using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// Alarm inputs for one camera. An alarm lasts as long as its event says it does: for property events,
/// until the opposite state is reported; stateless events (someone crossing a line, a package appearing)
/// are a pulse of a few seconds.
/// </summary>
internal sealed class CameraAlarms
{
    private const int MaxSeen = 100;
    const string EventsNs = "http://www.onvif.org/ver10/events/wsdl";

    public static TimeSpan PulseLength { get; set; } = TimeSpan.FromSeconds(3);

    public IReadOnlyList<string> ActiveNames
    { get { lock (_sync) return [.. _openNames.Values]; } }

    static readonly string[] StateItems = [
        "State", "IsMotion", "Motion", "Tampering", "IsTamper", "IsInside",
        "Active", "LogicalState", "Value", "Alarm", "Failed"];

    /// <summary>
    /// Off doesn't end a run at once: it arms one countdown, a later on cancels it, and the grace
    /// elapsing ends the run at the time the off was first seen.
    /// </summary>
    public static TimeSpan Grace { get; set; } = TimeSpan.FromSeconds(4);
    readonly Dictionary<string, DateTime> _offSince = new();

    public bool RecordingAlarmOn { get; private set; }

    /// <summary>A rule's alarm run just began; gets the rule and the text that was journalled.</summary>
    public Action<AlarmRule, string>? AlarmStarted { get; set; }

    /// <summary>
    /// What the camera has been saying, most recent first, each distinct (topic, instance) once
    /// regardless of how many messages that was; the oldest are dropped past a limit.
    /// </summary>
    public List<SeenEventInfo> Seen()
    {
        lock (_sync)
            return [.. _seen.Values.OrderByDescending(s => s.LastUtc)
                .Select(s => new SeenEventInfo(s.Topic, new(s.Items), s.StateItem, s.Count, s.LastUtc, s.LastOn))];
    }

    /// <summary>
    /// A topic with namespace prefixes stripped (tns1:Device/..., tnslc:LightSource/..., LightEvents/...),
    /// so rules survive a firmware renumbering them.
    /// </summary>
    public static string TopicKey(string topic) =>
        string.Join('/', topic.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Contains(':') ? p[(p.IndexOf(':') + 1)..] : p));

    /// <summary>
    /// The item whose value is the alarm state and what that state is, or null for a stateless
    /// (pulse) event.
    /// </summary>
    public static (string Item, bool On)? StateOf(RTSPTools.Onvif.OnvifEvent e)
    {
        // The StateItems order is the priority. The first present item that parses as a state
        // wins, and an item that doesn't parse is skipped, not treated as off.
        foreach (var name in StateItems)
            if (e.Data.TryGetValue(name, out string? value))
            {
                value = value.Trim();
                if (bool.TryParse(value, out var b)) return (name, b);
                // The value was trimmed first, so " 1 " also counts as on.
                if (value is "1" or "0") return (name, value == "1");
                if (value.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("active", StringComparison.OrdinalIgnoreCase)) return (name, true);
                if (value.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("inactive", StringComparison.OrdinalIgnoreCase)) return (name, false);
            }
        return null;
    }

    /// <summary>Everything that identifies one thing raising an event: its source items plus the data
    /// items that aren't the alarm state.</summary>
    static Dictionary<string, string> ItemsOf(RTSPTools.Onvif.OnvifEvent e, string? stateItem)
    {
        Dictionary<string, string> items = new(StringComparer.OrdinalIgnoreCase);
        // Data overwrites Source when they share a key, because keys compare case-insensitively.
        foreach (var (k, v) in e.Source) items[k] = v;
        // The state item is left out, so on and off messages from the same source produce the same
        // instance key.
        foreach (var (k, v) in e.Data) if (!string.Equals(k, stateItem, StringComparison.OrdinalIgnoreCase)) items[k] = v;
        return items;
    }

    /// <summary>
    /// Keys are sorted so the instance key doesn't depend on the order the camera sent the items.
    /// For example, {b=2, A=1} gives "A=1;b=2".
    /// </summary>
    static string InstanceKey(Dictionary<string, string> items) =>
        string.Join(";", items.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>
    /// Whether a camera's event is the one a rule is about: same topic path (prefixes aside) and,
    /// when the rule names a match item, that item carries the wanted value. Exposed on its own so a
    /// UI can say where a given event would end up without registering it.
    /// </summary>
    public static bool Matches(AlarmRule rule, RTSPTools.Onvif.OnvifEvent e)
    {
        if (!rule.Enabled) return false;
        if (!string.Equals(TopicKey(rule.Topic), TopicKey(e.Topic), StringComparison.OrdinalIgnoreCase)) return false;
        if (string.IsNullOrEmpty(rule.MatchItem)) return true;
        var actual = e.Data.TryGetValue(rule.MatchItem, out var value) ? value
            : e.Source.TryGetValue(rule.MatchItem, out value) ? value : null;
        // A missing MatchValue compares as empty, so it matches an item that is present but blank.
        return actual != null && string.Equals(actual.Trim(), (rule.MatchValue ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public void Handle(RTSPTools.Onvif.OnvifEvent e, IReadOnlyList<AlarmRule> rules, Camera camera, NvrJournal? journal, Microsoft.Extensions.Logging.ILogger log)
    {
        var state = StateOf(e);
        var items = ItemsOf(e, state?.Item);
        var instance = InstanceKey(items);
        // An explicit Deleted counts as off.
        bool on = (e.Operation == null || !e.Operation.Equals("Deleted", StringComparison.OrdinalIgnoreCase))
            && (state?.On ?? true);

        var now = DateTime.UtcNow;
        lock (_sync)
        {
            // what this camera has been saying, whether or not anything is subscribed to it
            var seenKey = TopicKey(e.Topic) + "|" + instance;
            if (!_seen.TryGetValue(seenKey, out var entry))
            {
                // This evicts the least recently reported entry, so the table never holds more
                // than MaxSeen. It scans the whole table on each new key, but only when a new key
                // arrives.
                if (_seen.Count >= MaxSeen) _seen.Remove(_seen.MinBy(kv => kv.Value.LastUtc).Key);
                _seen[seenKey] = entry = new()
                {
                    Topic = e.Topic, Items = items, StateItem = state?.Item
                };
            }
            entry.Count++;
            entry.LastUtc = now;
            // This is null for stateless events, so the listing can tell pulses from states.
            entry.LastOn = state?.On;

            foreach (var rule in rules)
            {
                if (!Matches(rule, e)) continue;
                var key = rule.Id + "|" + instance;
                // The same instance key is used for every matching rule, so one instance can turn
                // a rule on or off independently of that rule's other instances.
                if (on)
                    // a stateless event is a pulse, ended later; a state event stays until it turns off
                    _on[key] = state == null ? now + PulseLength : DateTime.MaxValue;
                else
                    _on.Remove(key);
                // Settle runs for every matching rule, even when its state did not change. That is
                // what cancels a pending countdown when an on follows an off.
                Settle(rule, camera, journal, log, Describe(items));
            }
            // Recording is worked out again from _on after every event, inside the lock.
            UpdateRecording(rules, camera);
        }
    }

    /// <summary>
    /// Ages pulses out, drops what belongs to rules removed or switched off, and ends runs whose
    /// off has lasted the grace.
    /// </summary>
    public void Tick(IReadOnlyList<AlarmRule> rules, Camera camera, NvrJournal? journal, Microsoft.Extensions.Logging.ILogger log, TimeSpan? grace = null)
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            // Pulses whose expiry has passed are dropped here, so a stateless event ends only
            // through Tick. State entries hold DateTime.MaxValue and never expire this way.
            foreach (var key in _on.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) _on.Remove(key);
            var live = rules.Where(r => r.Enabled).ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
            // a rule removed or switched off mid-run must end it rather than dangle until Stop
            foreach (var key in _on.Keys.Where(k => !live.ContainsKey(k[..k.IndexOf('|')])).ToList()) _on.Remove(key);
            foreach (var id in _open.Keys.ToList())
            {
                // A run whose rule has gone is ended at once, with no grace.
                if (!live.TryGetValue(id, out var rule)) { End(id, camera, journal, log); continue; }
                // Settle here also arms the countdown for runs whose last pulse just aged out.
                Settle(rule, camera, journal, log);
            }
            // The run ends at the time the off was first seen, not when the grace ran out. With
            // the default 4 s grace, an off at 12:00:00 that stays off is journalled as ending at
            // 12:00:00, once a tick at or after 12:00:04 sees it.
            foreach (var (id, since) in _offSince.Where(kv => now - kv.Value >= (grace ?? Grace)).ToList())
                End(id, camera, journal, log, since);
            UpdateRecording(rules, camera);
        }
    }

    /// <summary>At Stop: no timer is coming, so nothing may stay lit.</summary>
    public void EndAll(Camera camera, NvrJournal? journal, Microsoft.Extensions.Logging.ILogger log)
    {
        lock (_sync)
        {
            _on.Clear();
            foreach (var id in _open.Keys.ToList())
                End(id, camera, journal, log, _offSince.TryGetValue(id, out var since) ? since : null);
            _offSince.Clear();
            RecordingAlarmOn = false;
        }
    }

    /// <summary>Opens a rule's run, keeps it, or starts its countdown, to match whether any of its instances is on.</summary>
    void Settle(AlarmRule rule, Camera camera, NvrJournal? journal, Microsoft.Extensions.Logging.ILogger log, string? detail = null)
    {
        // Any instance of the rule being on keeps the run alive. The trailing "|" stops rule "a1"
        // from matching keys of rule "a10".
        bool on = _on.Keys.Any(k => k.StartsWith(rule.Id + "|", StringComparison.OrdinalIgnoreCase));
        var open = _open.ContainsKey(rule.Id);
        if (on && open)
        {
            _offSince.Remove(rule.Id); // whatever was ending it has reversed
            return;
        }
        if (on)
        {
            // no run open: open a fresh one
            var what = string.IsNullOrWhiteSpace(rule.Name) ? CameraAlarms.TopicKey(rule.Topic) : rule.Name.Trim();
            var text = string.IsNullOrEmpty(detail) ? what : what + " (" + detail + ")";
            // A 0 from a missing journal is still stored, so the run counts as open. End skips
            // journalling for it.
            _open[rule.Id] = journal?.EventStarted(camera.Id, EventKinds.Alarm, rule.Id, text, DateTime.UtcNow) ?? 0;
            _openNames[rule.Id] = what;
            log.LogInformation("{Camera}: alarm \"{Alarm}\" on{Detail}", camera.Name, what,
                string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")");
            // This is invoked while _sync is held, so a handler that calls back into this instance
            // runs under the same lock.
            AlarmStarted?.Invoke(rule, text);
        }
        else if (open && !_offSince.ContainsKey(rule.Id))
            _offSince[rule.Id] = DateTime.UtcNow; // re-arming an armed countdown would never fire
    }

    /// <summary>
    /// Ends an open run, at the given time (when its off was first seen) or else now.
    /// </summary>
    void End(string ruleId, Camera camera, NvrJournal? journal, Microsoft.Extensions.Logging.ILogger log, DateTime? atUtc = null)
    {
        _offSince.Remove(ruleId);
        // A run that was never journalled (id 0) ends without a journal call.
        if (_open.Remove(ruleId, out var id) && id != 0) journal?.EventEnded(id, atUtc ?? DateTime.UtcNow);
        if (_openNames.Remove(ruleId, out var name))
            log.LogInformation("{Camera}: alarm \"{Alarm}\" off", camera.Name, name);
    }

    void UpdateRecording(IReadOnlyList<AlarmRule> rules, Camera camera)
    {
        RecordingAlarmOn = rules.Any(r => r.Enabled && r.Record && _on.Keys.Any(k => k.StartsWith(r.Id + "|", StringComparison.OrdinalIgnoreCase)));
        // Each event and each tick while a recording rule is on extends the camera event by 3 s.
        // This relies on ticks or events arriving more often than that.
        if (RecordingAlarmOn) camera.ReportEvent(TimeSpan.FromSeconds(3)); // keep a committed event open
    }

    /// <summary>
    /// What is happening, for the log line: the event's own data and sources, with the bookkeeping
    /// noise (tokens, the source key) and overlong values left out.
    /// </summary>
    static string Describe(Dictionary<string, string> items)
    {
        var bits = items.Where(kv => !kv.Key.Contains("Token", StringComparison.OrdinalIgnoreCase)
                                  && !kv.Key.Equals("Source", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value).Where(v => v.Length is > 0 and <= 40).ToList();
        return string.Join(", ", bits);
    }

    /// <summary>
    /// Ask the camera for the alarm events it can raise: each topic that has a message description,
    /// with the names of the /Source and /Data items its messages carry.
    /// </summary>
    public static List<AlarmTopicInfo> ReadTopics(string address, int port, string user, string password)
    {
        // The port is clamped into 1..65535 so the cast to ushort can't wrap. For example, 0
        // becomes 1.
        using var soap = new RTSPTools.Onvif.OnvifSoapClient(address, (ushort)Math.Clamp(port, 1, 65535), user, password);
        soap.Open();
        var doc = soap.Call(EventsNs, "EventPortType/GetEventPropertiesRequest",
            "<GetEventProperties xmlns=\"" + EventsNs + "\"/>", soap.ServicePath(EventsNs));

        var topics = new List<AlarmTopicInfo>();
        var topicSet = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "TopicSet");
        if (topicSet != null) Walk(topicSet, "", topics);
        return topics;
    }

    static void Walk(System.Xml.Linq.XElement node, string path, List<AlarmTopicInfo> topics)
    {
        foreach (var child in node.Elements())
        {
            // A description is not a topic. It is read from its parent below, and skipping it here
            // keeps Walk from descending into it.
            if (child.Name.LocalName == "MessageDescription") continue;
            // Prefixes are kept in the path. TopicKey strips them when matching.
            var ns = child.GetPrefixOfNamespace(child.Name.Namespace) ?? "";
            var name = (ns.Length > 0 ? ns + ":" : "") + child.Name.LocalName;
            var full = path.Length == 0 ? name : path + "/" + name;
            var description = child.Elements().FirstOrDefault(e => e.Name.LocalName == "MessageDescription");
            // This is only called when description is non-null.
            List<string> items(string part) =>
                [..description!.Elements()
                    .Where(e => e.Name.LocalName == part)
                    .SelectMany(e => e.Elements())
                    .Select(i => (string?)i.Attribute("Name") ?? "")
                    .Where(n => n.Length > 0)];
            if (description != null) topics.Add(new(full, items("Source"), items("Data")));
            Walk(child, full, topics);
        }
    }

    readonly object _sync = new();
    readonly Dictionary<string, DateTime> _on = new();   // ruleId|instance -> pulse expiry
    readonly Dictionary<string, long> _open = new();      // ruleId -> event id (0 = nothing journalled)
    readonly Dictionary<string, string> _openNames = new();
    readonly Dictionary<string, SeenEntry> _seen = new(); // topic|instance -> what it has reported

    sealed class SeenEntry
    {
        public required string Topic;
        public required Dictionary<string, string> Items;
        public string? StateItem;
        public int Count;
        public DateTime LastUtc;
        public bool? LastOn;
    }
}

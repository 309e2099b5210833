/*
 * Finds out what sound a camera can receive. It counts ONVIF audio outputs, reads their configured
 * level, and sends one RTSP DESCRIBE with the backchannel Require header, then scans the returned
 * SDP for a send-only audio section. Detect runs these queries in order and records each failure
 * as a note rather than throwing. It throws only when no query completed. RtspDescribe makes one
 * TCP connection and sends at most two DESCRIBE requests on it, the second carrying an
 * Authorization header built from the first reply's 401 challenge.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RTSPTools.Onvif;

/// <summary>
/// What the camera says it can play, by both channels it has for sound: the ONVIF
/// audio-output port that plays files and the back channel that carries live talk.
///
/// Outputs come from Media's GetAudioOutputs first, DeviceIO's as the same call one namespace
/// over; the back channel comes from a DESCRIBE that requires the backchannel option.
/// </summary>
public sealed record AudioOutputCapabilities
{
    public int Outputs { get; init; }
    /// <summary>
    /// Stays -1 when no configuration yields an integer OutputLevel, and ToString then leaves the
    /// level out.
    /// </summary>
    public int OutputLevel { get; init; } = -1; // as configured, unknown when -1
    public bool BackChannel { get; init; }
    public string BackChannelCodecs { get; init; } = "";
    public string BackChannelUri { get; init; } = "";

    /// <summary>
    /// Example: 2 outputs at level 50 with no back channel gives "2 audio output(s), level 50, no
    /// back channel".
    /// </summary>
    public override string ToString() =>
        $"{Outputs} audio output(s){(OutputLevel >= 0 ? $", level {OutputLevel}" : "")}, " +
        (BackChannel ? $"back channel ({BackChannelCodecs})" : "no back channel");
}

public static class OnvifAudioOut
{
    public const string DeviceIoNs = "http://www.onvif.org/ver10/deviceIO/wsdl";
    /// <summary>
    /// Sent as the RTSP Require header; a camera refusing it answers with a non-200 status, which
    /// Detect records as a note instead of a back channel.
    /// </summary>
    public const string BackChannelOption = "www.onvif.org/ver20/backchannel";

    /// <summary>
    /// What the camera can play, outputs and back channel. Null when neither exists (no point
    /// in offering a panel). Throws when nothing could be asked at all.
    /// </summary>
    public static AudioOutputCapabilities? Detect(OnvifSoapClient client, string? rtspUrl,
        string user, string password, out string note)
    {
        // ok turns true once any query returns without throwing, even one reporting zero outputs;
        // it alone decides between throwing and returning.
        var notes = new List<string>();
        bool ok = false;
        int outputs = 0;

        // Outputs: Media, then DeviceIO when the device lists that service.
        try { outputs = Count(client, "http://www.onvif.org/ver10/media/wsdl", "GetAudioOutputs"); ok = true; }
        catch (Exception e) { notes.Add("Media GetAudioOutputs: " + OneLine(e.Message)); }
        // DeviceIO is asked only when Media gave no outputs (or failed) and the device lists a
        // path for that service.
        if (outputs == 0 && client.ServicePath(DeviceIoNs) is not null)
        {
            try { outputs = Count(client, DeviceIoNs, "GetAudioOutputs"); ok = true; }
            catch (Exception e) { notes.Add("DeviceIO GetAudioOutputs: " + OneLine(e.Message)); }
        }

        // The level the configurations carry: the first OutputLevel found.
        int level = -1;
        // Fetched only when outputs exist, and always from the Media namespace, even when the
        // count came from DeviceIO.
        if (outputs > 0)
            try
            {
                var resp = client.Call("http://www.onvif.org/ver10/media/wsdl", "GetAudioOutputConfigurations",
                    "<GetAudioOutputConfigurations xmlns=\"http://www.onvif.org/ver10/media/wsdl\"/>");
                // Takes the first OutputLevel element anywhere in the response; a missing or
                // non-integer value keeps -1.
                if (int.TryParse(resp.Descendants().FirstOrDefault(e => e.Name.LocalName == "OutputLevel")?.Value,
                        out var v))
                    level = v;
            }
            catch (Exception e) { notes.Add("GetAudioOutputConfigurations: " + OneLine(e.Message)); }

        // The back channel: a description naming it.
        bool channel = false;
        string codecs = "";
        if (!string.IsNullOrEmpty(rtspUrl))
            try
            {
                // The same 8-second limit applies to connecting and, separately, to each socket
                // read and write.
                var (status, sdp) = RtspDescribe.Sdp(rtspUrl!, user, password, BackChannelOption,
                    TimeSpan.FromSeconds(8));
                // A completed exchange counts as a successful query even when the status is not
                // 200.
                ok = true;
                if (status == 200)
                    (channel, codecs) = BackChannelIn(sdp);
                else
                    notes.Add($"back channel DESCRIBE: RTSP {status}");
            }
            catch (Exception e) { notes.Add("back channel DESCRIBE: " + OneLine(e.Message)); }

        note = string.Join("; ", notes);
        // Reached only if every attempted query threw, or if Media failed with no rtspUrl given;
        // the message is the joined notes.
        if (!ok) throw new InvalidOperationException(note.Length > 0 ? note : "nothing could be asked");
        // The caller still receives the notes through note when null is returned.
        if (outputs == 0 && !channel) return null;
        return new AudioOutputCapabilities
        {
            Outputs = outputs, OutputLevel = level,
            BackChannel = channel, BackChannelCodecs = codecs,
            BackChannelUri = channel ? rtspUrl! : "",
        };
    }

    /// <summary>
    /// The send-only audio section of an SDP (the backchannel direction) and its codecs, with
    /// the static payload types read as what they are. Static so it tests without a camera.
    /// </summary>
    public static (bool Present, string Codecs) BackChannelIn(string sdp)
    {
        // CRLF is normalized first so ^ and $ match per line; the lookahead split keeps each m=
        // line at the head of its section, and the session-level text before the first m= fails
        // the audio check below.
        foreach (var section in Regex.Split(sdp.Replace("\r\n", "\n"), "(?m)^(?=m=)"))
        {
            if (!section.StartsWith("m=audio", StringComparison.Ordinal)) continue;
            // Only a sendonly attribute inside the media section counts; a session-level one is
            // not seen.
            if (!Regex.IsMatch(section, "(?m)^a=sendonly\\s*$")) continue;
            var payloads = new List<string>();
            // For "m=audio 0 RTP/AVP 0 8 97" the first three tokens are media, port and protocol,
            // leaving payload types 0, 8 and 97.
            foreach (var pt in section.Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(3))
            {
                // An rtpmap line wins: "a=rtpmap:97 AAC/16000" gives "AAC/16000". Without one, 0
                // and 8 map to PCMU/8000 and PCMA/8000, and any other becomes "payload 97".
                var rtpmap = Regex.Match(section, "(?m)^a=rtpmap:" + Regex.Escape(pt) + "\\s+(\\S+)");
                payloads.Add(rtpmap.Success ? rtpmap.Groups[1].Value
                    : pt == "0" ? "PCMU/8000" : pt == "8" ? "PCMA/8000" : "payload " + pt);
            }
            // Only the first matching section is reported, and repeated codec names collapse into
            // one.
            return (true, string.Join(", ", payloads.Distinct()));
        }
        return (false, "");
    }

    /// <summary>
    /// Counts the children of the first element inside the SOAP Body, one per returned output; a
    /// reply with no Body or an empty response element counts 0.
    /// </summary>
    private static int Count(OnvifSoapClient client, string ns, string operation)
    {
        var doc = client.Call(ns, operation, $"<{operation} xmlns=\"{ns}\"/>");
        var body = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
        var rootElement = body?.Elements().FirstOrDefault();
        return rootElement?.Elements().Count() ?? 0;
    }

    private static string OneLine(string s) => s.Split('\n')[0].Trim();
}

public static class RtspDescribe
{
    /// <summary>
    /// One DESCRIBE over plain TCP, answering a 401 challenge once (digest or basic); only a
    /// 200 returns its description.
    /// </summary>
    public static (int Status, string Sdp) Sdp(string url, string? user, string password,
        string? require, TimeSpan timeout)
    {
        var u = new Uri(url);
        if (!u.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(u.Scheme + " streams are not asked");
        // A non-positive port falls back to the RTSP default 554.
        int port = u.Port > 0 ? u.Port : 554;
        // Rebuilt from host, port and path only, so user info in the URL stays out of the request
        // line; digest hashes this exact string too.
        string target = $"rtsp://{u.Host}:{port}{u.PathAndQuery}";
        using var tcp = new TcpClient();
        // Throws on timeout instead of waiting on a connect that may never finish.
        if (!tcp.ConnectAsync(u.Host, port).Wait(timeout))
            throw new TimeoutException("the camera's RTSP port did not answer");
        tcp.ReceiveTimeout = tcp.SendTimeout = (int)timeout.TotalMilliseconds;
        using var stream = tcp.GetStream();
        var (status, headers, sdp) = Ask(stream, target, 1, require, null);
        // Only one retry: a 401 without a challenge header, or a second 401, is returned as is.
        if (status == 401 && headers.TryGetValue("www-authenticate", out var challenge))
            (status, _, sdp) = Ask(stream, target, 2, require, Authorization(challenge, user, password, "DESCRIBE", target));
        return (status, status == 200 ? sdp : "");
    }

    private static (int Status, Dictionary<string, string> Headers, string Body) Ask(NetworkStream stream,
        string target, int cseq, string? require, string? authorization)
    {
        string request = $"DESCRIBE {target} RTSP/1.0\r\nCSeq: {cseq}\r\nAccept: application/sdp\r\nUser-Agent: Ledger NVR\r\n"
            + (require is not null ? $"Require: {require}\r\n" : "")
            + (authorization is not null ? $"Authorization: {authorization}\r\n" : "")
            + "\r\n";
        var bytes = Encoding.ASCII.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);

        var head = new StringBuilder();
        // Reads byte by byte so nothing past the blank line is consumed, leaving the body for the
        // Content-Length read; it also stops at end of stream or at 16384 characters.
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 16384)
        {
            int b = stream.ReadByte();
            if (b < 0) break;
            head.Append((char)b);
        }
        var lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // The second token of "RTSP/1.0 401 Unauthorized" gives 401; a missing or non-numeric
        // token gives 0.
        int status = lines.Length > 0 && lines[0].Split(' ') is { Length: > 1 } parts
            && int.TryParse(parts[1], out var s) ? s : 0;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int c = line.IndexOf(':');
            // Lines with no colon, or with a colon at the start, are not headers and are skipped.
            if (c <= 0) continue;
            string key = line[..c].Trim().ToLowerInvariant();
            string value = line[(c + 1)..].Trim();
            if (key == "www-authenticate" && headers.TryGetValue(key, out var prior)
                && prior.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                continue; // prefer digest when both are offered
            headers[key] = value;
        }

        string body = "";
        // The body is read only for a Content-Length from 1 to 1048575; otherwise it stays empty.
        if (headers.TryGetValue("content-length", out var lenText) && int.TryParse(lenText, out var len) && len is > 0 and < 1048576)
        {
            var data = new byte[len];
            int read = 0;
            while (read < len)
            {
                int n = stream.Read(data, read, len - read);
                // If the stream ends early, the partial body read so far is decoded and returned.
                if (n <= 0) break;
                read += n;
            }
            body = Encoding.UTF8.GetString(data, 0, read);
        }
        return (status, headers, body);
    }

    internal static string? Authorization(string challenge, string? user, string password,
        string method, string target)
    {
        // Matches name=value with optional quotes, stopping at a quote or comma; an absent
        // parameter yields "" because a failed match's group is empty.
        string Param(string name) => Regex.Match(challenge, name + "=\"?([^\",]*)\"?",
            RegexOptions.IgnoreCase).Groups[1].Value;
        string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        // Only a challenge starting with Basic gets basic credentials; any other is answered as
        // digest.
        if (challenge.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        string realm = Param("realm"), nonce = Param("nonce"), qop = Param("qop"), opaque = Param("opaque");
        // HA1 and HA2 are the lowercase hex MD5 digests of the digest scheme, with HA2 hashing the
        // method and the rebuilt target.
        string ha1 = Md5($"{user}:{realm}:{password}");
        string ha2 = Md5(method + ":" + target);
        // A qop list such as "auth,auth-int" contains auth, so the response also hashes nc and a
        // random cnonce.
        if (qop.Split(',').Any(q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase)))
        {
            string cnonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            // The count is fixed at 1 because each challenge is answered only once.
            string nc = "00000001";
            return $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{target}\", qop=auth, nc={nc}, "
                   + $"cnonce=\"{cnonce}\", response=\"{Md5($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")}\""
                   + (opaque.Length > 0 ? ", opaque=\"" + opaque + "\"" : "");
        }
        // Without auth in qop, the response hashes only HA1, the nonce and HA2.
        return $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{target}\", response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\""
               + (opaque.Length > 0 ? ", opaque=\"" + opaque + "\"" : "");
    }
}

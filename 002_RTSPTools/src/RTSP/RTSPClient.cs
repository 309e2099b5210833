using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using RTSPTools;
using RTSPTools.Onvif;

namespace RTSP;

/// <summary>
/// One RTSP connection to a camera, RTP interleaved over TCP (over TLS for rtsps). Connect returns at once; the
/// handshake (OPTIONS, DESCRIBE with Basic or Digest login, SETUP, then PLAY from
/// SetupMessageCompleted) and the media run on the client's own thread, which raises every event.
/// </summary>
public sealed class RTSPClient
{
    public enum RTP_TRANSPORT { UDP, TCP, MULTICAST }
    public enum MEDIA_REQUEST { VIDEO_ONLY, AUDIO_ONLY, VIDEO_AND_AUDIO }

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private readonly ILogger _log;
    private readonly Dictionary<string, EventHandler<SimpleDataEventArgs>> _video = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EventHandler<SimpleDataEventArgs>> _audio = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _writeLock = new();

    private Uri _url;
    private string _requestUrl;
    private string _username, _password;
    private MEDIA_REQUEST _media;
    private TcpClient _tcp;
    private Stream _stream;          // requests are written here, from whichever thread sends them
    private Stream _reader;          // and everything is read here, on the client's thread
    private Thread _thread;
    private Timer _keepAlive;
    private volatile bool _stopped;
    private int _cseq;
    private string _challenge;
    private string _session;
    private int _sessionTimeout = 60;
    private bool _getParameter;
    private string _playUrl;

    // Interleaved channels as the camera's SETUP replies gave them; -1 while not set up.
    private int _videoChannel = -1, _audioChannel = -1;
    private VideoDepacketizer _videoDepacketizer;
    private AudioDepacketizer _audioDepacketizer;
    private SdpMedia _videoMedia, _audioMedia;
    private volatile RtcpSenderReport _videoSenderReport;
    private long _rtcpPackets, _rtcpSenderReports, _rtcpVideoSenderReports;
    private volatile string _rtcpLastSender = "none";

    public RTSPClient(ILoggerFactory loggerFactory)
    {
        _log = loggerFactory.CreateLogger<RTSPClient>();
    }

    public event EventHandler<NewStreamEventArgs> NewVideoStream;
    public event EventHandler<NewStreamEventArgs> NewAudioStream;
    /// <summary>Every audio section the description has, in its order; empty when it has none.</summary>
    public event EventHandler<IReadOnlyList<AudioTrackInfo>> AudioDescribed;
    /// <summary>Every SETUP has been answered; the handler calls <see cref="Play"/>.</summary>
    public event EventHandler SetupMessageCompleted;
    public event EventHandler<ConnectionEventArgs> ConnectionError;
    /// <summary>The description has no video in an encoding that was set up.</summary>
    public event EventHandler NoVideoPayload;

    /// <summary>The last sender report on the video's RTCP channel, null before the first.</summary>
    public RtcpSenderReport VideoSenderReport => _videoSenderReport;
    public long RtcpPackets => Interlocked.Read(ref _rtcpPackets);
    public long RtcpSenderReports => Interlocked.Read(ref _rtcpSenderReports);
    public long RtcpVideoSenderReports => Interlocked.Read(ref _rtcpVideoSenderReports);
    public string RtcpLastSender => _rtcpLastSender;

    /// <summary>Accepts video in this encoding (the SDP rtpmap name), handing each access unit to onData.</summary>
    public void SetupVideoPayload(string encoding, EventHandler<SimpleDataEventArgs> onData) => _video[encoding] = onData;

    /// <summary>Accepts audio in this encoding ("AAC" for MPEG4-GENERIC), handing each packet's frames to onData.</summary>
    public void SetupAudioPayload(string encoding, EventHandler<SimpleDataEventArgs> onData) => _audio[encoding] = onData;

    /// <summary>Checks the URL and starts the connection on the client's thread. Failures after
    /// this returns come through <see cref="ConnectionError"/>.</summary>
    public void Connect(string url, string username, string password, RTP_TRANSPORT transport, MEDIA_REQUEST media)
    {
        if (transport != RTP_TRANSPORT.TCP)
            throw new NotSupportedException("Only RTP over the RTSP connection (TCP) is supported.");
        _url = new Uri(url);
        if (_url.Scheme is not ("rtsp" or "rtsps"))   // Uri gives the scheme in lower case
            throw new NotSupportedException(_url.Scheme + " URLs are not supported.");
        // Credentials in the URL are the fallback, and never go out in a request line.
        var info = _url.UserInfo.Split(':', 2);
        _username = !string.IsNullOrEmpty(username) ? username : Uri.UnescapeDataString(info[0]);
        _password = !string.IsNullOrEmpty(username) ? password ?? "" : info.Length > 1 ? Uri.UnescapeDataString(info[1]) : "";
        _requestUrl = $"{_url.Scheme}://{_url.Host}:{Port}{_url.PathAndQuery}";
        _media = media;
        _thread = new Thread(Run) { IsBackground = true, Name = "RTSP " + _url.Host };
        _thread.Start();
    }

    private bool Tls => _url.Scheme == "rtsps";
    private int Port => _url.Port > 0 ? _url.Port : Tls ? 322 : 554;

    private void Run()
    {
        try
        {
            _tcp = new TcpClient { NoDelay = true };
            if (!_tcp.ConnectAsync(_url.Host, Port).Wait(ConnectTimeout))
                throw new TimeoutException($"{_url.Host} did not answer within {ConnectTimeout.TotalSeconds:0} s.");
            if (_stopped) { Close(); return; }
            _tcp.ReceiveTimeout = _tcp.SendTimeout = (int)ConnectTimeout.TotalMilliseconds;
            _stream = _tcp.GetStream();
            if (Tls)
            {
                // Cameras present self-signed certificates, and a camera's settings have no place to pin
                // one: the certificate is accepted as presented.
                var tls = new SslStream(_stream, false, (_, _, _, _) => true);
                tls.AuthenticateAsClient(_url.Host);
                _stream = tls;
            }
            _reader = new BufferedStream(_stream);

            var options = Request("OPTIONS", _requestUrl);
            _getParameter = options.Header("public").Contains("GET_PARAMETER", StringComparison.OrdinalIgnoreCase);
            if (!Describe()) return;
            SetupMessageCompleted?.Invoke(this, EventArgs.Empty);
            if (_stopped) return;

            // Media from now on; a stall is the session's watchdog's business, not a read timeout's.
            _tcp.ReceiveTimeout = 0;
            var every = TimeSpan.FromSeconds(Math.Max(5, _sessionTimeout / 2));
            _keepAlive = new Timer(_ => KeepAlive(), null, every, every);
            while (!_stopped) ReadMessage(null);
        }
        catch (RtspRefusedException refused)
        {
            Fail(refused.Reason, refused.Message, refused.Retryable, refused);
        }
        catch (Exception ex)
        {
            // Whatever ends the connection is the session's to retry; this thread must not end the process.
            var inner = ex is AggregateException { InnerException: { } e } ? e : ex;
            Fail(DisconnectReason.ConnectFailed, $"{_url.Host}: {inner.Message}", true, inner);
        }
        finally
        {
            _keepAlive?.Dispose();
        }
    }

    private void Fail(DisconnectReason reason, string message, bool retryable, Exception ex)
    {
        if (_stopped) return;
        _log.LogDebug(ex, "RTSP {Url}: {Reason}", _requestUrl, reason);
        Close();
        ConnectionError?.Invoke(this, new ConnectionEventArgs(reason, message, retryable, ex));
    }

    /// <summary>DESCRIBE and SETUP; false when there is nothing to play.</summary>
    private bool Describe()
    {
        var reply = Request("DESCRIBE", _requestUrl, "Accept: application/sdp\r\n");
        var sections = SdpMedia.Parse(reply.Body, out var sessionControl);
        var baseUrl = reply.Header("content-base") is { Length: > 0 } cb ? cb
            : reply.Header("content-location") is { Length: > 0 } cl ? cl : _requestUrl;

        AudioDescribed?.Invoke(this, sections.Where(s => s.Kind == "audio")
            .Select(s => new AudioTrackInfo(s.Name, s.ClockRate, s.Channels)).ToList());

        _videoMedia = sections.FirstOrDefault(s => s.Kind == "video" && _video.ContainsKey(s.Name));
        if (_videoMedia == null)
        {
            NoVideoPayload?.Invoke(this, EventArgs.Empty);
            Close();
            return false;
        }
        NewVideoStream?.Invoke(this, new NewStreamEventArgs(_videoMedia.Name, _videoMedia.Configuration()));
        if (_media != MEDIA_REQUEST.VIDEO_ONLY)
        {
            _audioMedia = sections.FirstOrDefault(s => s.Kind == "audio" && _audio.ContainsKey(s.Name));
            if (_audioMedia != null)
                NewAudioStream?.Invoke(this, new NewStreamEventArgs(_audioMedia.Name, _audioMedia.Configuration()));
        }

        _videoChannel = Setup(Resolve(baseUrl, _videoMedia.Control), 0, true);
        byte[] mpeg4Config = _videoMedia.Name == "MP4V-ES" && _videoMedia.Format.TryGetValue("config", out var hex)
            ? TryHex(hex) : null;
        var onVideo = _video[_videoMedia.Name];
        var videoClock = _videoMedia.ClockRate > 0 ? _videoMedia.ClockRate : 90000;
        _videoDepacketizer = new VideoDepacketizer(_videoMedia.Name, mpeg4Config, (nals, timestamp) =>
            onVideo(this, new SimpleDataEventArgs(nals, DateTime.UtcNow, timestamp, videoClock, _videoMedia.PayloadType)));
        if (_audioMedia != null)
        {
            // A camera that will not set up its audio still plays its video.
            _audioChannel = Setup(Resolve(baseUrl, _audioMedia.Control), 2, false);
            if (_audioChannel >= 0) _audioDepacketizer = new AudioDepacketizer(_audioMedia);
        }
        _playUrl = sessionControl is { Length: > 0 } and not "*" ? Resolve(baseUrl, sessionControl) : baseUrl;
        return true;
    }

    /// <summary>SETUP of one track on the requested channels; the channel the camera chose, or -1
    /// when an optional track was refused.</summary>
    private int Setup(string url, int channel, bool required)
    {
        var headers = $"Transport: RTP/AVP/TCP;unicast;interleaved={channel}-{channel + 1}\r\n";
        RtspReply reply;
        try { reply = Request("SETUP", url, headers); }
        catch (RtspRefusedException) when (!required) { return -1; }
        var session = reply.Header("session");
        if (session.Length > 0)
        {
            var parts = session.Split(';', StringSplitOptions.TrimEntries);
            _session = parts[0];
            foreach (var p in parts.Skip(1))
                if (p.StartsWith("timeout=", StringComparison.OrdinalIgnoreCase) && int.TryParse(p[8..], out var t) && t > 0)
                    _sessionTimeout = t;
        }
        var transport = reply.Header("transport");
        var at = transport.IndexOf("interleaved=", StringComparison.OrdinalIgnoreCase);
        if (at >= 0 && int.TryParse(new string(transport[(at + 12)..].TakeWhile(char.IsDigit).ToArray()), out var chosen))
            return chosen;
        return channel;
    }

    /// <summary>Sends PLAY and waits for its answer. Called from SetupMessageCompleted, on the
    /// client's own thread, which reads the answer.</summary>
    public bool Play()
    {
        try
        {
            Request("PLAY", _playUrl, "Range: npt=0.000-\r\n");
            return true;
        }
        catch (RtspRefusedException ex)
        {
            _log.LogWarning("PLAY refused on {Url}: {Message}", _requestUrl, ex.Message);
            return false;
        }
    }

    /// <summary>TEARDOWN (best effort) and close. Nothing is raised after this.</summary>
    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        _keepAlive?.Dispose();
        try
        {
            if (_session != null && _stream != null)
                Send("TEARDOWN", _playUrl ?? _requestUrl, "");
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // The camera is gone already.
        }
        Close();
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Close()
    {
        try { _reader?.Dispose(); } catch (Exception) { /* already broken */ }
        try { _tcp?.Dispose(); } catch (Exception) { /* already broken */ }
    }

    private void KeepAlive()
    {
        try { Send(_getParameter ? "GET_PARAMETER" : "OPTIONS", _playUrl ?? _requestUrl, ""); }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // The read loop notices a dead connection.
        }
    }

    private static string Resolve(string baseUrl, string control)
    {
        if (string.IsNullOrEmpty(control) || control == "*") return baseUrl;
        if (control.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)) return control;
        return baseUrl.TrimEnd('/') + "/" + control.TrimStart('/');
    }

    private static byte[] TryHex(string hex)
    {
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
    }

    private int Send(string method, string url, string headers)
    {
        lock (_writeLock)
        {
            var cseq = ++_cseq;
            var text = new StringBuilder($"{method} {url} RTSP/1.0\r\nCSeq: {cseq}\r\nUser-Agent: Ledger NVR\r\n");
            if (_session != null) text.Append($"Session: {_session}\r\n");
            if (_challenge != null) text.Append($"Authorization: {RtspDescribe.Authorization(_challenge, _username, _password, method, url)}\r\n");
            text.Append(headers).Append("\r\n");
            var bytes = Encoding.ASCII.GetBytes(text.ToString());
            _stream.Write(bytes, 0, bytes.Length);
            return cseq;
        }
    }

    /// <summary>One request and its answer, logging in once when the camera asks. A refusal
    /// throws with the reason the session acts on.</summary>
    private RtspReply Request(string method, string url, string headers = "")
    {
        var reply = ReadMessage(Send(method, url, headers));
        // Logged in once when asked, and again when the camera says only its nonce went stale.
        var challenge = reply.Header("www-authenticate");
        if (reply.Status == 401 && challenge.Length > 0
            && (_challenge == null || challenge.Contains("stale=true", StringComparison.OrdinalIgnoreCase)))
        {
            _challenge = challenge;
            reply = ReadMessage(Send(method, url, headers));
        }
        if (reply.Status == 200) return reply;
        var text = $"{method} answered {reply.Status} {reply.Phrase}";
        throw reply.Status switch
        {
            401 or 403 => new RtspRefusedException(DisconnectReason.AuthenticationFailed, "The camera refused the user name or password.", false),
            404 => new RtspRefusedException(DisconnectReason.NotFound, "The camera has no stream at " + _url.AbsolutePath + ".", false),
            415 or 461 => new RtspRefusedException(DisconnectReason.NoSupportedMedia, text, false),
            _ => new RtspRefusedException(DisconnectReason.ConnectFailed, text, true)
        };
    }

    /// <summary>Reads until the answer to <paramref name="cseq"/> (any answer when null), handing
    /// the interleaved media met on the way to its track.</summary>
    private RtspReply ReadMessage(int? cseq)
    {
        while (true)
        {
            var first = _reader.ReadByte();
            if (first < 0) throw new IOException("The camera closed the connection.");
            if (first == '$')
            {
                var head = ReadExactly(3);
                var payload = ReadExactly((head[1] << 8) | head[2]);
                Interleaved(head[0], payload);
                continue;
            }
            var reply = RtspReply.Read(_reader, (byte)first);
            if (cseq == null || reply.CSeq == cseq) return reply;
        }
    }

    private byte[] ReadExactly(int count)
    {
        var data = new byte[count];
        _reader.ReadExactly(data, 0, count);
        return data;
    }

    private void Interleaved(int channel, byte[] packet)
    {
        if (channel == _videoChannel + 1 || (_audioChannel >= 0 && channel == _audioChannel + 1))
        {
            Rtcp(packet, channel == _videoChannel + 1);
            return;
        }
        if (packet.Length < 12 || packet[0] >> 6 != 2) return;
        // RTP: skip the CSRCs, a header extension and padding.
        var offset = 12 + (packet[0] & 0x0F) * 4;
        if ((packet[0] & 0x10) != 0 && offset + 4 <= packet.Length)
            offset += 4 + ((packet[offset + 2] << 8) | packet[offset + 3]) * 4;
        var end = packet.Length - ((packet[0] & 0x20) != 0 ? packet[^1] : 0);
        if (offset > end) return;
        var payload = packet.AsSpan(offset, end - offset);
        var marker = (packet[1] & 0x80) != 0;
        var sequence = (ushort)((packet[2] << 8) | packet[3]);
        var timestamp = (uint)((packet[4] << 24) | (packet[5] << 16) | (packet[6] << 8) | packet[7]);

        if (channel == _videoChannel)
            _videoDepacketizer.Push(payload, sequence, timestamp, marker);
        else if (channel == _audioChannel && _audioDepacketizer != null)
        {
            var frames = _audioDepacketizer.Frames(payload);
            if (frames.Count > 0)
                _audio[_audioMedia.Name](this, new SimpleDataEventArgs(frames, DateTime.UtcNow, timestamp,
                    _audioMedia.ClockRate, _audioMedia.PayloadType));
        }
    }

    /// <summary>Counts the RTCP packets of a compound packet and keeps the video's sender reports.</summary>
    private void Rtcp(byte[] packet, bool video)
    {
        var at = 0;
        while (at + 4 <= packet.Length)
        {
            var length = (((packet[at + 2] << 8) | packet[at + 3]) + 1) * 4;
            if (packet[at] >> 6 != 2 || at + length > packet.Length) return;
            Interlocked.Increment(ref _rtcpPackets);
            if (packet[at + 1] == 200 && length >= 28)
            {
                Interlocked.Increment(ref _rtcpSenderReports);
                uint Word(int i) => (uint)((packet[i] << 24) | (packet[i + 1] << 16) | (packet[i + 2] << 8) | packet[i + 3]);
                var ssrc = Word(at + 4);
                var clock = NtpEpoch.AddTicks(Word(at + 8) * TimeSpan.TicksPerSecond
                                              + (long)((ulong)Word(at + 12) * TimeSpan.TicksPerSecond >> 32));
                var rtp = Word(at + 16);
                _rtcpLastSender = $"{(video ? "video" : "audio")} SSRC 0x{ssrc:X8}, rtp {rtp}, ntp {clock:O}";
                if (video)
                {
                    Interlocked.Increment(ref _rtcpVideoSenderReports);
                    _videoSenderReport = new RtcpSenderReport(rtp, clock);
                }
            }
            at += length;
        }
    }
}

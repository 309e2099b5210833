using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;

namespace Nvr;

/// <summary>An open live view or playback of one camera.</summary>
public sealed class NvrStream : IDisposable
{
    public const int MaxVideoFrame = 32 * 1024 * 1024;

    /// <summary>How long the NVR may take to start the video.</summary>
    public static TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>How long the video may stop arriving once it has arrived.</summary>
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(10);

    private readonly TcpClient _tcp;
    private readonly SslStream _tls;
    private volatile bool _closed;

    /// <summary>How the stream was reached: reused session, spare connection, or a new dial, and how
    /// long it took.</summary>
    public string OpenInfo { get; private set; } = "";

    private NvrStream(TcpClient tcp, SslStream tls, string fingerprint, CameraInfo camera,
                      StreamStartMessage start)
    {
        _tcp = tcp;
        _tls = tls;
        Fingerprint = fingerprint;
        Camera = camera;
        Start = start;
    }

    public string Fingerprint { get; }
    public CameraInfo Camera { get; }
    public StreamStartMessage Start { get; }

    /// <param name="cameraId">The camera, as the NVR's camera list names it.</param>
    /// <param name="chooseProfile">Which of the camera's profiles to watch. Null sends no profile. The
    /// chosen profile's name goes in the request.</param>
    /// <param name="audio">Ask for the camera's audio as well.</param>
    public static NvrStream Open(string host, int port, string user, string password,
                                 Func<string, bool> trustCertificate, string cameraId,
                                 Func<CameraInfo, string>? chooseProfile = null, TimeSpan? connectTimeout = null,
                                 bool audio = false) =>
        Open(host, port, user, password, trustCertificate, cameraId, connectTimeout,
             camera => new StreamRequest("stream", camera.Id, chooseProfile?.Invoke(camera), Audio: audio));

    /// <summary>Play back the camera's recording from <paramref name="fromUtc"/>, at
    /// <paramref name="speed"/> times the recorded pace; <paramref name="toUtc"/> ends it earlier.</summary>
    public static NvrStream OpenPlayback(string host, int port, string user, string password,
                                         Func<string, bool> trustCertificate, string cameraId,
                                         DateTime fromUtc, DateTime? toUtc = null, double speed = 1.0,
                                         string? profile = null, TimeSpan? connectTimeout = null,
                                         bool audio = false) =>
        Open(host, port, user, password, trustCertificate, cameraId, connectTimeout, camera =>
            new PlaybackRequest("playback", camera.Id, profile,
                                fromUtc.ToUniversalTime(), toUtc?.ToUniversalTime(), speed, audio));

    /// <param name="connectTimeout">How long the connect may take or stall; null leaves it to the
    /// OS.</param>
    private static NvrStream Open(string host, int port, string user, string password,
                                  Func<string, bool> trustCertificate, string cameraId,
                                  TimeSpan? connectTimeout, Func<CameraInfo, object> request)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();

        // A recent stream leaves its connection open and its session valid, so the next request
        // can skip the dial, the certificate check, and the key exchange.
        var spare = NvrSpareConnections.Take(host, port, user, password);
        if (spare != null)
        {
            try
            {
                // The camera list was fresh when the connection was made; a camera switched on or
                // renamed since should not look missing now.
                var spareCameras = NvrSpareConnections.RefreshCameras(spare);
                var opened = Request(spare.Tcp, spare.Tls, spare.Fingerprint, spareCameras, user, cameraId,
                                     request, fromSpare: true);
                // The info is set after Request returns; a failed open never carries it.
                opened.OpenInfo = $"spare connection, {clock.ElapsedMilliseconds} ms";
                return opened;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)  // broken on the shelf: dial fresh
            {
                NvrSpareConnections.Close(spare);
            }
            catch
            {
                // A real refusal: a fresh dial would be refused too.
                NvrSpareConnections.Close(spare);
                throw;
            }
        }

        // On a new dial the request can ride along with the login, built from the freshly read
        // camera list; when the camera is not in it, null is passed and the request is written
        // separately below, where the missing camera is reported.
        var (tcp, tls, fingerprint, cameras, sentStart) = NvrClient.Open(host, port, user, password,
            trustCertificate, connectTimeout,
            list => FindCamera(list, cameraId) is { } camera ? request(camera) : null);
        // Recorded after the dial succeeds, so only a host that accepted these credentials and
        // this certificate check is kept in the spare pool.
        NvrSpareConnections.Used(host, port, user, password, trustCertificate);
        var dialed = Request(tcp, tls, fingerprint, cameras, user, cameraId, request,
                              fromSpare: false, alreadySent: sentStart != null);
        dialed.OpenInfo = (sentStart != null ? "session token, request sent with the login" : "new connection")
                         + $", {clock.ElapsedMilliseconds} ms";
        return dialed;
    }

    /// <summary>
    /// The camera id match ignores case, as with NVR camera lists.
    /// </summary>
    private static CameraInfo? FindCamera(CameraListMessage cameras, string cameraId) =>
        cameras.Cameras.FirstOrDefault(c => string.Equals(c.Id, cameraId, StringComparison.OrdinalIgnoreCase));

    private static NvrStream Request(TcpClient tcp, SslStream tls, string fingerprint,
                                     CameraListMessage cameras, string user, string cameraId,
                                     Func<CameraInfo, object> request, bool fromSpare,
                                     bool alreadySent = false)
    {
        try
        {
            var camera = FindCamera(cameras, cameraId)
                ?? throw new NvrException($"The NVR has no camera '{cameraId}' that user '{user}' may see.");
            // The start timeout covers both the request and every frame up to streamStart; line
            // 140 swaps it for the stall timeout only once the video has begun.
            tcp.ReceiveTimeout = (int)StartTimeout.TotalMilliseconds;
            if (!alreadySent)
                Protocol.WriteJson(tls, request(camera));
            while (true)
            {
                var frame = Protocol.ReadFrame(tls, MaxVideoFrame)
                    ?? throw new NvrException("The NVR closed the connection before the video started.");
                // Only type 1 frames carry JSON; video or audio arriving before streamStart is
                // dropped.
                if (frame.Kind != Protocol.KindJson)
                    continue;
                using var doc = JsonDocument.Parse(frame.Payload);
                switch (Protocol.TypeOf(doc))
                {
                    case "streamStart":
                        var start = doc.Deserialize<StreamStartMessage>(Protocol.Json)
                                    ?? throw new NvrException("The NVR's stream announcement was empty.");
                        tcp.ReceiveTimeout = (int)StallTimeout.TotalMilliseconds;
                        return new NvrStream(tcp, tls, fingerprint, camera, start);
                    case "error":
                        throw new NvrException(Text(doc, "message", "The NVR refused the stream."));
                    case "streamEnd":
                        throw new NvrException(Text(doc, "reason", "The stream ended before it started."));
                }
            }
        }
        catch (IOException dead)
        {
            // The connection is disposed here on every failure, so a caller that catches never
            // owns a half-open socket.
            tls.Dispose();
            tcp.Dispose();
            // A spare that died after all gets one chance to be replaced: the re-dial's own
            // failure, if it has one, is about the connect and says so.
            if (fromSpare && !IsTimeout(dead))
                throw;
            throw new NvrException(!IsTimeout(dead)
                ? $"The connection to the NVR was lost: {dead.Message}"
                : $"The NVR did not start the video within {StartTimeout.TotalSeconds:0} s (is the camera online?).");
        }
        catch
        {
            tls.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Read the video off the air until it stops. Returns why it stopped - the NVR's reason
    /// for ending, or why the read could not carry on.</summary>
    public string Run(NvrVideoFrameHandler onFrame) => Run(onFrame, null);

    /// <param name="onAudio">Called for each audio frame off the air, on the reading thread. Null
    /// skips audio frames: their bytes are still read, so the stream stays in step.</param>
    public string Run(NvrVideoFrameHandler onFrame, NvrAudioFrameHandler? onAudio)
    {
        try
        {
            while (!_closed)
            {
                // A frame larger than MaxVideoFrame (32 MiB) is left to ReadFrame to reject; any
                // InvalidDataException it throws is reported through the catch below.
                var frame = Protocol.ReadFrame(_tls, MaxVideoFrame);
                if (frame is null)
                    return _closed ? "Stopped." : "The NVR closed the connection.";
                var (type, bytes) = frame.Value;
                if (type == Protocol.KindAudio)
                {
                    // An audio frame has a 17 byte head before its data.
                    if (onAudio != null && bytes.Length > AudioFrameHeader.Size)
                        onAudio(new NvrAudioFrame(bytes[0],
                                                  BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(1)),
                                                  BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(5)),
                                                  BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(13)),
                                                  bytes.AsSpan(AudioFrameHeader.Size)));
                    continue;
                }
                if (type == Protocol.KindJson)
                {
                    using var doc = JsonDocument.Parse(bytes);
                    switch (Protocol.TypeOf(doc))
                    {
                        case "streamEnd":
                            return Text(doc, "reason", "The stream ended.");
                        case "error":
                            return Text(doc, "message", "The NVR ended the stream.");
                    }
                    continue;
                }
                // A video frame needs at least a 21 byte head: flags at 0, an Int64 at 1, a UInt32
                // at 9 and an Int64 at 13. Shorter frames and unknown types are skipped so the
                // stream keeps going.
                if (type != Protocol.KindVideo || bytes.Length < VideoFrameHeader.Size)
                    continue;
                var body = VideoFrameHeader.Size;
                long cameraUtcTicks = 0;
                // Flag bit 8 adds an 8 byte capture time after the head. With the flag set, the
                // data starts at byte 29; without it, at byte 21 and cameraUtcTicks stays 0.
                if ((bytes[0] & VideoFrameHeader.HasCameraTime) != 0)
                {
                    // A flagged head carries a capture time; a head too short for it is skipped whole.
                    if (bytes.Length < body + VideoFrameHeader.CameraTimeSize)
                        continue;
                    cameraUtcTicks = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(body));
                    body += VideoFrameHeader.CameraTimeSize;
                }
                onFrame(new NvrVideoFrame(bytes[0],
                                          BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(1)),
                                          BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(9)),
                                          BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(13)),
                                          bytes.AsSpan(body),
                                          cameraUtcTicks));
            }
            return "Stopped.";
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException or JsonException)
        {
            // Disposing from another thread breaks the blocking read; in that case the exception
            // is the stop itself and not a fault.
            if (_closed)
                return "Stopped.";
            return ex is IOException io && IsTimeout(io)
                ? $"No video from the NVR for {StallTimeout.TotalSeconds:0} s."
                : $"The connection to the NVR was lost: {ex.Message}";
        }
    }

    public void Dispose()
    {
        // The flag is set first so that a Run blocked in a read sees it when the dispose wakes it.
        _closed = true;
        try { _tls.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
    }

    /// <summary>
    /// Only a socket receive timeout counts; every other IOException is reported as a lost
    /// connection.
    /// </summary>
    private static bool IsTimeout(IOException ex) =>
        ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut };

    /// <summary>
    /// A missing, non-string or empty property falls back, so a reason shown to the user is never
    /// blank.
    /// </summary>
    private static string Text(JsonDocument doc, string property, string fallback) =>
        doc.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } text ? text : fallback
            : fallback;
}

public sealed record TunnelRequest(string Type, string Camera, int? Port = null);

public sealed record TunnelOpenMessage(string Type, string Camera, string Address, int Port);

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Nvr;

/// Recording playback over a pool of connections to one NVR and one user.
///
/// A recordings request holds its connection to the end of its reply, so several connections are kept to let
/// requests run side by side. At most maxConnections requests are handled at once; the rest wait their turn.
///
/// A connection that has been handed back is reused for up to IdleLimit; older ones are closed and a fresh one is
/// opened. A pooled connection that fails before anything has arrived is replaced once by a fresh one; past that,
/// the failure is reported.
public sealed class NvrRecordings : IDisposable
{
    private readonly string _host;
    private readonly string _user;
    private readonly string _password;
    private readonly int _port;
    private readonly Func<string, bool> _trust;
    /// Connections handed back and ready for reuse. Also the lock that Take, Give and Dispose hold.
    private readonly Stack<Connection> _idle = new();
    /// How many recordings requests are handled at once; the rest wait.
    private readonly SemaphoreSlim _slots;
    private bool _disposed;

    public NvrRecordings(string host, int port, string user, string password, Func<string, bool> trustCertificate, int maxConnections = 4)
    {
        _host = host;
        _port = port;
        _user = user;
        _password = password;
        _trust = trustCertificate;
        // A maxConnections of zero or less still allows one request at a time, so callers are
        // never blocked forever.
        _slots = new SemaphoreSlim(Math.Max(1, maxConnections));
    }

    /// Connections close a minute after their last request. Settable so tests need not wait a minute.
    public static TimeSpan IdleLimit { get; set; } = TimeSpan.FromSeconds(60);

    /// The ReceiveTimeout used while waiting for a recordings reply.
    public static TimeSpan FetchTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// Whether this pool was made for this NVR, user and password.
    public bool SameAs(string host, int port, string user, string password) =>
        string.Equals(host, _host, StringComparison.OrdinalIgnoreCase) && port == _port && user == _user && password == _password;

    /// Send a request and read the single reply it gets. The connection is taken from the same pool as Fetch and
    /// given back once a reply has arrived; one that fails is closed. Bounded by FetchTimeout.
    public T Request<T>(object request)
    {
        _slots.Wait();
        try
        {
            // This counts retries over the whole request. After one redial of a pooled connection,
            // the next failure is reported.
            int attempts = 0;
            while (true)
            {
                var connection = Take(fresh: attempts > 0);
                try
                {
                    // Set on every use, because the login in Open leaves its own timeout on a
                    // newly dialled connection.
                    connection.Tcp.ReceiveTimeout = (int)FetchTimeout.TotalMilliseconds;
                    Protocol.WriteJson(connection.Tls, request);
                    while (true)
                    {
                        var frame = Protocol.ReadFrame(connection.Tls, Protocol.MaxJsonFrame);
                        if (frame == null)
                            throw new IOException("The NVR closed the connection.");
                        if (frame.Value.Kind != Protocol.KindJson)
                            continue;
                        using var doc = JsonDocument.Parse(frame.Value.Payload);
                        switch (Protocol.TypeOf(doc))
                        {
                            case "pong":
                                continue;
                            case var type:
                                // Given back before an error is thrown: an error reply still ends
                                // the exchange cleanly, so the connection can be reused.
                                Give(connection);
                                if (type == "error")
                                    throw new NvrException(doc.RootElement.TryGetProperty("message", out var r)
                                        ? r.GetString() ?? "" : "The NVR refused the request.");
                                // A reply that does not fit T is reported, not taken for a lost
                                // connection: this one is back in the pool and the exchange is over.
                                try { return doc.Deserialize<T>(Protocol.Json) ?? throw new NvrException("The NVR's reply was empty."); }
                                catch (JsonException ex) { throw new NvrException("The NVR's reply could not be read: " + ex.Message); }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidDataException or JsonException)
                {
                    connection.Dispose();
                    // Only a connection taken from the pool gets a retry. A freshly dialled one
                    // that fails is reported, so a dead NVR is not dialled over and over.
                    if (connection.Pooled && attempts == 0)
                    {
                        attempts++;
                        continue;
                    }
                    throw new NvrException("The connection to the NVR was lost: " + ex.Message);
                }
            }
        }
        finally { _slots.Release(); }
    }

    /// Deliver one recording between fromUtc and toUtc as video frames. Returns null when the recording ended, or a
    /// message saying why it did not. Cancellation closes the connection mid-read rather than letting a read whose
    /// position is unknown serve the next request.
    public string Fetch(string cameraId, string profile, DateTime fromUtc, DateTime toUtc,
        Action<StreamStartMessage>? onStart, NvrVideoFrameHandler onFrame, CancellationToken ct = default)
        => Fetch(cameraId, profile, fromUtc, toUtc, onStart, onFrame, null, ct);

    /// As above, with the recorded audio as well when an audio handler is given.
    public string Fetch(string cameraId, string profile, DateTime fromUtc, DateTime toUtc,
        Action<StreamStartMessage>? onStart, NvrVideoFrameHandler onFrame, NvrAudioFrameHandler? onAudio, CancellationToken ct = default)
    {
        var request = new PlaybackRequest("playback", cameraId, profile, fromUtc.ToUniversalTime(), toUtc.ToUniversalTime(), 0.0, onAudio != null);
        // Cancellation while waiting for a slot throws OperationCanceledException without taking a
        // slot, so the finally must not release one. Wait throws before the try, so it doesn't.
        _slots.Wait(ct);
        try
        {
            int attempts = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                Connection connection;
                // Failing to dial or log in is returned as a message, just like a stream that ends
                // early, rather than thrown.
                try { connection = Take(fresh: attempts > 0); }
                catch (NvrException ex) { return ex.Message; }
                bool receivedMedia = false;
                // Disposing from another thread makes a blocked read fail straight away; the catch
                // below turns that failure into a cancellation.
                using var cancellation = ct.Register(connection.Dispose);
                try
                {
                    connection.Tcp.ReceiveTimeout = (int)FetchTimeout.TotalMilliseconds;
                    Protocol.WriteJson(connection.Tls, request);
                    while (true)
                    {
                        // 32 MiB per frame, so a large key frame still fits.
                        var frame = Protocol.ReadFrame(connection.Tls, NvrStream.MaxVideoFrame);
                        if (frame == null)
                            throw new IOException("The NVR closed the connection.");
                        // Any frame counts, including JSON such as streamStart. From this point a
                        // retry would repeat output the caller has already seen.
                        receivedMedia = true;
                        switch (frame.Value.Kind)
                        {
                            case Protocol.KindVideo:
                                // 21 bytes of header: 1, then 8 big-endian, then 4, then 8. A
                                // shorter frame is skipped and not treated as an error.
                                if (frame.Value.Payload.Length >= VideoFrameHeader.Size)
                                    onFrame(new NvrVideoFrame(frame.Value.Payload[0],
                                        System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(frame.Value.Payload.AsSpan(1)),
                                        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(frame.Value.Payload.AsSpan(9)),
                                        System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(frame.Value.Payload.AsSpan(13)),
                                        frame.Value.Payload.AsSpan(VideoFrameHeader.Size)));
                                break;
                            case Protocol.KindAudio:
                                // 17 bytes of header: 1, then 4, then 8, then 4 big-endian. Audio
                                // frames are dropped when no handler was given.
                                if (onAudio != null && frame.Value.Payload.Length >= AudioFrameHeader.Size)
                                    onAudio(new NvrAudioFrame(frame.Value.Payload[0],
                                        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(frame.Value.Payload.AsSpan(1)),
                                        System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(frame.Value.Payload.AsSpan(5)),
                                        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(frame.Value.Payload.AsSpan(13)),
                                        frame.Value.Payload.AsSpan(AudioFrameHeader.Size)));
                                break;
                            case Protocol.KindJson:
                                using (var doc = JsonDocument.Parse(frame.Value.Payload))
                                    switch (Protocol.TypeOf(doc))
                                    {
                                        case "streamStart":
                                            onStart?.Invoke(doc.Deserialize<StreamStartMessage>(Protocol.Json)!);
                                            break;
                                        case "streamEnd":
                                            // The cancellation is let go of first, so it cannot
                                            // close a connection that is back in the pool.
                                            cancellation.Dispose();
                                            Give(connection);
                                            // Null means the recording ended normally. The
                                            // connection went back to the pool first because the
                                            // exchange ended on a frame boundary.
                                            return null!;
                                        case "error":
                                            cancellation.Dispose();
                                            Give(connection);
                                            return doc.RootElement.TryGetProperty("message", out var r)
                                                ? r.GetString() ?? "The NVR refused." : "The NVR refused.";
                                    }
                                break;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidDataException or JsonException)
                {
                    connection.Dispose();
                    if (ct.IsCancellationRequested)
                        throw new OperationCanceledException(ct);
                    // A pooled connection that fails before a single frame is taken to be dead, and one more will do.
                    // Anything after the first frame has already produced output and may rely on every byte arriving
                    // in order.
                    if (connection.Pooled && !receivedMedia && attempts == 0)
                        attempts++;
                    else
                    {
                        return ex is IOException io && io.InnerException is SocketException s
                            && s.SocketErrorCode == SocketError.TimedOut
                            ? $"The NVR sent nothing for {FetchTimeout.TotalSeconds:0} s."
                            : "The connection to the NVR was lost: " + ex.Message;
                    }
                }
                catch { connection.Dispose(); throw; }
            }
        }
        finally { _slots.Release(); }
    }

    private sealed class Connection : IDisposable
    {
        public required TcpClient Tcp { get; init; }
        public required SslStream Tls { get; init; }
        /// When it was last handed back: a connection nobody wants for IdleLimit is closed rather than reused.
        public DateTime LastUsedUtc;
        /// Came out of the pool rather than from this call: the NVR may have closed it since, which is worth one
        /// quiet redial and nothing more.
        public bool Pooled;

        public void Dispose()
        {
            try { Tls.Dispose(); }
            catch (Exception) { /* already gone */ }
            try { Tcp.Dispose(); }
            catch (Exception) { /* already gone */ }
        }
    }

    /// <param name="fresh">Dial a new connection: the retry after a pooled one failed, whose
    /// companions in the pool are likely dead as well.</param>
    private Connection Take(bool fresh = false)
    {
        lock (_idle)
        {
            if (_disposed)
                throw new NvrException("Closed.");
            while (!fresh && _idle.Count > 0)
            {
                var c = _idle.Pop();
                // Ages are measured from LastUsedUtc, which Give sets. The stack hands out the
                // most recently returned connection first, so a stale one is never chosen over a
                // fresh one.
                if (DateTime.UtcNow - c.LastUsedUtc < IdleLimit)
                {
                    c.Pooled = true; // may be dead: safe, one request
                    return c;
                }
                c.Dispose(); // stale: do not spend a request finding out
            }
        }

        // Dialled outside the lock, so a slow login does not block Give or Dispose for other
        // callers.
        var (tcp, tls, _, cameras) = NvrClient.Open(_host, _port, _user, _password, _trust, null);
        // A connection like this accepts nothing until the password has been changed, so it is
        // closed instead of being added to the pool.
        if (cameras.PasswordChangeRequired)
        {
            tls.Dispose();
            tcp.Dispose();
            throw new NvrException("This user's password must be changed before recordings can be played (Manage NVRs).");
        }
        return new Connection { Tcp = tcp, Tls = tls };
    }

    private void Give(Connection connection)
    {
        // Set outside the lock: the connection belongs only to this caller until it is pushed.
        connection.LastUsedUtc = DateTime.UtcNow;
        lock (_idle)
        {
            // A connection handed back after Dispose would never be closed, so it is closed here.
            if (_disposed)
            {
                connection.Dispose();
                return;
            }
            _idle.Push(connection);
        }
    }

    public void Dispose()
    {
        lock (_idle)
        {
            _disposed = true; // read by Take and Give under the same lock
            while (_idle.Count > 0)
                _idle.Pop().Dispose();
        }
    }
}

/*
 * Keeps per-account state for talking to an NVR across connections. It holds session tokens with
 * their camera lists, one-slot semaphores per account, the accounts that get no token, and pools
 * of idle open connections per endpoint. Both caches key entries by lowercased host and user,
 * port, and a SHA-256 hash of the password, so a changed password gets a separate entry. A pool
 * and its background thread exist only after Used has been called. Take hands out a spare and
 * wakes that thread to refill the pool. The ref structs at the end carry received video and audio
 * as spans, so a frame cannot be stored beyond the stack frame that receives it.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nvr;

namespace Nvr;

/// <summary>Session tokens the NVR has issued, kept per endpoint and account.</summary>
public static class NvrSessionTokens
{
    /// <summary>
    /// Host and user are lowercased, so "NVR" and "nvr" share an entry, while the password stays
    /// case-sensitive through its full 64-hex-digit hash. For example, host "NVR", port 443 and
    /// user "Admin" give "nvr:443|admin|" followed by the hash.
    /// </summary>
    static string Key(string host, int port, string user, string password)
        => host.ToLowerInvariant() + ":" + port + "|" + user.ToLowerInvariant() + "|" +
           Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    internal static Held Find(string host, int port, string user, string password)
    {
        // Returns null when no token is held for this account.
        lock (Sync) return Tokens.TryGetValue(Key(host, port, user, password), out var held) ? held : null;
    }

    /// <summary>
    /// Replaces any earlier token for the same key rather than keeping both.
    /// </summary>
    internal static void Update(string host, int port, string user, string password,
                                string token, string stamp, CameraListMessage cameras)
    {
        // A camera list that demands a password change is not kept.
        lock (Sync)
            Tokens[Key(host, port, user, password)] =
                new Held(token, stamp, cameras.PasswordChangeRequired ? null : cameras);
    }

    /// <summary>A token the NVR has ended: the next connection pays the full handshake.</summary>
    internal static void Forget(string host, int port, string user, string password, string token)
    {
        // The key is computed outside the lock because hashing needs no shared state.
        var key = Key(host, port, user, password);
        // Removes the entry only if it still holds the ended token, so a newer token stored
        // meanwhile by another connection survives.
        lock (Sync) if (Tokens.TryGetValue(key, out var held) && held.Token == token) Tokens.Remove(key);
    }

    public static void Clear()
    {
        lock (Sync)
        {
            Tokens.Clear();
            // Gates are left in place, so callers still holding a semaphore keep sharing it with
            // later callers.
            NoTokens.Clear();
        }
    }

    /// <summary>Per account, only while there is a token to open with. Null once the NVR has refused
    /// to issue one for this account, unless <paramref name="always"/> is set.</summary>
    internal static SemaphoreSlim Gate(string host, int port, string user, string password, bool always = false)
    {
        var key = Key(host, port, user, password);
        lock (Sync)
        {
            // The semaphore allows one holder, so at most one caller per account proceeds at a
            // time.
            if (!always && NoTokens.Contains(key)) return null;
            if (!Gates.TryGetValue(key, out var gate)) Gates[key] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    internal static void IssuesNone(string host, int port, string user, string password)
    {
        // After this call, Gate returns null for the account until Clear runs.
        lock (Sync) NoTokens.Add(Key(host, port, user, password));
    }

    static readonly object Sync = new();
    static readonly Dictionary<string, Held> Tokens = new(StringComparer.Ordinal);
    static readonly Dictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    static readonly HashSet<string> NoTokens = new(StringComparer.Ordinal);

    internal sealed record Held(string Token, string Stamp, CameraListMessage Cameras);
}

/// <summary>Idle spare connections kept per endpoint, so an action runs on a connection that is
/// already open, never paying a handshake. Zero means none.</summary>
public static class NvrSpareConnections
{
    /// <summary>
    /// Read by the worker on every round, so setting it to zero or below makes each worker close
    /// its spares and stop at its next wake.
    /// </summary>
    public static int Keep { get; set; }

    static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(30), StopAfter = TimeSpan.FromMinutes(10);

    static string Key(string host, int port, string user, string password)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        // Unlike the token key, this one keeps only the first 8 bytes of the hash, which is 16 hex
        // digits.
        return $"{host.ToLowerInvariant()}|{port}|{user.ToLowerInvariant()}|{Convert.ToHexString(hash, 0, 8)}";
    }

    internal static Spare Take(string host, int port, string user, string password)
    {
        if (Keep <= 0) return null;
        lock (Sync)
        {
            if (!Pools.TryGetValue(Key(host, port, user, password), out var pool) || pool.Spares.Count == 0) return null;
            // Hands out the oldest spare first.
            var took = pool.Spares[0]; pool.Spares.RemoveAt(0);
            pool.LastUsedUtc = DateTime.UtcNow;
            // Wakes the worker so it can replace the spare that was taken.
            pool.Wake.Set();
            return took;
        }
    }

    /// <summary>
    /// Trust is stored only when the pool is first created, and a later call with another delegate
    /// does not replace it.
    /// </summary>
    internal static void Used(string host, int port, string user, string password, Func<string, bool> trust)
    {
        if (Keep <= 0) return;
        lock (Sync)
        {
            var key = Key(host, port, user, password);
            if (!Pools.TryGetValue(key, out var pool))
                Pools[key] = pool = new Pool { Host = host, Port = port, User = user, Password = password, Trust = trust };
            pool.LastUsedUtc = DateTime.UtcNow;
            // Clears a pause left by a failed open, so the worker tries to open spares again.
            pool.Disabled = false;
            if (pool.Worker == null)
            {
                // Captures the pool in a local for the thread lambda.
                var keep = pool;
                pool.Worker = new Thread(() => Maintain(key, keep)) { IsBackground = true, Name = "NVR spare connections " + host };
                pool.Worker.Start();
            }
            pool.Wake.Set();
        }
    }

    static void Maintain(string key, Pool pool)
    {
        while (true)
        {
            // Runs a round at least every 5 seconds, or sooner when Take or Used signals.
            pool.Wake.WaitOne(TimeSpan.FromSeconds(5));
            List<Spare> close = new(), check;
            bool stop;
            int want;
            lock (Sync)
            {
                // Stops after 10 minutes without Take or Used. Removing the pool means the next
                // Used builds a new pool and thread.
                stop = DateTime.UtcNow - pool.LastUsedUtc > StopAfter || Keep <= 0;
                if (stop) { close.AddRange(pool.Spares); pool.Spares.Clear(); pool.Worker = null; Pools.Remove(key); }
                // Spares not pinged in the last 30 seconds are taken out under the lock so that
                // pings, which do network I/O, run outside it.
                check = pool.Spares.Where(s => DateTime.UtcNow - s.PingedUtc > PingEvery).ToList();
                foreach (var s in check) pool.Spares.Remove(s);
                // Spares being checked count as present because they return if they answer.
                // Example: Keep 3, one fresh and one stale spare gives want 1. A negative result
                // opens nothing.
                want = pool.Disabled ? 0 : Keep - pool.Spares.Count - check.Count;
            }
            foreach (var s in close) Close(s);
            if (stop) return;
            foreach (var s in check)
            {
                var answered = Ping(s);
                // An answering spare goes back with its ping time renewed.
                if (answered == null) Close(s); else lock (Sync) pool.Spares.Add(answered);
            }
            for (var i = 0; i < want; i++)
            {
                try
                {
                    // Opening has a 10-second limit, and a 10-second receive timeout then stops
                    // later reads on the spare from blocking without end.
                    var (tcp, tls, fingerprint, _) = NvrClient.Open(pool.Host, pool.Port, pool.User, pool.Password, pool.Trust, TimeSpan.FromSeconds(10));
                    tcp.ReceiveTimeout = 10000;
                    lock (Sync) pool.Spares.Add(new Spare(tcp, tls, fingerprint, DateTime.UtcNow));
                }
                catch (Exception)
                {
                    // The endpoint refused or is gone: no new spares until the next use.
                    lock (Sync) pool.Disabled = true;
                    // The first failed open ends this round's refill.
                    break;
                }
            }
        }
    }

    internal sealed record Spare(System.Net.Sockets.TcpClient Tcp, SslStream Tls, string Fingerprint, DateTime PingedUtc);

    /// <summary>An idle exchange on a spare connection: it proves the connection still lives. A
    /// spare that does not answer is dropped.</summary>
    static Spare Ping(Spare s)
    {
        try
        {
            Protocol.WriteJson(s.Tls, new SimpleMessage("ping"));
            while (true)
            {
                // Frames that are not JSON, and JSON messages other than pong, are skipped. A null
                // frame means the connection closed.
                var frame = Protocol.ReadFrame(s.Tls, Protocol.MaxReplyFrame);
                if (frame is not { } f) return null;
                if (f.Kind != Protocol.KindJson) continue;
                // The with-expression yields a new record carrying the current ping time.
                using var document = JsonDocument.Parse(f.Payload); if (Protocol.TypeOf(document) == "pong") return s with { PingedUtc = DateTime.UtcNow };
            }
        }
        catch (Exception)
        {
            // Any failure counts as no answer, and the caller closes the spare.
            return null;
        }
    }

    internal static void Close(Spare s)
    {
        // Each disposal is wrapped on its own, so the socket is still disposed if the stream
        // throws.
        try { s.Tls.Dispose(); } catch (Exception) { }
        try { s.Tcp.Dispose(); } catch (Exception) { }
    }

    /// <summary>Reads the camera list over a spare connection.</summary>
    internal static CameraListMessage RefreshCameras(Spare s)
    {
        // Unlike Ping, this method lets failures escape as IOException: on close, on an error
        // reply, or on a camera list that deserializes to null.
        Protocol.WriteJson(s.Tls, new SimpleMessage("cameras"));
        while (true)
        {
            var frame = Protocol.ReadFrame(s.Tls, Protocol.MaxReplyFrame)
                        ?? throw new System.IO.IOException("The NVR closed the spare connection.");
            // Skips frames that are not JSON, and the loop also passes over JSON replies other
            // than cameras and error.
            if (frame is not { Kind: Protocol.KindJson }) continue;
            using var document = JsonDocument.Parse(frame.Payload);
            switch (Protocol.TypeOf(document))
            {
                case "cameras":
                    return document.Deserialize<CameraListMessage>(Protocol.Json)
                           ?? throw new System.IO.IOException("An empty camera list.");
                case "error":
                    throw new System.IO.IOException("The NVR refused the camera list.");
            }
        }
    }

    static readonly object Sync = new();
    static readonly Dictionary<string, Pool> Pools = new(StringComparer.Ordinal);

    sealed class Pool
    {
        /// <summary>
        /// Connection details are kept so the worker can open new spares without its caller.
        /// </summary>
        public required string Host, User, Password;
        public required int Port;
        public required Func<string, bool> Trust;
        public readonly List<Spare> Spares = new();
        public DateTime LastUsedUtc = DateTime.UtcNow;
        public readonly AutoResetEvent Wake = new(false);
        public bool Disabled;
        public Thread Worker;
    }
}

/// <summary>Received video: the AnnexB bytes of one frame.</summary>
public readonly ref struct NvrVideoFrame
{
    /// <summary>
    /// A cameraUtcTicks of zero records that no capture instant was given.
    /// </summary>
    public NvrVideoFrame(byte flags, long sequence, uint rtpTimestamp, long arrivedUtcTicks,
                         ReadOnlySpan<byte> annexB, long cameraUtcTicks = 0)
    {
        Flags = flags; Sequence = sequence;
        RtpTimestamp = rtpTimestamp; ArrivedUtcTicks = arrivedUtcTicks;
        AnnexB = annexB;
        CameraUtcTicks = cameraUtcTicks;
    }

    /// <summary>The frame's own capture instant; zero when not given.</summary>
    public long CameraUtcTicks { get; }
    public byte Flags { get; }
    public long Sequence { get; }
    public uint RtpTimestamp { get; }
    public long ArrivedUtcTicks { get; }
    public ReadOnlySpan<byte> AnnexB { get; }

    /// <summary>
    /// Each property tests one bit of Flags against the matching VideoFrameHeader constant.
    /// </summary>
    public bool IsKeyFrame => (Flags & VideoFrameHeader.KeyFrame) != 0;
    public bool Discontinuity => (Flags & VideoFrameHeader.Discontinuity) != 0;
    public bool HasParameterSets => (Flags & VideoFrameHeader.HasParameterSets) != 0;
}

/// <summary>One packet of received audio.</summary>
public readonly ref struct NvrAudioFrame
{
    public NvrAudioFrame(byte flags, uint time90k, long arrivedUtcTicks, uint samples, ReadOnlySpan<byte> data)
    {
        Flags = flags; Time90k = time90k;
        ArrivedUtcTicks = arrivedUtcTicks; Samples = samples; Data = data;
    }

    public byte Flags { get; }
    public uint Time90k { get; }
    public long ArrivedUtcTicks { get; }
    public uint Samples { get; }
    public ReadOnlySpan<byte> Data { get; }

    /// <summary>
    /// Tests the discontinuity bit of Flags against the AudioFrameHeader constant.
    /// </summary>
    public bool Discontinuity => (Flags & AudioFrameHeader.Discontinuity) != 0;
}

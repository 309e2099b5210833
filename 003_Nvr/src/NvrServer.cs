using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Authentication;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RTSPTools;
using RTSPTools.Onvif;

namespace Nvr;

/// <summary>
/// The server side of nvr-protocol: TLS connections, logins, the camera list, streaming, playback
/// and instructions to change the configuration.
///
/// One thread per connection; the connection thread only reads what the cameras' own threads
/// have put in memory.
/// </summary>
public sealed partial class NvrServer : IDisposable
{
    /// <summary>How long a connection may go without a message from the client before it is dropped.</summary>
    public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How long a single send may take before the connection is dropped.
    ///
    /// Without it a client that stops reading blocks the connection's thread in Send once its
    /// receive window is full. The viewers drain continuously, so fifteen seconds means the far
    /// end is gone, not merely struggling.
    /// </summary>
    public static TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A tunnel's opening is logged at most once in this long per user and camera, so a page that
    /// keeps reopening its tunnel does not fill the log.
    /// </summary>
    private static readonly TimeSpan TunnelLogGap = TimeSpan.FromMinutes(10);

    private readonly NvrConfig _config;
    private readonly CameraManager _cameras;
    private readonly X509Certificate2 _certificate;
    private readonly SessionTokens _tokens = new();
    private readonly ILogger _log;
    private readonly HashSet<ClientConnection> _clients = new();
    private readonly LoginThrottle _throttle;
    private readonly NvrManagement _management;
    private TcpListener? _listener;
    private Thread? _acceptThread;
    private volatile bool _stopping;
    private int _connections;

    /// <summary>The journal clients read events and recordings from, or null when the NVR keeps none.</summary>
    private readonly NvrJournal? _journal;

    public NvrServer(NvrConfig config, CameraManager cameras, X509Certificate2 certificate,
                     ILoggerFactory loggers, NvrJournal? journal = null, StorageKeeper? storage = null)
    {
        _config = config;
        _cameras = cameras;
        _journal = journal;
        _certificate = certificate;
        _log = loggers.CreateLogger<NvrServer>();
        _throttle = new LoginThrottle(config.Server);
        _management = new NvrManagement(config, cameras, loggers) { Storage = storage };
    }

    public int Port => (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? _config.Server.Port;

    public void Start()
    {
        var settings = _config.Server;
        // With no address configured, one dual-mode IPv6 socket takes both IPv6 and IPv4 clients.
        _listener = string.IsNullOrWhiteSpace(settings.ListenAddress)
            ? new TcpListener(IPAddress.IPv6Any, settings.Port) { Server = { DualMode = true } }
            : new TcpListener(IPAddress.Parse(settings.ListenAddress), settings.Port);
        // Up to 64 connections may wait in the backlog for accept.
        _listener.Start(64);

        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "NVR accept" };
        _acceptThread.Start();
        _log.LogInformation("Listening on port {Port} (TLS)", Port);
    }

    private void AcceptLoop()
    {
        while (!_stopping)
        {
            TcpClient client;
            try
            {
                client = _listener!.AcceptTcpClient();
            }
            catch (Exception) when (_stopping)
            {
                break;
            }
            catch (SocketException ex)
            {
                _log.LogDebug("Accept: {Message}", ex.Message);
                continue;
            }

            // An address reported as IPv4-mapped on the dual-mode socket is turned back into IPv4.
            // The throttle then keys one address the same way however it connected.
            var remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
            if (remote.IsIPv4MappedToIPv6)
                remote = remote.MapToIPv4();
            // A locked-out address is reset without a TLS handshake or a message.
            if (_throttle.IsLockedOut(remote))
            {
                Drop(client);
                continue;
            }

            // The count is raised first and taken back when over the limit. Two simultaneous
            // accepts therefore cannot both pass the check at the limit.
            if (Interlocked.Increment(ref _connections) > _config.Server.MaxConnections)
            {
                Interlocked.Decrement(ref _connections);
                _log.LogWarning("Connection from {Remote} dropped: already {Max} connections",
                    remote, _config.Server.MaxConnections);
                Drop(client);
                continue;
            }

            var connection = new ClientConnection(this, client, remote);
            lock (_clients) _clients.Add(connection);
            new Thread(connection.Run) { IsBackground = true, Name = $"NVR client {remote}" }.Start();
        }
    }

    private static void Drop(TcpClient client)
    {
        // A zero linger makes Close reset the connection at once, instead of holding the socket
        // through a graceful close.
        try { client.Client.LingerState = new LingerOption(true, 0); } catch (Exception) { }
        try { client.Close(); } catch (Exception) { }
    }

    private void Finished(ClientConnection connection)
    {
        lock (_clients) _clients.Remove(connection);
        // This pairs with the increment in AcceptLoop, and is reached from Run's finally block.
        Interlocked.Decrement(ref _connections);
    }

    /// <summary>
    /// Logs that a user opened a camera's own web page through the NVR, unless the same user
    /// opened one to the same camera less than <see cref="TunnelLogGap"/> ago.
    /// </summary>
    private void NoteTunnel(string user, IPAddress remote, string cameraId, string address, int port)
    {
        var key = user + "|" + cameraId;
        // The dictionary is never emptied, so it holds one entry per user and camera that has
        // opened a tunnel.
        lock (_tunnelsLogged)
        {
            if (_tunnelsLogged.TryGetValue(key, out var last) && DateTime.UtcNow - last < TunnelLogGap)
                return;

            _tunnelsLogged[key] = DateTime.UtcNow;
        }

        _log.LogInformation("{User} from {Remote} opened camera {Camera}'s web page through the NVR ({Address}:{Port})",
            user, remote, cameraId, address, port);
    }

    private readonly Dictionary<string, DateTime> _tunnelsLogged = new(StringComparer.OrdinalIgnoreCase);

    public void Dispose()
    {
        // The flag is set before Stop so the accept loop takes the exception Stop causes as a
        // shutdown, not a socket error.
        _stopping = true;
        try { _listener?.Stop(); } catch (Exception) { }

        ClientConnection[] connections;
        // The connections are copied under the lock because each one removes itself from _clients
        // as it closes.
        lock (_clients) connections = _clients.ToArray();
        foreach (var connection in connections)
            connection.Close();

        _acceptThread?.Join(TimeSpan.FromSeconds(2));
    }

    /// <summary>The camera's speaker as a client is told of it, with whether this user may talk through it.</summary>
    internal static SpeakerInfo? SpeakerFor(CameraConfig camera, UserAccount user)
    {
        var speaker = camera.AudioOut;
        return speaker == null ? null
            : new SpeakerInfo(speaker.Outputs, speaker.BackChannel, speaker.BackChannelCodecs, user.MayTalk(camera.Id));
    }

    /// <summary>One client's connection: its own thread, its own streams.</summary>
    private sealed partial class ClientConnection
    {
        /// <summary>
        /// How long a tunnel's connection may lie open with nothing moving before the tunnel lets go
        /// of its camera. A player closed without stopping can leave its connection half open for
        /// hours, and the camera would stay held meanwhile.
        /// </summary>
        public static TimeSpan TunnelIdle { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>How long an event still counts as going on after its end, for the recorded clips.</summary>
        private static readonly TimeSpan EventHold = TimeSpan.FromSeconds(3);

        /// <summary>A scheduled clip no longer than this, next to a motion clip, is folded into it.</summary>
        private static readonly TimeSpan Sliver = TimeSpan.FromSeconds(6);

        /// <summary>A jump in recorded time larger than this is played as a discontinuity, not waited out.</summary>
        private static readonly TimeSpan PlaybackGap = TimeSpan.FromSeconds(1);

        private static readonly byte[] StartCode = { 0, 0, 0, 1 };

        private const int MaxDaysPerRequest = 399;

        private readonly NvrServer _server;
        private readonly TcpClient _client;
        private readonly IPAddress _remote;
        private SslStream? _tls;
        private readonly object _writeLock = new();

        public ClientConnection(NvrServer server, TcpClient client, IPAddress remote)
        {
            _server = server;
            _client = client;
            _remote = remote;
        }

        private ILogger Log => _server._log;

        public void Close()
        {
            try { _tls?.Dispose(); } catch (Exception) { }
            try { _client.Close(); } catch (Exception) { }
        }

        public void Run()
        {
            try
            {
                if (!Login()) return;

                Serve();
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
                                           or AuthenticationException or InvalidDataException)
            {
                if (_user is not null)
                    Log.LogInformation("{User} from {Remote}: connection ended ({Message})", _user.Name, _remote, ex.Message);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Connection from {Remote} failed", _remote);
            }
            finally
            {
                if (_session is not null) _server._tokens.Done(_session);
                Close();
                _server.Finished(this);
            }
        }

        /// <summary>
        /// The authenticated user, once the login has been accepted. Every privilege decision is read
        /// from the current configuration at the point of use, so account changes made by administration
        /// take effect immediately for all sessions of that account.
        /// </summary>
        private UserAccount? _user;
        private SessionTokens.Session? _session;
        private string? _newToken;

        /// <summary>
        /// The stamp of the list the client already holds. When the list has not changed, the answer
        /// to a login is the token and the stamp, not the list again.
        /// </summary>
        private string? _listStamp;

        /// <summary>Set when the client goes away during a playback, which then stops.</summary>
        private bool _stopPlayback;

        /// <returns>True when the connection should serve requests, false when it should go.</returns>
        private bool Login()
        {
            // A setting of zero or less still allows one second. With 10 s, reads and writes get
            // 10,000 ms and the deadline is ten seconds away.
            var timeout = Math.Max(1, _server._config.Server.LoginTimeoutSeconds) * 1000;
            _client.NoDelay = true;
            _client.ReceiveTimeout = timeout;
            _client.SendTimeout = timeout;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            // The deadline itself closes the connection: the read timeouts are per read, so a
            // client sending a byte just inside each would otherwise hold it (and its thread) for
            // as long as it liked. A login that ends in time disposes the timer on return.
            using var overdue = new Timer(_ => Close(), null, timeout, Timeout.Infinite);

            // Closing the TLS stream also closes the socket stream beneath it.
            _tls = new SslStream(_client.GetStream(), leaveInnerStreamOpen: false);
            _tls.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = _server._certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                // Certificates here are issued by this programme and checked by fingerprint.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });

            LoginRequest? request;
            try
            {
                // The whole login — the handshake included — gets the time allowed for it, not
                // each read of it: one send a second apart would otherwise hold the connection
                // (and its thread) open indefinitely.
                var frameTimeout = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                // A handshake that used the whole allowance leaves no time for the login message.
                if (frameTimeout <= 0)
                    return Refuse("too slow");

                _client.ReceiveTimeout = frameTimeout;
                // The login frame is limited to MaxPreLoginFrame, 4096 bytes. A longer one raises
                // InvalidDataException, which is refused below.
                var frame = Protocol.ReadFrame(_tls, maxLength: Protocol.MaxPreLoginFrame);
                // A connection closed before any frame just ends, without a refusal or a counted
                // failure.
                if (frame is null) return false;

                if (frame.Value.Kind != Protocol.KindJson)
                    return Refuse("first message was not a login");

                request = JsonSerializer.Deserialize<LoginRequest>(frame.Value.Payload, Protocol.Json);
            }
            catch (InvalidDataException) { return Refuse("oversized first message"); }
            catch (IOException) { return Refuse("no login in time"); }
            catch (JsonException) { return Refuse("unreadable login"); }

            if (request is null || request.Type != "login" || string.IsNullOrEmpty(request.User)
                || (request.Password is null && string.IsNullOrEmpty(request.Token)))
            {
                return Refuse("first message was not a login");
            }

            UserAccount? user;
            string? hash;
            lock (_server._config.Sync)
            {
                user = _server._config.FindUser(request.User);
                hash = user?.PasswordHash;
            }

            _listStamp = request.ListStamp;

            if (request.Password is null)
            {
                // A token login checks the token against the user name and the current account. On
                // success it binds this connection to the token's session, which is released when
                // the connection ends.
                var check = _server._tokens.Use(request.Token!, request.User, user, out _session);
                if (check != SessionTokens.Check.Valid)
                {
                    // Only unknown tokens count toward a lockout, keyed on the name and token. An
                    // expired token is merely asked to log in again.
                    if (check == SessionTokens.Check.Unknown
                        && _server._throttle.Failed(_remote, LoginThrottle.AttemptKey(request.User, "token\n" + request.Token)).LockedOut)
                    {
                        Log.LogWarning("Connection from {Remote}: unknown session tokens - address shut out for {Seconds} s",
                            _remote, _server._config.Server.LockoutSeconds);
                    }
                    Log.LogInformation("{User} from {Remote}: session token {What} - asked to log in again",
                        request.User, _remote, check == SessionTokens.Check.Expired ? "expired" : "not known");
                    // A failed token login is answered, so the client can fall back to the
                    // password.
                    try { Protocol.WriteJson(_tls, new ErrorMessage("error", "login", "The session has expired. Log in again.")); }
                    catch (IOException) { }
                    return false;
                }

                _user = user;
                Log.LogDebug("{User} logged in from {Remote} with a session token", user!.Name, _remote);
                return true;
            }

            // The hash is checked before the null test, so a missing account goes through the same
            // verification as a wrong password.
            if (!PasswordHasher.Verify(request.Password, hash) || user is null)
            {
                // The same message for a wrong name and a wrong password: an NVR does not tell an
                // attacker which accounts exist.
                return Refuse($"bad credentials for '{request.User}'", LoginThrottle.AttemptKey(request.User, request.Password));
            }

            // A successful password login clears the address's failures and any lockout record.
            _server._throttle.Succeeded(_remote);

            _user = user;

            // A client that asks for one gets a token it can use instead of the password next time.
            // An account that must change its password gets no token.
            if (request.WantToken && !user.MustChangePassword)
            {
                var issued = _server._tokens.Issue(user);
                _newToken = issued.Token;
                _session = issued.Session;
            }

            Log.LogInformation("{User} logged in from {Remote}", user.Name, _remote);
            return true;
        }

        /// <summary>Refuses a login with a reason kept for the log and nothing else said — see <see cref="Login"/>.</summary>
        private bool Refuse(string why, byte[]? attempt = null)
        {
            // Every refusal counts toward the address's lockout. Only a refusal that carries an
            // attempt key can be recognised as a repeat.
            var (counted, lockedOut) = _server._throttle.Failed(_remote, attempt);

            // Silence on the wire, since an answer would tell an attacker where the guesses are
            // wrong — so the log is where the owner finds out, and it is told what is being done
            // about it. An attempt the address failed at with the same credentials a moment ago is
            // not counted again (see LoginThrottle).
            Log.LogWarning(
                "Connection from {Remote} closed unanswered: {Why}{Note}",
                _remote,
                why,
                lockedOut
                    ? $" - too many failures, address shut out for {_server._config.Server.LockoutSeconds} s"
                    : !counted ? " (the same as a recent failure - not counted again)" : "");
            return false;
        }


        private void Serve()
        {
            // A connection quiet for longer than IdleTimeout, or one that stops reading, is dropped.
            _client.ReceiveTimeout = (int)IdleTimeout.TotalMilliseconds;
            _client.SendTimeout = (int)SendTimeout.TotalMilliseconds;

            SendCameraList(first: true);

            while (true)
            {
                var frame = Protocol.ReadFrame(_tls!, Protocol.MaxJsonFrame);
                if (frame is null) return;
                // Non-JSON frames from the client are ignored.
                if (frame.Value.Kind != Protocol.KindJson) continue;

                using var doc = JsonDocument.Parse(frame.Value.Payload);
                var type = Protocol.TypeOf(doc);

                // What the client is allowed to do is what the configuration says now, not what
                // it said when the connection was accepted — change an account there and a live
                // connection follows on its next request.
                UserAccount? account;
                // The account is read again for every request, so deletion, role changes or a
                // forced password change apply at once.
                lock (_server._config.Sync) account = _server._config.FindUser(_user!.Name);
                if (account is null)
                {
                    // The account was deleted while the client was connected.
                    Log.LogInformation("{User} from {Remote}: account deleted - disconnecting", _user!.Name, _remote);
                    return;
                }
                _user = account;

                // An account with a forced change gets the camera list (so a client can say why
                // nothing works) and may change its password, which is what ends the restriction.
                // Everything else is refused before it is acted on.
                if (_user.MustChangePassword
                    && type is not ("setPassword" or "ping" or "cameras"))
                {
                    Send(new ErrorMessage("error", type ?? "?", "This user's password must be changed before the NVR can be used."));
                    // A refused stream request still ends the connection, as a stream always does.
                    if (type == "stream") return; // a stream request ends the connection either way
                    continue;
                }

                if (NvrManagement.Handles(type))
                {
                    Send(_server._management.Handle(_user, type, doc));
                    continue;
                }

                switch (type)
                {
                    case "ping":
                        Send(new SimpleMessage("pong"));
                        break;
                    case "cameras":
                        SendCameraList();
                        break;
                    case "stream":
                        var stream = JsonSerializer.Deserialize<StreamRequest>(doc.RootElement, Protocol.Json);
                        Stream(stream?.Camera, stream?.Profile, stream?.CameraTime ?? false, stream?.Audio ?? false);
                        return;
                    case "tunnel":
                        Tunnel(JsonSerializer.Deserialize<TunnelRequest>(doc.RootElement, Protocol.Json));
                        return; // the connection becomes a byte pipe, with nothing to say about itself afterwards
                    case "listEvents":
                        Send(ListEvents(JsonSerializer.Deserialize<ListEventsRequest>(doc.RootElement, Protocol.Json)));
                        break;
                    case "listRecordings":
                        Send(ListRecordings(JsonSerializer.Deserialize<ListRecordingsRequest>(doc.RootElement, Protocol.Json)));
                        break;
                    case "listRecordingDays":
                        Send(ListRecordingDays(JsonSerializer.Deserialize<ListRecordingDaysRequest>(doc.RootElement, Protocol.Json)));
                        break;
                    case "ptz":
                        Send(Ptz(JsonSerializer.Deserialize<PtzRequest>(doc.RootElement, Protocol.Json)));
                        break;
                    case "playback":
                        // A playback the client walked away from ends the connection.
                        if (!Playback(JsonSerializer.Deserialize<PlaybackRequest>(doc.RootElement, Protocol.Json)))
                            return;
                        break;
                    default:
                        Send(new ErrorMessage("error", Protocol.TypeOf(doc) ?? "?", "Unknown request."));
                        break;
                }
            }
        }

        private void Send(object message)
        {
            lock (_writeLock) Protocol.WriteJson(_tls!, message);
        }

        /// <summary>Copies until the source ends (which, for a camera TCP connection, is how it dies).</summary>
        private static long Pump(Stream from, Stream to)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            try
            {
                int read;
                // Each chunk is flushed on write, so data is not held back while the source idles.
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, read);
                    to.Flush();
                    total += read;
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
            return total;
        }

        private bool IsLive(Camera camera, string profile)
        {
            lock (_server._config.Sync)
                return camera.Config.Profiles.Any(p => p.Live && string.Equals(p.Name, profile, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Nothing would record an event: no motion detector, no enabled rule.</summary>
        private bool MakesNoEvents(Camera camera)
        {
            lock (_server._config.Sync)
                return camera.Config.Motion.Source == MotionSources.None && !camera.Config.Alarms.Any(a => a.Enabled);
        }

        private bool RecordsContinuously(Camera camera)
        {
            lock (_server._config.Sync)
            {
                var days = _server._config.ScheduleFor(camera.Config).Days;
                return days.Any(d => d.Contains('C')) && !days.Any(d => d.Contains('E'));
            }
        }

        private void SendCameraList(bool first = false)
        {
            // An account with a forced password change gets no cameras at all — the client
            // reports why instead of showing an empty list.
            if (_user!.MustChangePassword)
            {
                // The list is sent with version 1 and no cameras, flagged with the required
                // change.
                Send(new CameraListMessage("cameras", 1, _server._config.Name,
                    _user.Name, Array.Empty<CameraInfo>(), PasswordChangeRequired: true, _user.EffectiveRole));
                return;
            }

            // Only the cameras the user is allowed to see.
            var cameras = _server._cameras.Cameras
                .Where(c => _user.MaySee(c.Id))
                .Select(c =>
            {
                var ptz = c.Config.Ptz;
                var info = ptz is null ? null
                    : new PtzInfo(ptz.PanTilt, ptz.Zoom, ptz.Home, ptz.MaxPresets != 0, _user.MayControlPtz(c.Id));
                var noEvents = MakesNoEvents(c);
                var continuous = RecordsContinuously(c);
                // Recorded audio is reported only when the main profile's codec is one the stream
                // can carry.
                var audioRecorded = c.Config.RecordAudio && c.MainProfile is { Profile.AudioCodec: "PCMA" or "PCMU" or "AAC" };
                return new CameraInfo(c.Id, c.Name, c.Online, c.Recording,
                    c.Profiles.Select(p => new ProfileInfo(p.Name, p.Profile.Encoding, p.Profile.Width, p.Profile.Height,
                        p.Profile.FrameRate, p.IsMain, p.Connected, IsLive(c, p.Name))).ToList(),
                    info, noEvents, continuous, audioRecorded, SpeakerFor(c.Config, _user));
            }).ToList();

            // The stamp is taken over the full list even when only the stamp is sent.
            var stamp = ListStamp(cameras, _user.EffectiveRole);
            // The token issued at login is handed over only with the first list.
            var token = first ? _newToken : null;

            // A client that already holds this list gets only the stamp, marked unchanged.
            if (first && _listStamp == stamp)
            {
                Send(new CameraListMessage("cameras", 1, _server._config.Name, _user.Name,
                    Array.Empty<CameraInfo>(), PasswordChangeRequired: false, _user.EffectiveRole, token, stamp, Unchanged: true));
                return;
            }

            Send(new CameraListMessage("cameras", 1, _server._config.Name, _user.Name,
                cameras, PasswordChangeRequired: false, _user.EffectiveRole, token, stamp));
        }

        /// <summary>
        /// A short fingerprint of the camera list and the account's role, leaving out the state that
        /// changes by itself, so a client holding the same list need not be sent it again.
        /// </summary>
        private static string ListStamp(List<CameraInfo> cameras, string role)
        {
            // State that moves with no one asking is not part of the stamp.
            var heard = cameras.Select(c => c with
            {
                Online = false,
                Recording = false,
                Profiles = c.Profiles.Select(p => p with { Connected = false }).ToList(),
            });
            var stamped = new { role, cameras = heard };
            // The first 10 bytes of the SHA-256 become a 20-character hex stamp.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(stamped, Protocol.Json))[..10]);
        }

        /// <summary>Streams one profile of a camera live until the client or the camera goes away.</summary>
        private void Stream(string? cameraId, string? profileName, bool cameraTime = false, bool audio = false)
        {
            var camera = _server._cameras.Find(cameraId);
            if (camera is null || !_user!.MaySee(camera.Id))
            {
                Send(new ErrorMessage("error", "stream", $"No camera '{cameraId}'."));
                return;
            }

            var profile = camera.FindProfile(profileName);
            if (profile is null)
            {
                Send(new ErrorMessage("error", "stream", camera.Profiles.Count == 0
                    ? $"{camera.Name} is not ready: {camera.Status}"
                    : $"{camera.Name} has no profile '{profileName}'."));
                return;
            }

            // Acquire holds the profile for this viewer until Release in the finally block. A
            // failure returns null and gives a reason the client is shown.
            var subscription = profile.Acquire(out var why);
            if (subscription is null)
            {
                Send(new ErrorMessage("error", "stream", why));
                return;
            }

            Log.LogInformation("{User} from {Remote}: streaming {Camera}/{Profile} ({Viewers} viewer(s))",
                _user.Name, _remote, camera.Name, profile.Name, profile.Viewers);

            var reason = "ended";

            // Audio comes from the main profile, the one that records it.
            RingSubscription? audioFrom = null;
            ProfileStream? audioProfile = null;
            if (audio && camera.Config.RecordAudio)
            {
                // For the main profile, audio shares the video subscription. For another profile,
                // a second subscription on the main one supplies it, and that one must be released
                // as well.
                if (profile.IsMain)
                    audioFrom = subscription;
                else if (camera.MainProfile is { Records: true } main && (audioFrom = main.Acquire(out _)) is not null)
                    audioProfile = main;

                if (audioFrom is not null) audioFrom.WantsAudio = true;
            }

            try
            {
                reason = Relay(camera, profile, subscription, cameraTime, audioFrom);
            }
            finally
            {
                // The audio subscription is released only when it is a separate one on the main
                // profile.
                if (audioProfile is not null && audioFrom is not null) audioProfile.Release(audioFrom);
                profile.Release(subscription);
                Log.LogInformation("{User} from {Remote}: stopped streaming {Camera}/{Profile} - {Reason} ({Diagnostics})",
                    _user.Name, _remote, camera.Name, profile.Name, reason, subscription.Diagnostics);
            }
        }

        /// <summary>Sends the subscription's frames, and audio when asked, until the camera or the client goes away.</summary>
        /// <returns>Why the stream ended, for the log.</returns>
        private string Relay(Camera camera, ProfileStream profile, RingSubscription subscription, bool cameraTime = false,
                             RingSubscription? audioFrom = null)
        {
            var started = false;
            var origin = DateTime.UtcNow.Ticks;
            var cameraTicksBytes = new byte[8];
            var header = new byte[VideoFrameHeader.Size];
            var prefix = new byte[5];
            var body = new MemoryStream();
            Mp4AudioConfig? audioConfig = null;
            var audioHeader = new byte[AudioFrameHeader.Size];
            var clockRate = 90000;
            uint lastRtp = 0;
            long lastArrived = 0;
            var audioFresh = true;
            SubscribedFrame next = default;
            SubscribedAudio sound = default;

            while (true)
            {
                var got = subscription.TryWaitNext(TimeSpan.FromSeconds(1), ref next);

                // Audio is stamped on the video's clock, by how long after the last frame it arrived.
                while (audioFrom is not null && audioFrom.TryTakeAudio(ref sound))
                {
                    // Audio waits until the stream start has announced an audio config and a first
                    // video frame has set the clock. Sound that arrives earlier is dropped, not
                    // queued.
                    if (audioConfig is null || lastArrived == 0) continue;

                    var elapsed = sound.ArrivedUtc.Ticks - lastArrived;
                    // The audio timestamp is the last video RTP time plus the arrival gap
                    // converted to the video clock rate. For example, 0.5 s is 5,000,000 ticks,
                    // which becomes 5e6 × 90000 / 1e7 = 45,000 units after lastRtp. The uint cast
                    // wraps, just as RTP time does.
                    var time = lastRtp + (uint)(long)(elapsed * (double)clockRate / 1e7);
                    // The first sound after a start or a video discontinuity, or sound the ring
                    // marks as fresh, carries flag 2. This makes the player resynchronise instead
                    // of bridging the gap.
                    var audioFlags = sound.Fresh | audioFresh ? AudioFrameHeader.Discontinuity : (byte)0;
                    audioFresh = false;
                    WriteAudio(audioHeader, prefix, sound.Data, audioFlags, time, sound.ArrivedUtc.Ticks, sound.Samples);
                }

                if (!got)
                {
                    if (subscription.IsClosed)
                    {
                        Send(new StreamEndMessage("streamEnd", camera.Id, profile.Name, "The camera connection closed."));
                        return "camera connection closed";
                    }

                    // When audio comes from the same subscription as the video, a quiet second is
                    // not taken as a sign the client left. Audio may still be flowing, so the loop
                    // keeps draining it.
                    if (ReferenceEquals(audioFrom, subscription) && audioConfig is not null && lastArrived != 0) continue;
                    // ClientGone is only asked after a one-second wait with no frame. A busy
                    // stream is never stopped by it; such a stream ends on a failed write instead.
                    if (!ClientGone()) continue;
                    return "client went away";
                }

                if (!started)
                {
                    var session = subscription.Session;
                    var info = session.StreamInfo;
                    clockRate = session.VideoClockRate > 0 ? session.VideoClockRate : 90000;
                    audioConfig = audioFrom?.Session.RecordedAudio;
                    // When the recording session offers no audio config, the audio subscription is
                    // told to stop collecting. It is then dropped from the loop, so the stream
                    // start announces video alone.
                    if (audioConfig is null && audioFrom is not null)
                    {
                        audioFrom.WantsAudio = false;
                        audioFrom = null;
                    }

                    var audioCodec = audioConfig?.SampleEntry switch
                    {
                        "alaw" => "PCMA",
                        "ulaw" => "PCMU",
                        "mp4a" => "AAC",
                        _ => null,
                    };
                    // Only A-law, μ-law and AAC are announced. Any other sample entry leaves the
                    // stream without audio rather than naming a codec the client is not told of.
                    if (audioCodec is null) audioConfig = null;

                    var aacConfig = audioConfig?.AacConfig;
                    Send(new StreamStartMessage("streamStart", camera.Id, profile.Name, session.Codec.ToString(),
                        info?.Width ?? profile.Profile.Width, info?.Height ?? profile.Profile.Height, clockRate,
                        profile.Profile.FrameRate, origin, audioCodec, audioConfig?.SampleRate ?? 0, audioConfig?.Channels ?? 0,
                        aacConfig is { Length: > 0 } ? Convert.ToBase64String(aacConfig) : null));
                    started = true;
                }

                var frame = next.Frame;
                byte flags = 0;
                if (frame.IsKeyFrame) flags |= VideoFrameHeader.KeyFrame;
                if (next.Discontinuity) flags |= VideoFrameHeader.Discontinuity;
                body.SetLength(0);

                // The camera's own clock, when asked for and known, leads the body.
                var cameraTicks = cameraTime ? subscription.Session.CameraTimeTicks(frame.RtpTimestamp) : 0;
                if (cameraTicks > 0)
                {
                    flags |= VideoFrameHeader.HasCameraTime;
                    BinaryPrimitives.WriteInt64BigEndian(cameraTicksBytes, cameraTicks);
                    body.Write(cameraTicksBytes, 0, cameraTicksBytes.Length);
                }

                // Parameter sets, when the ring has new ones, go ahead of the frame.
                var sets = next.ParameterSets;
                if (sets is { Count: > 0 })
                {
                    flags |= VideoFrameHeader.HasParameterSets;
                    foreach (var set in sets)
                    {
                        body.Write(StartCode);
                        body.Write(set);
                    }
                }

                body.Write(frame.AnnexB);
                WriteVideo(header, prefix, body, flags, frame.Sequence, frame.RtpTimestamp, frame.ArrivedUtc.Ticks);

                if (next.Discontinuity) audioFresh = true;
                lastRtp = frame.RtpTimestamp;
                lastArrived = frame.ArrivedUtc.Ticks;
            }
        }

        private void WriteVideo(byte[] header, byte[] prefix, MemoryStream body, byte flags, long sequence, uint rtp, long ticks)
        {
            VideoFrameHeader.Write(header, flags, sequence, rtp, ticks);
            lock (_writeLock)
            {
                prefix[0] = Protocol.KindVideo;
                // Each frame on the wire is a five-byte prefix (type, then a big-endian length of
                // header plus body), followed by the fixed header and the body. All three are
                // written under one lock, so a JSON message from another thread cannot land
                // between them.
                BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(1), header.Length + (int)body.Length);
                _tls!.Write(prefix);
                _tls.Write(header);
                // GetBuffer exposes the stream's whole backing array, so only the first Length
                // bytes are sent.
                _tls.Write(body.GetBuffer(), 0, (int)body.Length);
            }
        }

        private void WriteAudio(byte[] header, byte[] prefix, byte[] data, byte flags, uint time90k, long ticks, uint samples)
        {
            AudioFrameHeader.Write(header, flags, time90k, ticks, samples);
            lock (_writeLock)
            {
                prefix[0] = Protocol.KindAudio;
                // Audio frames use type 3 with a 17-byte header. Video frames use type 2 with a
                // 21-byte header.
                BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(1), header.Length + data.Length);
                _tls!.Write(prefix);
                _tls.Write(header);
                _tls.Write(data);
            }
        }

        /// <summary>Whether a stretch of time overlaps a recorded file of a camera, or the one still being written.</summary>
        private sealed class RecordedCheck
        {
            private readonly long[] _starts;
            private readonly long[] _maxEnds;
            private readonly DateTime? _current;

            public RecordedCheck(List<JournalRecording> files, DateTime? current)
            {
                // The list passed in is sorted in place, and the running maxima below depend on
                // that order.
                files.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
                _starts = files.Select(f => f.StartUtc.Ticks).ToArray();
                _maxEnds = new long[files.Count];
                long max = long.MinValue;
                for (var i = 0; i < files.Count; i++)
                    _maxEnds[i] = max = Math.Max(max, files[i].EndUtc.Ticks);
                _current = current;
            }

            /// <summary>
            /// A file still being written that started at or before the stretch's end covers it
            /// whatever the archive says. It is checked first because the journal may not list it
            /// yet.
            /// </summary>
            public bool Covers(DateTime from, DateTime to)
            {
                if (_current is { } current && current <= to) return true;

                // The last file starting at or before the stretch's end.
                var index = Array.BinarySearch(_starts, to.Ticks);
                if (index < 0) index = ~index - 1;
                // Equal starts are stepped past to the last of them, because BinarySearch may land
                // on any of the equal entries. The running maximum then includes every file that
                // starts exactly at the stretch's end.
                while (index + 1 < _starts.Length && _starts[index + 1] == to.Ticks)
                    index++;

                // _maxEnds[i] is the latest end among files 0 to i. So one comparison tells
                // whether any file starting no later than the stretch's end reaches back to its
                // start. An index of -1 means every file starts after the stretch.
                return index >= 0 && _maxEnds[index] >= from.Ticks;
            }
        }

        /// <summary>The cameras' events in the asked window, each with whether its footage was recorded.</summary>
        private object ListEvents(ListEventsRequest? request)
        {
            if (_server._journal is not { } journal)
                return new ErrorMessage("error", "listEvents", "This NVR keeps no event journal.");

            // Defaults for a bound the client leaves out: up to a minute from now (a recording in
            // progress starts almost there), and a day back from the end.
            var to = request?.ToUtc?.ToUniversalTime() ?? DateTime.UtcNow.AddMinutes(1);
            var from = request?.FromUtc?.ToUniversalTime() ?? to.AddDays(-1);

            // Only cameras the client may see, narrowed to one when asked.
            List<string> cameras;
            lock (_server._config.Sync)
                cameras = _server._config.Cameras.Select(c => c.Id).Where(id => _user!.MaySee(id)).ToList();

            if (!string.IsNullOrEmpty(request?.Camera))
                cameras = cameras.Where(id => string.Equals(id, request.Camera, StringComparison.OrdinalIgnoreCase)).ToList();

            // At most 500 events unless the client asks otherwise.
            var events = journal.Events(cameras, from, to, request?.Limit ?? 500);

            // Whether each event's footage exists: one listing of each camera's recordings covering
            // its events' extent (a file of any profile counts), checked by binary search.
            var now = DateTime.UtcNow;
            var checkers = new Dictionary<string, RecordedCheck>(StringComparer.OrdinalIgnoreCase);
            foreach (var cameraEvents in events.GroupBy(e => e.Camera, StringComparer.OrdinalIgnoreCase))
            {
                var eventsFrom = cameraEvents.Min(e => e.StartUtc);
                // An event still going on counts as reaching now.
                var eventsTo = cameraEvents.Max(e => e.EndUtc ?? now);
                var camera = _server._cameras.Find(cameraEvents.Key);
                // The earliest start among the profiles' files still being written stands for the
                // running recording. Null means none is being written.
                var current = camera?.Profiles.Select(p => p.CurrentRecording)
                                      .OfType<JournalRecording>().Min(f => (DateTime?)f.StartUtc);
                checkers[cameraEvents.Key] = new RecordedCheck(
                    journal.Recordings(cameraEvents.Key, null, eventsFrom, eventsTo), current);
            }

            // Every event's camera has an entry in checkers, since it was built from the same
            // events.
            var result = events
                .Select(e => new EventInfo(e.Id, e.Camera, e.Kind, e.Source, e.Detail, e.StartUtc, e.EndUtc,
                    checkers[e.Camera].Covers(e.StartUtc, e.EndUtc ?? now)))
                .ToList();
            return new EventListMessage("events", result);
        }

        private object ListRecordingDays(ListRecordingDaysRequest? request)
        {
            if (_server._journal is not { } journal)
                return new ErrorMessage("error", "listRecordingDays", "This NVR keeps no event journal.");

            var boundaries = request?.Boundaries ?? Array.Empty<DateTime>();
            // N days are bounded by N + 1 instants, so at most 400 boundaries are accepted.
            if (boundaries.Count > MaxDaysPerRequest + 1)
                return new ErrorMessage("error", "listRecordingDays", $"Ask for at most {MaxDaysPerRequest} days at once.");

            // Whose cameras may be asked about — all of them, or the one named.
            List<string> cameras;
            lock (_server._config.Sync)
                cameras = _server._config.Cameras.Select(c => c.Id).Where(id => _user!.MaySee(id)).ToList();

            if (!string.IsNullOrEmpty(request?.Camera))
                cameras = cameras.Where(id => string.Equals(id, request.Camera, StringComparison.OrdinalIgnoreCase)).ToList();

            var days = journal.RecordedIntervals(cameras, boundaries);

            // The file still being written is in no archive yet, and a day whose only footage is that
            // one must not be told there is none — a player leaps over empty days, so it would never
            // come to the one being recorded this minute. (A day asked about in the future comes back
            // empty regardless: its start is after now.)
            var now = DateTime.UtcNow;
            var current = cameras
                .Select(id => _server._cameras.Find(id))
                .OfType<Camera>()
                .SelectMany(camera => camera.Profiles)
                .Select(profile => profile.CurrentRecording)
                .OfType<JournalRecording>()
                .ToList();

            // Day i runs from boundaries[i] to boundaries[i + 1].
            for (var i = 0; i < days.Count; i++)
            {
                if (days[i]) continue;

                var from = boundaries[i].ToUniversalTime();
                var to = boundaries[i + 1].ToUniversalTime();
                // A file still being written marks a day recorded when it started before the day's
                // end and the day has begun.
                if (current.Any(r => r.StartUtc < to && now > from))
                    days[i] = true;
            }

            return new RecordingDaysMessage("recordingDays", days);
        }

        /// <summary>
        /// Every profile's recordings between <paramref name="from"/> and <paramref name="to"/>: the
        /// main profile's first, then the others by how late their footage reaches.
        /// </summary>
        private List<JournalRecording> AllFilesFor(NvrJournal journal, string cameraId,
                                                   DateTime from, DateTime to, out string? mainProfile)
        {
            // The main profile's name is taken while the camera is in memory. When it is not, this
            // is null and no profile is put first.
            mainProfile = _server._cameras.Find(cameraId)?.FindProfile(null)?.Name;

            var files = journal.Recordings(cameraId, null, from, to);

            if (_server._cameras.Find(cameraId) is { } camera)
            {
                // Each profile's file still being written, when it overlaps the window and the
                // journal does not list it yet.
                foreach (var profile in camera.Profiles)
                {
                    var current = profile.CurrentRecording;
                    // The file being written is added once. Files are matched by path without
                    // regard to case, so a journal entry for the same file is not doubled.
                    if (current is not null && current.EndUtc >= from && current.StartUtc <= to
                        && !files.Any(f => string.Equals(f.Path, current.Path, StringComparison.OrdinalIgnoreCase)))
                        files.Add(current);
                }
            }

            var main = mainProfile;

            // The latest end per profile: the profile whose footage reaches furthest comes first
            // after the main one.
            var latest = files.GroupBy(f => f.Profile, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.Max(f => f.EndUtc), StringComparer.OrdinalIgnoreCase);
            // Main-profile files come first. The other profiles follow ordered by their own latest
            // end, then by start within a profile. The key is looked up per profile, so every file
            // of one profile ranks together.
            return files.OrderBy(f => !string.Equals(f.Profile, main, StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(f => latest[f.Profile])
                        .ThenBy(f => f.StartUtc)
                        .ToList();
        }

        /// <summary>
        /// The recordings that make one continuous history across profiles: files taken in
        /// <see cref="AllFilesFor"/>'s order, each kept unless the ones already kept cover it.
        /// </summary>
        private List<JournalRecording> HistoryFor(NvrJournal journal, string cameraId,
                                                  DateTime from, DateTime to, out string? mainProfile)
        {
            // The candidates come main profile first, then by latest reach. A file is kept only if
            // the files kept before it leave a hole in it, so lower-ranked profiles only fill what
            // better ones lack.
            var candidates = AllFilesFor(journal, cameraId, from, to, out mainProfile);

            var selected = new List<JournalRecording>();
            foreach (var file in candidates)
            {
                if (!Covered(file, selected)) selected.Add(file);
            }

            return selected.OrderBy(f => f.StartUtc).ToList();

            // Whether the files already kept cover this one's whole extent, with no hole of more
            // than three seconds.
            static bool Covered(JournalRecording file, List<JournalRecording> by)
            {
                var position = file.StartUtc;
                foreach (var better in by.OrderBy(f => f.StartUtc))
                {
                    // Kept files ending before the position add nothing. A file starting more than
                    // 3 s past the position leaves a hole, and since the files are sorted, no
                    // later one can close it.
                    if (better.EndUtc < position) continue;
                    if (better.StartUtc > position.AddSeconds(3)) return false; // a hole in the middle
                    if (better.EndUtc > position) position = better.EndUtc;
                    if (position >= file.EndUtc.AddSeconds(-3)) return true;
                }
                return position >= file.EndUtc.AddSeconds(-3);
            }
        }

        /// <summary>
        /// The recordings to play: of the profile asked for, or, with none asked for, of the one with
        /// footage at the asked moment (the main one first).
        /// </summary>
        private List<JournalRecording> FilesFor(NvrJournal journal, string cameraId, string? profileName,
                                                DateTime from, DateTime to, out string? profile)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                var candidates = AllFilesFor(journal, cameraId, from, to, out profile);
                if (candidates.Count == 0) return candidates;

                // The profile with footage at the asked moment; failing that, the one whose footage starts first.
                var chosen = (candidates.FirstOrDefault(f => f.StartUtc <= from && f.EndUtc >= from)
                              ?? candidates.OrderBy(f => f.StartUtc).First()).Profile;
                profile = chosen;
                return candidates
                    .Where(f => string.Equals(f.Profile, chosen, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.StartUtc)
                    .ToList();
            }

            var camera = _server._cameras.Find(cameraId);
            var named = camera?.FindProfile(profileName);
            // An unknown profile name is still used as given, so the journal lookup returns what
            // it has under that name.
            profile = named?.Name ?? profileName;

            var files = journal.Recordings(cameraId, profile, from, to);

            // The file still being written, which the journal may not list yet.
            var current = named?.CurrentRecording;
            if (current is not null && current.EndUtc >= from && current.StartUtc <= to
                && !files.Any(f => string.Equals(f.Path, current.Path, StringComparison.OrdinalIgnoreCase)))
                files.Add(current);

            // Without a profile name, the first file's profile is the one played.
            if (profile is null && files.Count > 0)
            {
                profile = files[0].Profile;
                string chosen = profile;
                files = files.Where(f => string.Equals(f.Profile, chosen, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return files;
        }

        /// <summary>The recordings of a camera the user is allowed to see and that exists in the configuration.</summary>
        private bool MayPlay(string? cameraId)
        {
            // A camera must be both visible to the user and still in the configuration.
            if (string.IsNullOrEmpty(cameraId) || !_user!.MaySee(cameraId)) return false;
            lock (_server._config.Sync)
                return _server._config.Cameras.Any(c => string.Equals(c.Id, cameraId, StringComparison.OrdinalIgnoreCase));
        }

        private object ListRecordings(ListRecordingsRequest? request)
        {
            if (_server._journal is not { } journal)
                return new ErrorMessage("error", "listRecordings", "This NVR keeps no event journal.");

            if (!MayPlay(request?.Camera))
                return new ErrorMessage("error", "listRecordings", $"No camera '{request?.Camera}'.");

            // With no bounds given, the window runs from a day before to one minute from now.
            var to = request!.ToUtc?.ToUniversalTime() ?? DateTime.UtcNow.AddMinutes(1);
            var from = request.FromUtc?.ToUniversalTime() ?? to.AddDays(-1);

            // With no profile named, the timeline is the history across all profiles. With one
            // named, it covers that profile alone.
            var files = string.IsNullOrEmpty(request.Profile)
                ? HistoryFor(journal, request.Camera!, from, to, out var profile)
                : FilesFor(journal, request.Camera!, request.Profile, from, to, out profile);

            // What the player draws as recording bars: files that follow one another within two
            // seconds merge into one span, whatever their profile.
            var spans = new List<RecordingInfo>();
            foreach (var file in files.OrderBy(f => f.StartUtc))
            {
                // Files starting no more than 2 s after the last span's end join it. A file inside
                // the span never shortens it, because the end only grows. Bytes add up even where
                // files overlap.
                if (spans.Count > 0 && file.StartUtc <= spans[^1].EndUtc.AddSeconds(2))
                {
                    var last = spans[^1];
                    spans[^1] = last with
                    {
                        EndUtc = file.EndUtc > last.EndUtc ? file.EndUtc : last.EndUtc,
                        Bytes = last.Bytes + file.Bytes,
                    };
                }
                else
                    spans.Add(new RecordingInfo(file.StartUtc, file.EndUtc, file.Bytes));
            }

            return new RecordingListMessage("recordings", request.Camera!, profile ?? "", spans,
                Clips(journal, request.Camera!, spans, from, to));
        }

        /// <summary>
        /// Splits the recorded spans into motion and scheduled clips.
        ///
        /// A motion clip runs from an event's start less the pre-motion seconds until its end plus
        /// the post-motion seconds, the event's hold and a second and a half. A scheduled clip no
        /// longer than <see cref="Sliver"/> next to a motion clip is folded into it; one with
        /// nothing adjoining is kept.
        /// </summary>
        private List<RecordedClip> Clips(NvrJournal journal, string cameraId, List<RecordingInfo> spans,
                                         DateTime from, DateTime to)
        {
            var clips = new List<RecordedClip>();
            if (spans.Count == 0) return clips;

            TimeSpan pre, post;
            lock (_server._config.Sync)
            {
                var motion = _server._config.Cameras.FirstOrDefault(c =>
                    string.Equals(c.Id, cameraId, StringComparison.OrdinalIgnoreCase))?.Motion;
                // The pre-motion range is 0–120 s and post-motion 0–3600 s, with 3 s each when the
                // camera or its settings are gone.
                pre = TimeSpan.FromSeconds(Math.Clamp(motion?.PreMotionSeconds ?? 3, 0, 120));
                post = TimeSpan.FromSeconds(Math.Clamp(motion?.PostMotionSeconds ?? 3, 0, 3600));
            }

            // An event's clip reaches past its end by the post-motion seconds, EventHold and 1.5
            // s. With the default 3 s post-motion this is 3 + 3 + 1.5 = 7.5 s.
            var slack = post + EventHold + TimeSpan.FromSeconds(1.5);
            // Events are fetched from one slack before the first span to one pre-motion after the
            // last. This catches those whose padded extent reaches into the spans, up to 10,000 of
            // them.
            var events = journal.Events(new[] { cameraId }, spans[0].StartUtc - slack,
                                        spans[^1].EndUtc + pre, 10000)
                .OrderBy(e => e.StartUtc)
                .ToList();

            // The alarm extents around the spans, merged where they overlap.
            var alarms = new List<(DateTime Start, DateTime End)>();
            foreach (var e in events)
            {
                var start = e.StartUtc - pre;
                // An event still going on is taken to end now.
                var end = (e.EndUtc ?? DateTime.UtcNow) + slack;
                // Events are ordered by start, so each one either extends the last extent or
                // begins a new one. An extent only grows, so a short event inside a long one
                // changes nothing.
                if (alarms.Count > 0 && start <= alarms[^1].End)
                    alarms[^1] = (alarms[^1].Start, end > alarms[^1].End ? end : alarms[^1].End);
                else
                    alarms.Add((start, end));
            }

            // Each span cut into the pieces inside an alarm extent (motion) and the rest (scheduled).
            foreach (var span in spans)
            {
                var t = span.StartUtc;
                foreach (var alarm in alarms)
                {
                    // The alarm list is sorted and non-overlapping, so the cursor t only moves
                    // forward through a span.
                    if (alarm.End <= t || alarm.Start >= span.EndUtc) continue;
                    var s = alarm.Start > t ? alarm.Start : t;
                    var e = alarm.End < span.EndUtc ? alarm.End : span.EndUtc;
                    Add(t, s, ClipKinds.Scheduled);
                    Add(s, e, ClipKinds.Motion);
                    t = e;
                }
                Add(t, span.EndUtc, ClipKinds.Scheduled);
            }

            void Add(DateTime s, DateTime e, string kind)
            {
                // Pieces shorter than a second are dropped. The clips can therefore leave small
                // holes in a span.
                if (e - s >= TimeSpan.FromSeconds(1)) clips.Add(new RecordedClip(s, e, kind));
            }

            for (var i = 0; i < clips.Count; i++)
            {
                var clip = clips[i];
                if (clip.Kind != ClipKinds.Scheduled || clip.EndUtc - clip.StartUtc > Sliver) continue;

                // A short scheduled clip is folded into a motion clip that ends within a second
                // before it. Failing that, it joins one that starts within a second after it. The
                // index steps back after the removal so the next clip is not skipped.
                var before = i > 0 && clips[i - 1].Kind == ClipKinds.Motion && clips[i - 1].EndUtc >= clip.StartUtc.AddSeconds(-1);
                var after = i + 1 < clips.Count && clips[i + 1].Kind == ClipKinds.Motion && clips[i + 1].StartUtc <= clip.EndUtc.AddSeconds(1);
                if (before) { clips[i - 1] = clips[i - 1] with { EndUtc = clip.EndUtc }; clips.RemoveAt(i--); }
                else if (after) { clips[i + 1] = clips[i + 1] with { StartUtc = clip.StartUtc }; clips.RemoveAt(i--); }
            }

            return clips;
        }

        /// <summary>
        /// Sends recordings as camera-shaped frames, paced by the recorded timestamps — the same
        /// stream <c>stream</c> produces. Gaps in the recordings are played as discontinuities, not
        /// waited out; a speed of zero or less sends as fast as the connection takes it.
        /// </summary>
        /// <returns>False when the client went away.</returns>
        private bool Playback(PlaybackRequest? request)
        {
            if (_server._journal is not { } journal)
            {
                Send(new ErrorMessage("error", "playback", "This NVR keeps no event journal."));
                return true;
            }

            if (request is null || !MayPlay(request.Camera))
            {
                Send(new ErrorMessage("error", "playback", $"No camera '{request?.Camera}'."));
                return true;
            }

            var from = request.FromUtc.ToUniversalTime();
            var to = request.ToUtc?.ToUniversalTime() ?? DateTime.MaxValue;
            // With no end given, the files are looked up to a day ahead. This is wide enough to
            // include the file still being written, while playback itself stops at
            // DateTime.MaxValue, which is never reached.
            var files = FilesFor(journal, request.Camera, request.Profile, from, to == DateTime.MaxValue ? DateTime.UtcNow.AddDays(1) : to,
                                 out var profile);
            if (files.Count == 0)
            {
                Send(new ErrorMessage("error", "playback", $"Nothing is recorded of '{request.Camera}' from {from.ToLocalTime():g}."));
                return true;
            }

            var speed = request.Speed;
            // The flag is reset for each playback, since one connection may play several in turn.
            _stopPlayback = false;

            // Audio rides along at normal speed and when fetching: at any other speed the player
            // could not pair it with the pictures.
            var withAudio = request.Audio && (speed == 1 || speed <= 0);

            RecordedAudioTrack? audioTrack = null;
            var audioHeader = new byte[AudioFrameHeader.Size];
            var lastAudioWall = DateTime.MinValue;
            var audioFresh = true;
            var audioSent = 0;

            Log.Log(speed > 0 ? LogLevel.Information : LogLevel.Debug,
                "{User} from {Remote}: playback of {Camera}/{Profile} from {From:u}{Speed}",
                _user!.Name, _remote, request.Camera, profile, from,
                speed > 0 && speed != 1 ? $" at {speed:0.##}x" : speed <= 0 ? " (fetch)" : "");

            var header = new byte[VideoFrameHeader.Size];
            var prefix = new byte[5];
            var body = new MemoryStream();
            var clock = Stopwatch.StartNew();
            var started = false;

            // The seconds of recording played so far, gaps squeezed out; at a speed, a frame is sent
            // when the clock reaches played / speed.
            var sequence = 0L;
            var played = 0d;
            var lastWall = DateTime.MinValue;

            string end = "End of the recording.";
            var sent = 0;
            foreach (var file in files)
            {
                if (_stopPlayback) break;
                // A later file starts only while the end reason is still the default. Passing the
                // asked end time in one file stops the rest.
                if (end != "End of the recording.") break;

                RecordedFile reader;
                try { reader = RecordedFile.Open(file.Path); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    // An unreadable file is skipped, and playback goes on with the next. If no
                    // file opens, the stream start is never sent, and the error after the loop
                    // reports that.
                    Log.LogWarning("Playback: {Path} cannot be read: {Message}", file.Path, ex.Message);
                    continue;
                }

                using (reader)
                {
                    if (!started)
                    {
                        started = true;
                        // The audio is announced only when the first file carries it.
                        if (withAudio && reader.Audio is { } first)
                        {
                            audioTrack = first;
                            Send(new StreamStartMessage("streamStart", request.Camera, profile ?? "", reader.Codec,
                                reader.Width, reader.Height, 90000, 0, 0,
                                first.Codec, first.SampleRate, first.Channels,
                                first.Config is { Length: > 0 } c ? Convert.ToBase64String(c) : null));
                        }
                        else Send(new StreamStartMessage("streamStart", request.Camera, profile ?? "", reader.Codec,
                            reader.Width, reader.Height, 90000, 0, 0));
                    }

                    // Audio only when this file carries what was announced — a file without it
                    // gets pictures alone.
                    var audio = audioTrack is not null && reader.Audio is { } runTrack
                                && runTrack.Codec == audioTrack.Codec && runTrack.SampleRate == audioTrack.SampleRate
                                && runTrack.Channels == audioTrack.Channels;
                    IEnumerable<RecordedMedia> media = audio
                        ? reader.Media()
                        : reader.Frames().Select(f => new RecordedMedia(f.Time90k, false, f.IsKeyFrame, f.AnnexB, 0));

                    // The file's own clock starts at its first sample.
                    ulong? base90 = null;

                    // Pictures may only start at a key frame.
                    var needKey = true;

                    void Emit(RecordedMedia item, DateTime wall)
                    {
                        if (item.IsAudio) { EmitAudio(item, wall); return; }
                        EmitVideo(new RecordedFrame(item.Time90k, item.IsKeyFrame, item.Data), wall);
                    }

                    void EmitAudio(RecordedMedia audio, DateTime wall)
                    {
                        // No audio is sent before the first key frame has gone out, because its
                        // time is measured from the last picture.
                        if (needKey || lastWall == DateTime.MinValue) return;

                        // Audio is placed on the played time by its distance from the last picture.
                        var wallGap = wall - lastWall;
                        // Sound more than PlaybackGap after the last picture belongs to a gap the
                        // video has not crossed yet. It is dropped, and the next sound is marked
                        // fresh.
                        if (wallGap > PlaybackGap) { audioFresh = true; return; }

                        // A stretch without audio makes the next sound a fresh start.
                        if (lastAudioWall != DateTime.MinValue && audioTrack!.SampleRate > 0
                            && (wall - lastAudioWall).TotalSeconds > 0.25)
                            audioFresh = true;
                        lastAudioWall = wall;

                        // The audio time is not divided by speed. Audio only rides at speed 1 or
                        // with no pacing, and in both cases played time and wire time are the
                        // same.
                        var at = played + wallGap.TotalSeconds;
                        if (speed > 0)
                        {
                            while (clock.Elapsed.TotalSeconds < at)
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(Math.Min(at - clock.Elapsed.TotalSeconds, 0.2)));
                                if (ClientGone()) { _stopPlayback = true; return; }
                            }
                        }

                        var soundFlags = audioFresh ? AudioFrameHeader.Discontinuity : (byte)0;
                        audioFresh = false;
                        WriteAudio(audioHeader, prefix, audio.Data, soundFlags, (uint)(long)(at * 90000), wall.Ticks, audio.AudioSamples);
                        audioSent++;
                    }

                    void EmitVideo(RecordedFrame frame, DateTime wall)
                    {
                        if (needKey && !frame.IsKeyFrame) return;

                        var flags = frame.IsKeyFrame ? VideoFrameHeader.KeyFrame : (byte)0;
                        body.SetLength(0);
                        // The file's parameter sets ride with a key frame that does not begin with its own.
                        if (frame.IsKeyFrame && reader.ParameterSets.Length > 0
                            && !StartsWithParameterSet(frame.AnnexB, reader.Codec))
                        {
                            flags |= VideoFrameHeader.HasParameterSets;
                            body.Write(reader.ParameterSets);
                        }
                        needKey = false;
                        if (lastWall != DateTime.MinValue)
                        {
                            var wallGap = wall - lastWall;
                            // A jump of more than PlaybackGap between pictures is played as a
                            // discontinuity and adds no time. For example, frames at 12:00:00 and
                            // 12:05:00 follow one another on the wire.
                            if (wallGap > PlaybackGap)
                            {
                                flags |= VideoFrameHeader.Discontinuity;
                                wallGap = TimeSpan.Zero;
                                audioFresh = true;
                            }
                            played += wallGap.TotalSeconds;
                        }
                        lastWall = wall;

                        body.Write(frame.AnnexB);

                        if (speed > 0)
                        {
                            // Pacing uses the played time divided by speed. At speed 2, a frame 10
                            // s into the footage is sent when the stopwatch reaches 5 s. Gaps
                            // longer than PlaybackGap add nothing to played, so they pass at once.
                            var at = played / speed;
                            while (clock.Elapsed.TotalSeconds < at)
                            {
                                // The sleep lasts at most 0.2 s at a time, so a client that leaves
                                // is noticed within that much even during a long wait.
                                Thread.Sleep(TimeSpan.FromSeconds(Math.Min(at - clock.Elapsed.TotalSeconds, 0.2)));
                                if (ClientGone()) { _stopPlayback = true; return; }
                            }
                        }

                        // Played time in seconds, on a 90 kHz clock.
                        var time = speed > 0 ? played / speed : played;
                        WriteVideo(header, prefix, body, flags, ++sequence, (uint)(long)(time * 90000), wall.Ticks);
                        sent++;
                    }

                    // Before the asked moment: what follows the latest key frame, held until the
                    // moment is reached so the picture can be decoded from there.
                    var preroll = new List<(RecordedMedia Media, DateTime Wall)>();
                    // After the first file has sent anything, later files need no preroll and play
                    // from their first key frame.
                    var reached = lastWall != DateTime.MinValue;
                    foreach (var item in media)
                    {
                        base90 ??= item.Time90k;
                        var elapsed = item.Time90k > base90.Value ? item.Time90k - base90.Value : 0;

                        // The sample time is turned into wall time from the file's start: one 90
                        // kHz unit is 10,000,000 / 90,000 ≈ 111.1 ticks. A sample 90,000 units in
                        // lands one second after StartUtc. A time below the first sample's is
                        // treated as zero.
                        var wall = file.StartUtc.AddTicks((long)(elapsed * (10_000_000d / 90000)));
                        if (wall > to) { end = "End of the requested time."; break; }

                        // Nothing at or before what was already sent, where files overlap.
                        if (item.IsAudio ? wall <= lastAudioWall : wall <= lastWall) continue;

                        if (!reached)
                        {
                            if (wall < from)
                            {
                                // Before the asked moment, each key frame restarts the held run.
                                // Nothing is held until a key frame has been seen, so the preroll
                                // always starts decodable. Audio held this way is sent along with
                                // the pictures.
                                if (!item.IsAudio && item.IsKeyFrame) preroll.Clear();
                                if ((item.IsAudio || !item.IsKeyFrame) && preroll.Count == 0) continue;
                                preroll.Add((item, wall));
                                continue;
                            }

                            reached = true;
                            foreach (var (held, heldWall) in preroll)
                            {
                                Emit(held, heldWall);
                                if (_stopPlayback) break;
                            }
                            preroll.Clear();
                        }

                        if (_stopPlayback) break;
                        Emit(item, wall);
                        if (_stopPlayback) break;
                    }
                }
            }

            if (!started)
            {
                Send(new ErrorMessage("error", "playback", "The recordings could not be read."));
                return true;
            }

            if (!_stopPlayback)
                Send(new StreamEndMessage("streamEnd", request.Camera, profile ?? "", end));

            Log.Log(speed > 0 ? LogLevel.Information : LogLevel.Debug, "{User} from {Remote}: playback of {Camera}/{Profile} ended - {Reason} ({Frames} frames{Audio})",
                _user!.Name, _remote, request.Camera, profile, _stopPlayback ? "client went away" : end, sent,
                audioTrack is not null ? $", {audioSent} audio" : "");

            // True only when the footage ran out or reached the asked end. The connection loop
            // ends the connection otherwise.
            return !_stopPlayback;
        }

        /// <summary>
        /// Whether a key frame's data already begins with a parameter set (an SPS, or for H.265 a
        /// VPS or SPS), so the file's own sets need not be sent with it.
        /// </summary>
        private static bool StartsWithParameterSet(byte[] annexB, string codec)
        {
            // Leading zero bytes are skipped whatever their count, so both the three-byte and the
            // four-byte start code are accepted. The byte after the zeros must be 1, and a NAL
            // header byte must follow it.
            var at = 0;
            while (at < annexB.Length && annexB[at] == 0) at++;
            if (at >= annexB.Length - 1 || annexB[at] != 1) return false;

            var first = annexB[at + 1];
            // H.265 keeps the NAL unit type in bits 1–6 of the first header byte, and types 32 and
            // 33 are VPS and SPS. H.264 keeps it in the low five bits, and type 7 is SPS. For
            // example, 0x40 gives (0x40 >> 1) & 0x3F = 32, and 0x67 gives 0x67 & 0x1F = 7.
            return codec == "H265" ? ((first >> 1) & 0x3F) is 32 or 33
                                   : (first & 0x1F) == 7;
        }

        /// <summary>Whether the client has let go (closed the connection or stopped sending).</summary>
        private bool ClientGone()
        {
            // Poll reports readable both when data waits and when the peer has closed. Only
            // readable with nothing available means the connection ended. A read error also counts
            // as gone.
            try { return _client.Client.Poll(0, SelectMode.SelectRead) && _client.Client.Available == 0; }
            catch (Exception) { return true; }
        }
    }

    private sealed class LoginThrottle
    {
        private readonly ServerSettings _settings;

        /// <summary>
        /// What identifies a failed attempt: a hash with a per-run key, not the attempt itself, so
        /// what was typed is not held beyond the call.
        /// </summary>
        public static byte[] AttemptKey(string user, string? password) =>
            System.Security.Cryptography.HMACSHA256.HashData(
                AttemptSecret, System.Text.Encoding.UTF8.GetBytes(user.ToLowerInvariant() + "\n" + password));

        /// <summary>
        /// The key is new on each run, so attempt keys from an earlier run never match.
        /// </summary>
        private static readonly byte[] AttemptSecret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

        /// <summary>Per address, the failures still inside the window and when its shut-out ends.</summary>
        private readonly Dictionary<IPAddress, (Queue<(DateTime At, byte[]? Attempt)> FailedAt, DateTime LockedUntil)> _byAddress = new();

        public LoginThrottle(ServerSettings settings) => _settings = settings;

        /// <summary>Whether the address is shut out right now.</summary>
        public bool IsLockedOut(IPAddress address)
        {
            lock (_byAddress)
                return _byAddress.TryGetValue(address, out var record) && record.LockedUntil > DateTime.UtcNow;
        }

        /// <summary>
        /// Counts a failed attempt.
        ///
        /// An attempt identical to one the address failed at recently is not counted — a client
        /// that keeps retrying the same credentials would otherwise be shut out by its own
        /// reconnects.
        /// </summary>
        public (bool Counted, bool LockedOut) Failed(IPAddress address, byte[]? attempt)
        {
            var now = DateTime.UtcNow;
            lock (_byAddress)
            {
                if (!_byAddress.TryGetValue(address, out var record))
                    record = (new Queue<(DateTime, byte[]?)>(), DateTime.MinValue);

                // Failures older than FailureWindowSeconds are dropped before the count. With a
                // window of 300 s, failures at 0 s and 400 s count as one each.
                while (record.FailedAt.Count > 0 && now - record.FailedAt.Peek().At > TimeSpan.FromSeconds(_settings.FailureWindowSeconds))
                    record.FailedAt.Dequeue();

                // The same attempt again: not counted.
                if (attempt is not null && record.FailedAt.Any(f => f.Attempt is not null
                       && f.Attempt.AsSpan().SequenceEqual(attempt)))
                {
                    _byAddress[address] = record;

                    return (Counted: false, LockedOut: false);
                }

                record.FailedAt.Enqueue((now, attempt));

                // A MaxFailedLogins of zero or less never locks out. Otherwise the lockout comes
                // on the failure that reaches the maximum, and the count starts again from empty
                // afterwards.
                var lockedOut = _settings.MaxFailedLogins > 0 && record.FailedAt.Count >= _settings.MaxFailedLogins;
                if (lockedOut)
                {
                    record.LockedUntil = now.AddSeconds(_settings.LockoutSeconds);
                    record.FailedAt.Clear();
                }

                _byAddress[address] = record;

                // Many addresses can come and go; do not grow without bound.
                if (_byAddress.Count > 10000) Prune(now);

                return (Counted: true, LockedOut: lockedOut);
            }
        }

        public void Succeeded(IPAddress address)
        {
            lock (_byAddress) _byAddress.Remove(address);
        }

        private void Prune(DateTime now)
        {
            // Failures past the window no longer count, whether or not their address came back
            // to have them dropped.
            var window = TimeSpan.FromSeconds(_settings.FailureWindowSeconds);
            foreach (var address in _byAddress
                         .Where(kv => kv.Value.LockedUntil < now && kv.Value.FailedAt.All(f => now - f.At > window))
                         .Select(kv => kv.Key)
                         .ToList())
                _byAddress.Remove(address);
        }
    }
}

using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace Nvr;

/// One authenticated connection to the NVR.
public sealed class NvrClient : IDisposable
{
    /// How long between pings on an open connection. The NVR may stop serving a connection that stays silent, so
    /// "ping" is written and its "pong" read back. Settable so tests can make the moment arrive.
    public static TimeSpan PingInterval { get; set; } = TimeSpan.FromSeconds(30);

    private readonly TcpClient _tcp;
    private readonly SslStream _tls;
    /// Stops being useful the moment the connection does: it checks _closed.
    private readonly Thread _pinger;
    private volatile bool _closed;
    /// Everything that writes to or reads from the socket. Without it the pinger could write between a Request's
    /// write and its read and take its reply for the one Request was waiting for.
    private readonly object _requestLock = new();
    /// Everything needed to dial again for streams and tunnels.
    private string _host = "";
    private int _port;
    private string _password = "";

    private NvrClient(TcpClient tcp, SslStream tls, string fingerprint, string user, CameraListMessage cameras)
    {
        _tcp = tcp;
        _tls = tls;
        Fingerprint = fingerprint;
        User = user;
        Cameras = cameras;

        _pinger = new Thread(PingLoop) { IsBackground = true, Name = "NVR client ping" };
        _pinger.Start();
    }

    /// Hex of the pinned certificate's SHA-256.
    public string Fingerprint { get; }
    public string User { get; }

    /// A server administrator, as NvrUsers decides it for this user.
    public bool IsAdmin => NvrUsers.IsAdmin(User);

    /// Which level of access this user has on this NVR, as the server reports it in "cameras". An NVR that does not
    /// send one is treated as administrating or viewing, depending on IsAdmin.
    public string Role => Cameras.Role ?? (IsAdmin ? "admin" : "viewer");

    /// Whether this user may change this NVR's groups, cameras and users.
    public bool CanManage => UserRoles.CanManage(Role);

    public CameraListMessage Cameras { get; private set; }
    public bool Connected => !_closed;

    /// Whether the NVR wants this user's password changed before anything else.
    public bool PasswordChangeRequired => Cameras.PasswordChangeRequired;

    /// Start a live stream of one camera over a new connection with this client's user and certificate pin.
    public NvrStream OpenStream(string cameraId, Func<CameraInfo, string>? chooseProfile = null) =>
        NvrStream.Open(_host, _port, User, _password, f => string.Equals(f, Fingerprint, StringComparison.OrdinalIgnoreCase), cameraId, chooseProfile);

    /// A TCP tunnel to one of this NVR's own cameras. Uses this connection's user and certificate pin, not whatever
    /// is selected for the gateway.
    public NvrTunnel OpenTunnel(string cameraId, int? cameraPort = null) =>
        NvrTunnel.Connect(_host, _port, User, _password, f => string.Equals(f, Fingerprint, StringComparison.OrdinalIgnoreCase), cameraId, cameraPort);

    public static NvrClient Connect(string host, int port, string user, string password,
                                    Func<string, bool> trustCertificate, TimeSpan? timeout = null)
    {
        (var tcp, var tls, var fingerprint, var cameras) = Open(host, port, user, password, trustCertificate, timeout);
        tcp.ReceiveTimeout = (int)TimeSpan.FromSeconds(60).TotalMilliseconds; // later replies may come slowly on busy systems
        return new NvrClient(tcp, tls, fingerprint, user, cameras) { _host = host, _port = port, _password = password };
    }

    /// The authenticated connection and its certificate, without the connection's own behaviours (the request lock
    /// and the keep-alive ping).
    /// Start where there were already tokens, otherwise serialised per NVR and user (NvrSessionTokens.Gate), so only
    /// one caller pays for the password exchange at a time. Never waited on forever.
    internal static (TcpClient tcp, SslStream tls, string fingerprint, CameraListMessage cameras) Open(
        string host, int port, string user, string password, Func<string, bool> trustCertificate, TimeSpan? timeout) =>
        Open(host, port, user, password, trustCertificate, timeout, null) is var r ? (r.tcp, r.tls, r.fingerprint, r.cameras) : default;

    /// Ask `firstRequest` for the first frame while the token handshake is still going, with the camera list (or its
    /// stamp): the login frame leaves at the same moment as it would have on its own, so neither is waiting for a
    /// round trip the other pays. A first frame that turns out not to fit - the camera list has changed, or it needs
    /// a new token - is not returned, and the login falls back to the password.
    internal static (TcpClient tcp, SslStream tls, string fingerprint, CameraListMessage cameras, object? first) Open(
        string host, int port, string user, string password, Func<string, bool> trustCertificate, TimeSpan? timeout,
        Func<CameraListMessage, object?>? firstRequest)
    {
        // Set only when this call holds the login gate: then it alone does the password exchange
        // and must release the gate afterwards, whatever happens.
        bool gateOpen = false;
        if (NvrSessionTokens.Find(host, port, user, password) == null)
        {
            var gate = NvrSessionTokens.Gate(host, port, user, password, always: false);
            // Another connection for the same NVR and user may be logging in with the password: wait for it rather
            // than pay for a second password exchange, but never past the timeout.
            if (gate != null)
            {
                // Wait(0) takes the gate if nobody holds it. A caller that had to wait does not do
                // the login itself; it lets go and looks for the token the other caller left.
                if (gate.Wait(0))
                    gateOpen = true;
                else if (gate.Wait(timeout ?? TimeSpan.FromSeconds(15)))
                    gate.Release(); // only to let go of it: the token it left is looked up below
            }
        }
        // The gate is released with always: true so that the release reaches the same gate even if
        // it was not found earlier, and it happens on failure as well as success, so no waiter is
        // kept until its timeout.
        if (gateOpen)
            try { return PasswordLogin(host, port, user, password, trustCertificate, timeout); }
            finally { NvrSessionTokens.Gate(host, port, user, password, always: true).Release(); }

        // Looked up again, because a login that finished while this caller waited may have left a
        // token.
        var token = NvrSessionTokens.Find(host, port, user, password);
        if (token != null)
        {
            var (tcp, tls, fingerprint) = Connect(host, port, trustCertificate, timeout);
            try
            {
                // The first request is only built when there is a cached list to build it from,
                // and the stamp is only sent then, since an "unchanged" reply is only useful with
                // that list.
                bool overlap = firstRequest != null && token.Cameras != null;
                Protocol.WriteJson(tls, new LoginRequest("login", user, null, token.Token, WantToken: false,
                    ListStamp: overlap ? token.Stamp : null));
                // Written right after the login frame and before any reply is read, so both travel
                // together and no round trip comes between them.
                object? first = overlap ? firstRequest!(token.Cameras) : null;
                if (first != null)
                    Protocol.WriteJson(tls, first);

                // The 1 MiB limit applies to the login reply only; RequestRaw allows 16 MiB for
                // later replies.
                var reply = Protocol.ReadFrame(tls, Protocol.MaxJsonFrame);
                // Only a frame of kind 1 can hold the cameras message. Anything else, or a frame
                // that is null, counts as a refusal.
                var answer = reply is { Kind: Protocol.KindJson } ? Deserialize(reply.Value.Payload) : null;
                if (answer != null)
                {
                    // "unchanged" refers to the list that was sent with the token, so that is the list used; anything
                    // with a list of its own is remembered under the stamp it acknowledges.
                    var cameras = answer.Unchanged && token.Cameras != null ? token.Cameras : answer;
                    // An unchanged reply has no list or stamp of its own, so storing it would
                    // replace the cached list with an empty one.
                    if (!answer.Unchanged)
                        NvrSessionTokens.Update(host, port, user, password, token.Token, answer.ListStamp, answer);
                    // The first request stands when the list is unchanged, or when it would be built the same from the
                    // list now in use.
                    if (first == null
                        || answer.Unchanged
                        || System.Text.Json.JsonSerializer.Serialize(firstRequest!(cameras), Protocol.Json)
                        == System.Text.Json.JsonSerializer.Serialize(first, Protocol.Json))
                        return (tcp, tls, fingerprint, cameras, first);
                }
                else
                    // Refused: the token is no good any more.
                    NvrSessionTokens.Forget(host, port, user, password, token.Token);
            }
            catch (IOException) { NvrSessionTokens.Forget(host, port, user, password, token.Token); /* connection is gone: fall through to a password login */ }
            // Reached on a refusal, on a lost connection, or when a first request was already sent
            // for a list that no longer applies. That connection cannot be reused in any of these
            // cases, so it is closed before the password login below.
            tls.Dispose();
            tcp.Dispose();
        }
        return PasswordLogin(host, port, user, password, trustCertificate, timeout);
    }

    /// A login reply that is a cameras message, or null for anything else.
    private static CameraListMessage? Deserialize(byte[] payload)
    {
        try
        {
            var reply = JsonSerializer.Deserialize<CameraListMessage>(payload, Protocol.Json);
            return reply?.Type == "cameras" ? reply : null;
        }
        catch (JsonException) { return null; } // a reply that is not JSON: treated like any other refusal
    }

    private static (TcpClient tcp, SslStream tls, string fingerprint) Connect(string host, int port,
        Func<string, bool> trustCertificate, TimeSpan? timeout)
    {
        // Covers both the connect wait and the socket's read and write timeouts during the
        // handshake and login, so a silent NVR ends the attempt instead of hanging it.
        var effective = timeout ?? TimeSpan.FromSeconds(15);
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            // Wait rather than await: these methods are called from ordinary threads and must not require callers to
            // be async. The exceptions are translated below for human readers.
            if (!tcp.ConnectAsync(host, port).Wait(effective))
                throw new NvrException($"No answer from {host}:{port} within {effective.TotalSeconds:0} s.");
        }
        catch (AggregateException ae) when (ae.InnerException is SocketException se)
        {
            tcp.Dispose();
            throw new NvrException(se.SocketErrorCode == SocketError.HostNotFound
                ? $"'{host}' could not be found. Check the name, or use the NVR's IP address."
                : $"Could not connect to {host}:{port}: {se.Message}");
        }
        catch (NvrException)
        {
            tcp.Dispose();
            throw;
        }
        tcp.ReceiveTimeout = (int)effective.TotalMilliseconds;
        tcp.SendTimeout = (int)effective.TotalMilliseconds;

        // Set inside the validation callback. A non-empty fingerprint with trusted false shows
        // that the handshake failed because of the pin and not because of the network, and the
        // message below depends on that.
        string fingerprint = "";
        bool trusted = false;
        var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, certificate, _, _) =>
            {
                // With no certificate there is nothing to pin, so it is refused, and the
                // fingerprint stays empty.
                if (certificate == null)
                    return false;
                fingerprint = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
                trusted = trustCertificate(fingerprint);
                return trusted;
            });
        try
        {
            tls.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            });
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException)
        {
            tls.Dispose();
            tcp.Dispose();
            // The message about trust is only shown when the callback saw a certificate and
            // rejected it.
            throw new NvrException(fingerprint.Length > 0 && !trusted
                ? "The NVR's certificate was not trusted, so nothing was sent to it."
                : $"Secure connection to {host} failed: {ex.Message}");
        }

        return (tcp, tls, fingerprint);
    }

    /// Login with the user's password, remembering the session token that came back (if the server issues one) for
    /// next time.
    private static (TcpClient tcp, SslStream tls, string fingerprint, CameraListMessage cameras, object? first) PasswordLogin(
        string host, int port, string user, string password, Func<string, bool> trustCertificate, TimeSpan? timeout)
    {
        var (tcp, tls, fingerprint) = Connect(host, port, trustCertificate, timeout);
        CameraListMessage? cameras = null;
        try
        {
            // Only the password login asks for a session token. Token logins send WantToken:
            // false.
            Protocol.WriteJson(tls, new LoginRequest("login", user, password, null, WantToken: true));
            var reply = Protocol.ReadFrame(tls, Protocol.MaxJsonFrame);
            if (reply is { Kind: Protocol.KindJson })
                cameras = JsonSerializer.Deserialize<CameraListMessage>(reply.Value.Payload, Protocol.Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException) { /* read overran the connection timeout, the TLS stream broke or the reply was unreadable: treated as a refusal */ }

        // A null reply, a reply of another kind or a JSON reply of another type all end the same
        // way, because the NVR gives no reason when it closes the connection.
        if (cameras == null || cameras.Type != "cameras")
        {
            tls.Dispose();
            tcp.Dispose();
            throw new NvrException("The NVR closed the connection without answering: the user name or password is wrong, "
                + "or this computer has been shut out for a few minutes after too many failed attempts.");
        }

        // When a password change is required and no token came back, nothing is recorded, because
        // a token may still be issued once the password has been changed.
        if (cameras.SessionToken != null)
            NvrSessionTokens.Update(host, port, user, password, cameras.SessionToken, cameras.ListStamp, cameras);
        else if (!cameras.PasswordChangeRequired)
            // Sent even when there was nothing to forget: this NVR issues no tokens.
            NvrSessionTokens.IssuesNone(host, port, user, password);

        return (tcp, tls, fingerprint, cameras, null);
    }

    /// Send one already-built object and return the payload of the reply. Whether the reply means what was asked,
    /// and what an error message should say, is the caller's business.
    public T Request<T>(object request)
    {
        // The document is disposed once T has been deserialised from it, so T must not keep
        // references into the document.
        using var doc = RequestRaw(request);
        return doc.Deserialize<T>(Protocol.Json) ?? throw new NvrException("The NVR's reply was empty.");
    }

    /// The reply as it arrived. The returned document must be disposed.
    public JsonDocument RequestRaw(object request)
    {
        lock (_requestLock)
        {
            if (_closed)
                throw new NvrException("Not connected to the NVR.");
            try
            {
                Protocol.WriteJson(_tls, request);

                // Any number of "pong" replies may come first, and frames that are not JSON are skipped: this waits
                // for the next real reply.
                while (true)
                {
                    // A reply may be up to 16 MiB, so a large camera list or configuration fits.
                    var frame = Protocol.ReadFrame(_tls, Protocol.MaxReplyFrame);
                    if (frame == null)
                        throw new IOException("The NVR closed the connection.");
                    if (frame.Value.Kind != Protocol.KindJson)
                        continue;
                    // A kind-1 payload that is not valid JSON throws JsonException here. It is not
                    // caught below, so the caller gets it while the connection stays open.
                    var doc = JsonDocument.Parse(frame.Value.Payload);
                    var type = Protocol.TypeOf(doc);
                    if (type == "pong") { doc.Dispose(); continue; }
                    if (type == "error")
                    {
                        string message = doc.RootElement.TryGetProperty("message", out var text) ? text.GetString() ?? "" : "";
                        doc.Dispose();
                        throw new NvrException(message.Length > 0 ? message : "The NVR refused the request.");
                    }
                    return doc;
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
            {
                // After an I/O failure the stream position is unknown, so the connection cannot be
                // used for another request and is closed.
                Close();
                throw new NvrException("The connection to the NVR was lost: " + ex.Message);
            }
        }
    }

    /// Change this user's own password, then read the camera list again.
    public void ChangeOwnPassword(string newPassword, string currentPassword)
    {
        Request<OkMessage>(new SetPasswordRequest("setPassword", User, newPassword, currentPassword));
        RefreshCameras();
    }

    /// Ask the NVR for the camera list again and keep it.
    public CameraListMessage RefreshCameras()
    {
        // Replaces the stored list only after a successful reply. On error, Cameras keeps its
        // previous value.
        Cameras = Request<CameraListMessage>(new SimpleMessage("cameras"));
        return Cameras;
    }

    /// Writes one ping every PingInterval, which is what tells the NVR this connection is still wanted. A connection
    /// too broken to answer it is closed.
    private void PingLoop()
    {
        while (!_closed)
        {
            // PingInterval is read on every loop, so a change a test makes takes effect after the
            // current sleep.
            Thread.Sleep(PingInterval);
            if (_closed)
                return;
            // TryEnter so a request in progress skips the ping instead of waiting on it - if anything is using the
            // connection, there is already contact.
            if (!Monitor.TryEnter(_requestLock))
                continue;
            try
            {
                Protocol.WriteJson(_tls, new SimpleMessage("ping"));
                // Any frame counts as the reply, and its content is not checked. Only a closed
                // stream ends the connection.
                if (Protocol.ReadFrame(_tls, Protocol.MaxJsonFrame) == null)
                    Close();
            }
            catch (Exception) { Close(); }
            finally { Monitor.Exit(_requestLock); }
        }
    }

    public void Close()
    {
        // Set before the streams are disposed, so the pinger and Request see the connection as
        // closed before they run into disposed streams.
        _closed = true;
        // Disposing the streams makes a Request in progress fail with ObjectDisposedException, which Request reports
        // as a lost connection.
        try { _tls.Dispose(); }
        catch (Exception) { /* already gone */ }
        try { _tcp.Dispose(); }
        catch (Exception) { /* already gone */ }
    }

    public void Dispose() => Close();
}

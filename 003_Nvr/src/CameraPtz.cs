using Microsoft.Extensions.Logging;
using RTSPTools.Onvif;

namespace Nvr;

/// <summary>
/// Moves and zooms one camera's image, through its own ONVIF connection to it.
///
/// One worker, one connection. The browsers move the camera while their mouse is down, so they send
/// moves continuously and a stop once, which is the stream a camera cannot keep up with: ignore what
/// arrives while a move is being sent and the final stop is simply lost. So each browser's movement
/// only sets what is wanted, and this worker carries it out; a stop is never buffered and never
/// dropped.
///
/// Who is allowed to move is decided on the machine that holds the image, not in the browser telling
/// it to. See <see cref="Claim"/>.
/// </summary>
public sealed class CameraPtz
{
    /// <summary>
    /// How long the worker thread stays up once there is nothing for it to do. It ends rather than
    /// waits for ever, and is started again by the next move.
    /// </summary>
    static readonly TimeSpan WorkerIdle = TimeSpan.FromMinutes(2);

    readonly Camera _camera;
    readonly NvrConfig _config;
    readonly ILogger _log;

    /// <summary>The camera's own SOAP connection, kept between commands and made on first use.</summary>
    OnvifSoapClient? _client;
    readonly object _soapLock = new();

    (double Pan, double Tilt, double Zoom) _wanted;
    bool _stopWanted;
    long _lastMoveTicks;
    readonly object _sync = new();
    readonly AutoResetEvent _wake = new(false);
    Thread? _worker;

    string? _holder;
    int _holderRank;
    long _holderUntilTicks;

    /// <summary>
    /// Set when a command that needs the camera still has been asked for, so the worker forgets what
    /// it last sent and does not carry a previous move on.
    /// </summary>
    bool _forget;

    internal CameraPtz(Camera camera, NvrConfig config, ILogger log)
    {
        _camera = camera;
        _config = config;
        _log = log;
    }

    /// <summary>
    /// What the camera says it can do. Read afresh each time: the operator may change the settings
    /// while the NVR is running.
    /// </summary>
    PtzCapabilities Capabilities
    {
        get
        {
            lock (_config.Sync)
            {
                return _camera.Config.Ptz ?? throw new InvalidOperationException("This camera has no PTZ.");
            }
        }
    }

    /// <summary>
    /// Decides whether this operator may move the camera.
    ///
    /// One camera has one image, so two operators moving it at once work against each other. The
    /// holder is whoever claimed it last: they keep it for five seconds after, and only someone of a
    /// higher rank may take it from them in that time.
    ///
    /// Returns the name that holds it when this operator is refused, or null when this operator may.
    /// </summary>
    public string? Claim(UserAccount user)
    {
        long now = DateTime.UtcNow.Ticks;
        int rank = Rank(user);
        lock (_sync)
        {
            // The name is compared ignoring case, so the same account in two browsers counts as
            // one holder and refreshes its own hold.
            bool same = string.Equals(_holder, user.Name, StringComparison.OrdinalIgnoreCase);
            // A refusal needs all four: someone else, a holder at all, a hold still open, and a
            // rank no higher. Equal rank is refused, so two managers cannot take it from each
            // other.
            if (!same && _holder is not null && now < _holderUntilTicks && rank <= _holderRank)
                return _holder;               // refused, and this is the name to say so about

            if (!same)
                _log.LogInformation("PTZ: {User} has {Camera}{From}", user.Name, _camera.Name,
                    _holder is null || now >= _holderUntilTicks ? "" : $" (taken over from {_holder})");
            _holder = user.Name;
            _holderRank = rank;
            // The hold is five seconds from the latest claim, so an operator who keeps moving
            // keeps it; ticks are 100 ns, so this adds 50,000,000.
            _holderUntilTicks = now + TimeSpan.FromMilliseconds(PtzTiming.HoldMs).Ticks;
            return null;
        }
    }

    /// <summary>Admins ahead of managers ahead of everyone else.</summary>
    static int Rank(UserAccount user) =>
        user.IsAdmin ? 3 : user.CanManage ? 2 : 1;

    /// <summary>
    /// Asks for a continuous move. <c>Move(0,0,0)</c> is a stop.
    ///
    /// This does not send anything. It records what is wanted and wakes the worker, which is what
    /// makes a stop impossible to lose: a new move can never replace one still waiting to be sent.
    /// </summary>
    public void Move(double pan, double tilt, double zoom)
    {
        lock (_sync)
        {
            // Each axis is held to the ONVIF velocity range of -1 to 1; a value of 3 becomes 1.
            _wanted = (Math.Clamp(pan, -1, 1), Math.Clamp(tilt, -1, 1), Math.Clamp(zoom, -1, 1));
            // A stop is a move with all three axes at zero after clamping, so a tiny value like
            // 0.0001 is a move, not a stop.
            _stopWanted = _wanted.Pan == 0 && _wanted.Tilt == 0 && _wanted.Zoom == 0;
            _lastMoveTicks = DateTime.UtcNow.Ticks;
            EnsureWorker();
        }
        // Set outside the lock, so the worker never wakes only to block on the lock this call
        // still holds.
        _wake.Set();
    }

    /// <summary>Stops the camera whatever it is doing, at once.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            _wanted = (0, 0, 0);
            _stopWanted = true;
            EnsureWorker();
        }
        _wake.Set();
    }

    /// <summary>Sends the camera back to its home position. Any move still wanted is dropped first.</summary>
    public void Home()
    {
        ForgetMove();
        // Soap runs on the caller's thread, so this can reach the camera before the worker has
        // seen the forget.
        Soap((c, p) => { OnvifPtz.GotoHome(c, p); return 0; });
    }

    /// <summary>
    /// Goes to a view the camera has saved, by the token it gave it. Nothing is stored here: the view
    /// is the camera's. Any move still wanted is dropped first.
    /// </summary>
    public void GotoPreset(string token)
    {
        ForgetMove();
        Soap((c, p) => { OnvifPtz.GotoPreset(c, p, token); return 0; });
    }

    /// <summary>
    /// Clears any move still wanted and has the worker forget what it last sent, so a move does not
    /// carry on over a command that positions the camera.
    /// </summary>
    void ForgetMove()
    {
        lock (_sync) { _wanted = (0, 0, 0); _stopWanted = false; _forget = true; }
        _wake.Set();
    }

    /// <summary>The positions saved on the camera.</summary>
    public List<PtzPresetEntry> Presets() => Soap(OnvifPtz.GetPresets);

    /// <summary>
    /// Saves the camera's current view under a name the camera keeps. <paramref name="token"/>, when
    /// given, names an existing preset to overwrite. Returns what the camera answered.
    /// </summary>
    public string SavePreset(string name, string? token)
    {
        string saved = Soap((c, p) => OnvifPtz.SetPreset(c, p, name, token));
        _log.LogInformation("PTZ: {Camera} preset '{Name}' saved", _camera.Name, name);
        return saved;
    }

    /// <summary>Removes a position from the camera by the token it keeps it under.</summary>
    public void RemovePreset(string token)
    {
        Soap((c, p) => { OnvifPtz.RemovePreset(c, p, token); return 0; });
        _log.LogInformation("PTZ: {Camera} preset {Token} removed", _camera.Name, token);
    }

    /// <summary>
    /// Runs one camera command, over the camera's own connection to it. One at a time, and the
    /// connection is made on its first use.
    ///
    /// A command that fails drops the connection, which is made again once and the command sent
    /// again. Failing a second time is what the caller is told.
    /// </summary>
    T Soap<T>(Func<OnvifSoapClient, PtzCapabilities, T> call)
    {
        // Read before taking the SOAP lock, so a camera with no PTZ throws without waiting for
        // another command to finish.
        PtzCapabilities caps = Capabilities;

        lock (_soapLock)
        {
            // Two tries at most: the filter catches only the first failure, so the second one
            // reaches the caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    _client ??= Open();
                    return call(_client, caps);
                }
                catch (Exception) when (attempt == 0)
                {
                    // Probably the connection, not the camera: open a new one and try again.
                    _client?.Dispose();
                    _client = null;
                }
            }
        }
    }

    OnvifSoapClient Open()
    {
        string address;
        int port;
        string username;
        string password;
        lock (_config.Sync)
        {
            address = _camera.Config.Address.Trim();
            port = _camera.Config.OnvifPort;
            username = _camera.Config.Username;
            password = _camera.Config.Password;
        }

        // The port is cast to ushort, so a configured value above 65535 wraps round.
        var client = new OnvifSoapClient(address, (ushort)port, username, password);
        try
        {
            client.Open();
        }
        catch (Exception)
        {
            // A connection that does not open is disposed here, since no one else holds it.
            client.Dispose();
            throw;
        }
        return client;
    }

    void EnsureWorker()
    {
        if (_worker is not null)
            return;
        _worker = new Thread(Work) { IsBackground = true, Name = $"PTZ {_camera.Id}" };
        _worker.Start();
    }

    void Work()
    {
        var cancel = _camera.Stop.Token;
        bool moving = false;                 // the camera is not known to be still
        (double Pan, double Tilt, double Zoom) sent = (0, 0, 0);
        DateTime sentAt = DateTime.UtcNow;
        DateTime lastReport = DateTime.MinValue;

        while (true)
        {
            // The 100 ms timeout keeps the loop turning without a wake, which is what lets the
            // quiet-controller and idle checks run.
            _wake.WaitOne(100);

            lock (_sync)
            {
                // The worker ends only when the camera is not known to be moving, nothing is
                // wanted, and the last command was over two minutes ago, or on shutdown.
                if (cancel.IsCancellationRequested || (!moving && !_stopWanted
                    && _wanted == (0d, 0d, 0d) && DateTime.UtcNow - sentAt > WorkerIdle))
                {
                    // Cleared under the same lock EnsureWorker reads, so a Move arriving now
                    // either sees this thread still running or starts a new one.
                    _worker = null;          // EnsureWorker restarts this
                    break;
                }
            }

            (double Pan, double Tilt, double Zoom) wanted;
            bool mustStop;
            long sinceMove;
            lock (_sync)
            {
                wanted = _wanted;
                mustStop = _stopWanted;
                sinceMove = _lastMoveTicks;
                // Taken here under the lock, so a stop counts once; a stop asked for after this is
                // seen on the next pass.
                _stopWanted = false;

                // Settled under the lock Move() takes, so a move that begins after this is seen on
                // the next pass.
                if (_forget)
                {
                    _forget = false;
                    moving = false;
                    sent = (0, 0, 0);
                    // Nothing new is wanted after forgetting, so nothing is sent; a stop asked for
                    // in the same pass is still sent.
                    if (wanted == (0d, 0d, 0d) && !mustStop)
                        continue;
                }
            }

            // The browser has stopped sending while the camera is still going, which is what a
            // connection that died in the middle of a move looks like.
            bool lost = moving && !mustStop
                && DateTime.UtcNow.Ticks - sinceMove > TimeSpan.FromMilliseconds(PtzTiming.WatchdogMs).Ticks;

            try
            {
                if (mustStop || lost)
                {
                    if (lost)
                    {
                        // Drop the wanted move too, unless a newer one has arrived meanwhile.
                        lock (_sync)
                            if (_lastMoveTicks == sinceMove)
                                _wanted = (0, 0, 0);
                        _log.LogInformation("PTZ: {Camera} stopped - its controller went quiet", _camera.Name);
                    }
                    // A stop is sent even when the camera is believed still, since that belief can
                    // be wrong after a failed command.
                    Soap((c, p) => { OnvifPtz.Stop(c, p); return 0; });
                    moving = false;
                    sent = (0, 0, 0);
                    sentAt = DateTime.UtcNow;
                }
                else if (wanted != (0d, 0d, 0d) && (!moving || wanted != sent))
                {
                    // Sent only when the camera is not known to be moving or the speed has
                    // changed, so a steady stream of the same move sends one command. A home or
                    // preset asked for since the move was read has dropped it, and may already
                    // have been sent: the move is not sent after it.
                    Soap((c, p) => { lock (_sync) if (_forget) return 0; OnvifPtz.ContinuousMove(c, p, wanted.Pan, wanted.Tilt, wanted.Zoom); return 0; });
                    moving = true;
                    sent = wanted;
                    sentAt = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                // assume still moving, so a stop is not missed
                if (wanted != (0d, 0d, 0d)) moving = true;

                // Logged at most once every half minute, so a camera that ignores every command
                // says so without flooding the log.
                if (DateTime.UtcNow - lastReport > TimeSpan.FromSeconds(30))
                {
                    lastReport = DateTime.UtcNow;
                    _log.LogWarning("PTZ: {Camera} did not take a command: {Why}", _camera.Name, ex.Message);
                }
            }
        }

        // Do not leave the camera running when this is shut down.
        if (moving)
            try { Soap((c, p) => { OnvifPtz.Stop(c, p); return 0; }); } catch { }

        // The connection is closed only after the final stop, under the same lock Soap takes, so a
        // preset command running now finishes first.
        lock (_soapLock)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}

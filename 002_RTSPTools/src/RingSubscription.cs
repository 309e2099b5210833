using System.Diagnostics;

namespace RTSPTools;

/// <summary>One frame handed to a subscriber.</summary>
public struct SubscribedFrame
{
    public EncodedFrame Frame { get; set; }
    /// <summary>Frames were skipped, or the stream restarted, before this one.</summary>
    public bool Discontinuity { get; set; }
    /// <summary>The parameter sets (no start codes) to send ahead of this frame; null when the
    /// subscriber already has them.</summary>
    public IReadOnlyList<byte[]> ParameterSets { get; set; }
}

/// <summary>One piece of audio handed to a subscriber.</summary>
public struct SubscribedAudio
{
    public byte[] Data { get; set; }
    public DateTime ArrivedUtc { get; set; }
    public uint Samples { get; set; }
    /// <summary>The first audio after a restart, after audio was switched on, or after audio was
    /// dropped because the subscriber fell behind.</summary>
    public bool Fresh { get; set; }
}

/// <summary>
/// One viewer's cursor over a session's shared <see cref="EncodedFrameBuffer"/>. It starts at the
/// newest key frame; when frames it has not read are trimmed away, or the stream restarts, it
/// waits for the next key frame and marks it as a discontinuity. The parameter sets go with the
/// first frame, and again at the first key frame after a restart or a change of them.
/// </summary>
public sealed class RingSubscription : IDisposable
{
    /// <summary>About four seconds of 20 ms audio packets; a viewer further behind loses the oldest.</summary>
    private const int MaxQueuedAudio = 200;

    private readonly EncodedFrameBuffer _buffer;
    private readonly object _sync = new();
    private readonly Queue<SubscribedAudio> _audio = new();
    private long _lastSequence;
    private bool _needKeyFrame = true;
    private bool _discontinuity;
    private int _sentSetsVersion = -1;
    private bool _audioFresh = true;
    private bool _wantsAudio;
    private volatile bool _closed;
    private long _delivered;
    private long _discontinuities;

    internal RingSubscription(RtspSession session, EncodedFrameBuffer buffer)
    {
        Session = session;
        _buffer = buffer;
    }

    public RtspSession Session { get; }

    public bool IsClosed => _closed;

    /// <summary>Whether audio is queued for this subscriber; switching it off empties the queue.</summary>
    public bool WantsAudio
    {
        get { lock (_sync) return _wantsAudio; }
        set
        {
            lock (_sync)
            {
                if (value && !_wantsAudio) _audioFresh = true;
                _wantsAudio = value;
                if (!value) _audio.Clear();
            }
        }
    }

    public string Diagnostics
    {
        get
        {
            lock (_sync)
                return $"{_delivered} frames delivered, {_discontinuities} discontinuities, {_audio.Count} audio queued"
                       + (_closed ? ", closed" : "");
        }
    }

    /// <summary>Waits up to <paramref name="timeout"/> for the next frame. False on a timeout or
    /// once the subscription is closed.</summary>
    public bool TryWaitNext(TimeSpan timeout, ref SubscribedFrame frame)
    {
        var clock = Stopwatch.StartNew();
        lock (_sync)
        {
            while (!_closed)
            {
                if (TryTake(ref frame)) return true;
                var left = timeout - clock.Elapsed;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(_sync, left);
            }
            return false;
        }
    }

    private bool TryTake(ref SubscribedFrame result)
    {
        EncodedFrame frame = null;
        if (!_needKeyFrame)
        {
            if (!_buffer.TryGetNext(_lastSequence, out frame)) return false;
            // A gap in the sequence means frames were trimmed before this reader got to them; the
            // next decodable point is a key frame.
            if (frame.Sequence != _lastSequence + 1)
            {
                _needKeyFrame = _discontinuity = true;
            }
        }
        if (_needKeyFrame)
        {
            if (!_buffer.TryGetNewestKeyFrame(out frame) || frame.Sequence <= _lastSequence) return false;
            _needKeyFrame = false;
        }

        IReadOnlyList<byte[]> sets = null;
        var version = _buffer.ParameterSetVersion;
        if (frame.IsKeyFrame && version != _sentSetsVersion)
        {
            var current = _buffer.ParameterSets;
            sets = current.Count > 0 ? current : null;
            _sentSetsVersion = version;
        }

        result.Frame = frame;
        result.Discontinuity = _discontinuity;
        result.ParameterSets = sets;
        if (_discontinuity) _discontinuities++;
        _discontinuity = false;
        _lastSequence = frame.Sequence;
        _delivered++;
        return true;
    }

    /// <summary>Takes the oldest queued audio, without waiting.</summary>
    public bool TryTakeAudio(ref SubscribedAudio audio)
    {
        lock (_sync)
        {
            if (!_audio.TryDequeue(out var next)) return false;
            audio = next;
            return true;
        }
    }

    /// <summary>Queues audio while it is wanted. Called with the session's recorder lock held, so
    /// it never waits.</summary>
    internal void OfferAudio(byte[] data, uint duration, DateTime arrivedUtc)
    {
        lock (_sync)
        {
            if (!_wantsAudio || _closed) return;
            if (_audio.Count >= MaxQueuedAudio)
            {
                _audio.Dequeue();
                _audioFresh = true;
            }
            _audio.Enqueue(new SubscribedAudio { Data = data, ArrivedUtc = arrivedUtc, Samples = duration, Fresh = _audioFresh });
            _audioFresh = false;
        }
    }

    /// <summary>A new frame is in the buffer.</summary>
    internal void SignalFrameAvailable()
    {
        lock (_sync) Monitor.PulseAll(_sync);
    }

    /// <summary>The buffer was cleared for a new connection: go on from its first key frame, with
    /// the parameter sets again.</summary>
    internal void MarkStreamRestarted()
    {
        lock (_sync)
        {
            _needKeyFrame = true;
            // Nothing delivered yet means nothing to be discontinuous with.
            _discontinuity = _delivered > 0;
            _sentSetsVersion = -1;
            _audioFresh = true;
            _audio.Clear();
        }
    }

    internal void Close()
    {
        lock (_sync)
        {
            _closed = true;
            Monitor.PulseAll(_sync);
        }
    }

    public void Dispose()
    {
        Close();
        Session.RemoveSubscription(this);
    }
}

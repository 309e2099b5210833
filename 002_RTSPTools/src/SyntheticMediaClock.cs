namespace RTSPTools;

/// <summary>
/// Generates RTP timestamps from frames actually recorded, rather than from
/// wall-clock: converting wall-clock spacing into media time needs a number for
/// the true capture rate, and an estimate a few percent off that value makes a
/// clip run proportionately fast or slow.
/// </summary>
public sealed class SyntheticMediaClock
{
    private readonly long _clockRate;

    /// <summary>
    /// The arrival fields form a ring buffer of Stopwatch ticks; _arrivalHead is the next slot to
    /// write.
    /// </summary>
    private int _arrivalCount;
    private int _arrivalHead;
    private readonly long[] _arrivals = new long[256];

    private double _media;
    private long _anchorTicks;
    private bool _started;
    private double _smoothedRate;

    /// <summary>
    /// The window the fast estimate is measured over, measured backwards from the
    /// most recent arrival.
    /// </summary>
    public double MeasurementWindowSeconds { get; set; } = 8.0;

    /// <summary>
    /// How far the rate moves toward each newly measured value. Near zero, so no
    /// single window can repaint the whole clip.
    /// </summary>
    public double RateSmoothing { get; set; } = 0.02;

    /// <summary>
    /// A divergence this large forces the media clock onto the wall clock rather
    /// than easing, so a long disconnect or a mis-seeded rate cannot be corrected
    /// slowly across the rest of the clip.
    /// </summary>
    public TimeSpan RebaseThreshold { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Proportional gain on the drift between the wall clock and the media clock.
    /// </summary>
    public double DriftCorrection { get; set; } = 0.05;

    /// <summary>Bounds the per-frame nudge expressed as a fraction of the nominal rate.</summary>
    public double MaxCorrection { get; set; } = 0.10;

    public SyntheticMediaClock(double nominalFrameRate, long clockRate = 90_000)
    {
        _clockRate = clockRate > 0 ? clockRate : 90_000;
        NominalFrameRate = nominalFrameRate;
    }

    public long ClockRate => _clockRate;

    /// <summary>Last-resort rate used to seed the fast estimate.</summary>
    public double NominalFrameRate { get; set; }

    /// <summary>The measured capture rate driving the fast clock, in frames per second.</summary>
    public double EstimatedFrameRate { get; private set; }

    /// <summary>
    /// How far media time has drifted from the wall clock: positive when media runs
    /// behind, so the recording plays faster than it was captured.
    /// </summary>
    public TimeSpan Drift { get; private set; }

    public long Rebases { get; private set; }

    /// <summary>A single line suitable for a log. Safe to call only from the media thread.</summary>
    public string Diagnostics =>
        $"clock {EstimatedFrameRate:0.00} fps (nominal {NominalFrameRate:0.##}), drift {Drift.TotalMilliseconds:0} ms, rebases {Rebases}";

    /// <summary>
    /// Forget everything measured so far. Call before reusing one recording for a
    /// new source so its clock is not carried across.
    /// </summary>
    public void Reset()
    {
        _arrivalCount = 0;
        _arrivalHead = 0;
        _media = 0;
        _anchorTicks = 0;
        _started = false;
        _smoothedRate = 0;
        EstimatedFrameRate = 0;
        Drift = TimeSpan.Zero;
    }

    /// <summary>
    /// Record a frame captured now and return the RTP timestamp it should carry.
    /// </summary>
    public uint Next() => Next(System.Diagnostics.Stopwatch.GetTimestamp());

    public uint Next(long arrivalTicks)
    {
        RecordArrival(arrivalTicks);

        if (!_started)
        {
            _started = true;
            // The first frame sets the anchor and always carries timestamp 0.
            _anchorTicks = arrivalTicks;
            _media = 0;
            EstimatedFrameRate = MeasureRate();
            Drift = TimeSpan.Zero;
            return 0;
        }

        double rate = MeasureRate();
        EstimatedFrameRate = rate;

        // Media duration of this frame, in clock ticks.
        double framePeriod = _clockRate / rate;

        double expected = (double)(arrivalTicks - _anchorTicks) * _clockRate / System.Diagnostics.Stopwatch.Frequency;
        // Positive drift means the wall clock is ahead of where media would land with an
        // uncorrected frame, so the media clock is running behind.
        double drift = expected - (_media + framePeriod);
        Drift = TimeSpan.FromSeconds(drift / _clockRate);

        // The threshold is in seconds and drift is in clock ticks, so it is scaled by the clock
        // rate; at 90 kHz the default 2 s becomes 180,000 ticks.
        if (Math.Abs(drift) > RebaseThreshold.TotalSeconds * _clockRate)
        {
            // The estimate has diverged; follow the wall clock rather than easing.
            Rebases++;
            _media += framePeriod;
            // Moves the anchor back so that wall time since the anchor equals the new media time,
            // which makes drift zero from here on instead of only for this frame.
            _anchorTicks = arrivalTicks - (long)(_media * System.Diagnostics.Stopwatch.Frequency / _clockRate);
            Drift = TimeSpan.Zero;
            return Wrap(_media);
        }

        // Drift in seconds times the gain, clamped: a 1 s lag at gain 0.05 lengthens each frame by
        // 5%, and nothing moves it by more than MaxCorrection.
        double correction = Math.Clamp(Drift.TotalSeconds * DriftCorrection, -MaxCorrection, MaxCorrection);
        _media += framePeriod * (1.0 + correction);
        return Wrap(_media);
    }

    private void RecordArrival(long ticks)
    {
        _arrivals[_arrivalHead] = ticks;
        _arrivalHead = (_arrivalHead + 1) % _arrivals.Length;
        // The ring holds the last 256 arrivals, so at high frame rates the window can be shorter
        // than MeasurementWindowSeconds.
        if (_arrivalCount < _arrivals.Length) _arrivalCount++;
    }

    /// <summary>
    /// Fast, smoothed estimate driving media time, falling back to the configured
    /// rate until enough frames have been seen.
    /// </summary>
    private double MeasureRate()
    {
        // The configured rate is only checked for sanity, not smoothed.
        double nominal = NominalFrameRate is > 0.5 and < 240 ? NominalFrameRate : 15.0;

        // Until a rate has been measured, at least 3 s of arrivals are required, so a short burst
        // at startup cannot seed the estimate; after that, 1 s is enough.
        double measured = MeasureWindow(minimumSeconds: _smoothedRate > 0 ? 1.0 : 3.0);
        if (measured <= 0)
        {
            // With no usable window, the last smoothed rate is kept, so a stall does not send the
            // clock back to the nominal rate.
            return _smoothedRate > 0 ? _smoothedRate : nominal;
        }

        // The first measurement is taken as is; after that each one moves the rate only by the
        // RateSmoothing fraction, for example 2% of the gap.
        _smoothedRate = _smoothedRate <= 0
            ? measured
            : _smoothedRate + (measured - _smoothedRate) * RateSmoothing;

        return _smoothedRate;
    }

    /// <summary>
    /// Rate of the most recent stretch of arrivals, counted backwards from the
    /// newest, or 0 while there are too few to extend back to <paramref name="minimumSeconds"/>.
    /// </summary>
    private double MeasureWindow(double minimumSeconds)
    {
        if (_arrivalCount < 2)
        {
            return 0;
        }

        int newest = (_arrivalHead - 1 + _arrivals.Length) % _arrivals.Length;
        long now = _arrivals[newest];
        long windowTicks = (long)(MeasurementWindowSeconds * System.Diagnostics.Stopwatch.Frequency);

        int frames = 1;
        long oldest = now;

        for (int i = 1; i < _arrivalCount; i++)
        {
            long candidate = _arrivals[(newest - i + _arrivals.Length) % _arrivals.Length];
            // Arrivals are walked from newest to oldest, so the first one outside the window ends
            // the search.
            if (now - candidate > windowTicks) break;
            oldest = candidate;
            frames++;
        }

        double span = (double)(now - oldest) / System.Diagnostics.Stopwatch.Frequency;
        if (span < minimumSeconds || frames < 5)
        {
            return 0;
        }

        // Frames minus one gives the number of intervals: 9 arrivals across 2 s make 4 fps.
        double rate = (frames - 1) / span;
        return rate is > 0.5 and < 240 ? rate : 0;
    }

    /// <summary>
    /// Goes through ulong so that media time past 2^32 ticks wraps modulo 2^32, as RTP timestamps
    /// do, rather than being cast from double straight to uint.
    /// </summary>
    private static uint Wrap(double media) => (uint)(ulong)media;
}

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RTSPTools;

/// <summary>
///     Writes recognised video to an MP4 file - the recorder side of
///     <c>VideoMonitor</c>. Its output is an ordinary MP4, not a stream.
///     <para>
///         <see cref="Submit(IReadOnlyList{ReadOnlyMemory{byte}},uint,DateTime?)" />
///         takes an access unit already parsed into NAL units rather than
///         Annex-B. The recorder classifies the parameter sets it is handed
///         on its own, from the first byte of each unit (RFC 6184 and
///         RFC 7798 respectively) - a copy, since the caller may reuse its
///         buffers. Nothing is written until one of each has been seen and
///         the first key frame with them.
///     </para>
///     <para>
///         Keyframe recognition matters here: a miss loses a whole
///         recording rather than a frame.
///     </para>
/// </summary>
public sealed class VideoRecorder : IDisposable
{
    private readonly RecordingOptions _options;
    private readonly RecordingCodec _codec;
    private readonly ILogger _logger;

    private FragmentedMp4Writer? _writer;
    private FileStream? _file;
    private readonly List<Mp4Sample> _fragment = [];
    private byte[]? _vps, _sps, _pps;
    private byte[]? _heldSampleData;
    private bool _heldSampleIsKeyFrame;
    private uint _heldSampleRtpTimestamp;
    private bool _hasHeldSample;
    private uint _fragmentTicks;
    private bool _disposed;
    private const int DiscardWarningThreshold = 300;
    private Mp4AudioConfig? _audioConfig;
    private DateTime _currentArrivedUtc;
    private DateTime _fileStartUtc;
    private bool _audioStarted;
    private byte[]? _mpeg4Config;
    private bool _haveFirstRtp;
    private uint _firstRtp, _lastRtp, _lastSpacing;
    private readonly List<Mp4Sample> _audioPending = [];
    private readonly List<(byte[] Data, uint Duration, DateTime ArrivedUtc)> _audioBeforeOpen = [];

    public VideoRecorder(RecordingOptions options, RecordingCodec codec, ILogger? logger = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _codec = codec;
        _logger = logger ?? NullLogger.Instance;
    }

    public bool IsWriting => _writer != null;
    public string FilePath => _options.FilePath;
    public TimeSpan Duration => _writer?.Duration ?? TimeSpan.Zero;
    public long BytesWritten => _writer?.BytesWritten ?? 0;

    /// <summary>
    ///     Access units seen but not written because no key frame with its
    ///     parameter sets had arrived yet - expected at the start.
    /// </summary>
    public int DiscardedBeforeStart { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>
    ///     What is being written, once the first key frame with its
    ///     parameter sets has arrived. Null until then, and after
    ///     <see cref="Stop" />.
    /// </summary>
    public VideoStreamInfo? StreamInfo { get; private set; }

    /// <summary>
    ///     Parameter sets handed over outside the stream, such as from the
    ///     SDP, with or without their Annex-B start codes. They are
    ///     classified the same way as in-band ones, so H.264 and H.265 both
    ///     work.
    /// </summary>
    public void SetOutOfBandParameterSets(IEnumerable<byte[]> nals)
    {
        foreach (var nal in nals)
            ClassifyParameterSet(nal); // copies, so the caller may reuse its buffers
    }

    /// <summary>
    ///     Declares the audio track to record alongside the video - call
    ///     before the file opens so its headers include it.
    /// </summary>
    public void ConfigureAudio(Mp4AudioConfig? audio)
    {
        // Once the file is open its headers are already written, so a later audio configuration is
        // ignored.
        if (_writer == null)
            _audioConfig = audio;
    }

    public Mp4AudioConfig? AudioConfig => _audioConfig;

    /// <summary>
    /// Pending audio counts as present before its first fragment is written.
    /// </summary>
    public bool HasAudio => (_writer?.AudioDurationTicks ?? 0) > 0 || _audioPending.Count > 0;

    /// <summary>
    ///     Submits one AAC access unit of audio for the next fragment.
    ///     Audio arriving before the file opens is held for up to a minute
    ///     and then timed against the file's start.
    /// </summary>
    public void SubmitAudio(System.ReadOnlySpan<byte> data, uint duration, DateTime arrivedUtc)
    {
        if (_disposed || _audioConfig == null || data.IsEmpty || duration == 0)
            return;
        var copy = data.ToArray(); // the caller's units can share a receive buffer
        if (_writer == null)
        {
            _audioBeforeOpen.Add((copy, duration, arrivedUtc));
            // Cap the pre-open buffer at a minute: video may never arrive.
            if (_audioBeforeOpen.Count > 0 && arrivedUtc - _audioBeforeOpen[0].ArrivedUtc > TimeSpan.FromMinutes(1))
                _audioBeforeOpen.RemoveAt(0);
            return;
        }

        AddAudio(copy, duration, arrivedUtc);
    }

    private void AddAudio(byte[] data, uint duration, DateTime arrivedUtc)
    {
        if (!_audioStarted)
        {
            // Audio from before the file was opened cannot be timed against
            // it, so it is dropped rather than starting the track early.
            const double tolerance = 0.040; // one AAC frame, with margin
            // Audio timed more than 40 ms before the file start is dropped entirely. Anything
            // later starts the track, which sets _audioStarted so the check is not made again.
            if (arrivedUtc < _fileStartUtc - TimeSpan.FromSeconds(tolerance))
                return;
            // A late start is written as an offset on the audio track, so
            // video is never shifted.
            var offset = Math.Max(0.0, (arrivedUtc - _fileStartUtc).TotalSeconds);
            // The offset is converted to audio sample-rate ticks. For example, 0.5 s at 48,000 Hz
            // gives 24,000.
            _writer!.StartAudioAt((ulong)(offset * _audioConfig!.SampleRate));
            _audioStarted = true;
        }

        _audioPending.Add(new Mp4Sample(data, duration, true));
    }

    /// <summary>
    ///     Submits one access unit's NAL units. They are copied before this
    ///     returns; a leading start code is stripped.
    /// </summary>
    public void Submit(IReadOnlyList<ReadOnlyMemory<byte>> nalUnits, uint rtpTimestamp, DateTime? arrivedUtc = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (nalUnits == null || nalUnits.Count == 0)
            return;
        _currentArrivedUtc = arrivedUtc ?? DateTime.UtcNow;

        if (_codec == RecordingCodec.Mpeg4)
        {
            // MPEG-4 goes by start codes rather than NAL units.
            SubmitMpeg4(nalUnits, rtpTimestamp);
            return;
        }

        var keyFrame = false;
        var count = 0;
        var kept = new List<ReadOnlyMemory<byte>>(nalUnits.Count);
        foreach (var nal in nalUnits)
        {
            var body = StripStartCode(nal.Span);
            if (body.IsEmpty) continue;
            var type = GetNalType(body);
            if (IsParameterSet(type))
            {
                // In-band parameter sets replace stored ones. They are not written into samples,
                // because the writer is built from the stored sets when the file opens.
                ClassifyParameterSet(body.ToArray());
                continue;
            }
            if (NalClassifier.IsKeyFrame(_codec, type, body)) keyFrame = true;
            // The kept slice drops the start code but still points into the caller's buffer. It is
            // only used within this call, before the copy into sample.
            kept.Add(nal.Slice(nal.Length - body.Length));
            // Each NAL unit is written with a 4-byte big-endian length in place of its start code,
            // so the total size is known before allocating.
            count += 4 + body.Length;
        }

        if (kept.Count == 0)
            return;
        if (_writer == null)
        {
            // Nothing can be written before the first key frame, and even
            // then not before the parameter sets have come too.
            if (!keyFrame || !TryOpen())
            {
                DiscardedBeforeStart++;
                // Equality rather than greater-than, so the warning is logged once per recorder
                // and not for every frame after the threshold.
                if (DiscardedBeforeStart == DiscardWarningThreshold)
                {
                    LastError = $"No key frame recognised in {DiscardedBeforeStart} access units.";
                    _logger.LogWarning(
                        "{Path}: {Count} access units and no key frame recognised yet - nothing has been written. If this is H.264, the camera may be using open GOP with no IDR.",
                        _options.FilePath, DiscardedBeforeStart);
                }

                return;
            }
        }

        // Concatenated fresh with length prefixes - the receive buffers
        // are reused before the fragment goes out.
        var sample = new byte[count];
        var offset = 0;
        foreach (var nal in kept)
        {
            var span = nal.Span;
            sample[offset] = (byte)(span.Length >> 24);
            sample[offset + 1] = (byte)(span.Length >> 16);
            sample[offset + 2] = (byte)(span.Length >> 8);
            sample[offset + 3] = (byte)span.Length;
            span.CopyTo(sample.AsSpan(offset + 4));
            offset += 4 + span.Length;
        }

        PushSample(sample, keyFrame, rtpTimestamp);
    }

    /// <summary>
    ///     Annex-B convenience - for anything that still has it. Splits it
    ///     into NAL units and goes through the same path as the above.
    /// </summary>
    public void Submit(ReadOnlyMemory<byte> annexB, uint rtpTimestamp, DateTime? arrivedUtc = null)
    {
        if (annexB.IsEmpty)
            return;
        if (_codec == RecordingCodec.Mpeg4)
        {
            // MPEG-4 is taken whole and searched for its own start codes.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _currentArrivedUtc = arrivedUtc ?? DateTime.UtcNow;
            SubmitMpeg4(annexB.ToArray(), rtpTimestamp);
            return;
        }

        var pieces = new List<ReadOnlyMemory<byte>>(8);
        AnnexB.Split(annexB, pieces);
        if (pieces.Count == 0)
            return;
        Submit(pieces, rtpTimestamp, arrivedUtc);
    }

    public void Stop()
    {
        if (_writer == null)
            return;
        try
        {
            if (_hasHeldSample && _heldSampleData != null)
            {
                // The last held sample has no following timestamp, so it gets the fallback
                // duration. At least one tick is kept, since a zero-length sample would be
                // invalid. For example, 40 ms gives 3,600 ticks.
                var fallback = (uint)(_options.FallbackFrameDuration.TotalSeconds * FragmentedMp4Writer.VideoTimescale);
                _fragment.Add(new Mp4Sample(_heldSampleData, Math.Max(1u, fallback), _heldSampleIsKeyFrame));
                _hasHeldSample = false;
                _heldSampleData = null;
            }

            FlushFragment();
            _writer.Flush();
        }
        catch (Exception e)
        {
            LastError = e.Message;
            _logger.LogError(e, "Failed while finishing {Path}", _options.FilePath);
        }
        finally
        {
            // The writer is disposed even when finishing fails. The stream itself is not disposed
            // here, because the writer was created with the true flag on line 442.
            _writer?.Dispose();
            _writer = null;
            _file = null;
            StreamInfo = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // _disposed is set before Stop, so any Submit during or after disposal throws and
        // SubmitAudio does nothing.
        Stop();
    }

    /// <summary>
    ///     MPEG-4: joins the pieces into one frame and hands it on.
    /// </summary>
    private void SubmitMpeg4(IReadOnlyList<ReadOnlyMemory<byte>> pieces, uint rtpTimestamp)
    {
        var total = 0;
        foreach (var p in pieces) total += p.Length;
        var frame = new byte[total];
        var at = 0;
        foreach (var p in pieces)
        {
            p.Span.CopyTo(frame.AsSpan(at));
            at += p.Length;
        }

        SubmitMpeg4(frame, rtpTimestamp);
    }

    /// <summary>
    ///     MPEG-4: finds the first VOP start code (00 00 01 B6), keeps any
    ///     configuration headers before it that include a VOL, with the
    ///     object type fixed up, and judges the frame by its
    ///     vop_coding_type.
    /// </summary>
    private void SubmitMpeg4(byte[] frame, uint rtpTimestamp)
    {
        var vop = FindStartCode(frame, 0, code => code == 0xB6);
        if (vop < 0)
            return;

        if (vop > 0)
        {
            // Headers before the first VOP carry the stream's
            // configuration; a VOL start code among them marks it as one.
            var sequenceStart = FindStartCode(frame.AsSpan(0, vop).ToArray(), 0, code => (code & 0xF0) == 0x20);
            if (sequenceStart >= 0)
            {
                // Everything from the first start code up to the VOP is kept as configuration,
                // including any VOS or VO headers ahead of the VOL.
                var from = FindStartCode(frame, 0, _ => true);
                _mpeg4Config = VideoParameterSets.FixMpeg4ObjectType(frame.AsSpan(from, vop - from).ToArray());
            }
        }

        // vop_coding_type is the top two bits of the byte after the 00 00 01 B6 code. A frame too
        // short to hold that byte is not treated as a key frame.
        var isKeyFrame = vop + 4 < frame.Length && frame[vop + 4] >> 6 == 0; // I-VOP, vop_coding_type '00'
        // Bytes before the VOP are left out of the sample. Configuration goes only into the file
        // header, through _mpeg4Config.
        var sample = frame.AsSpan(vop).ToArray();

        if (_writer == null)
        {
            if (!isKeyFrame || !TryOpen())
            {
                DiscardedBeforeStart++;
                if (DiscardedBeforeStart == DiscardWarningThreshold)
                {
                    LastError = $"No key frame recognised in {DiscardedBeforeStart} access units.";
                    _logger.LogWarning(
                        "{Path}: {Count} MPEG-4 frames and no I-VOP with its VOL header yet - nothing has been written.",
                        _options.FilePath, DiscardedBeforeStart);
                }

                return;
            }
        }

        PushSample(sample, isKeyFrame, rtpTimestamp);
    }

    internal static int FindStartCode(byte[] data, int from, Func<byte, bool> code)
    {
        for (var i = from; i + 3 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1 && code(data[i + 3]))
                return i;
        return -1;
    }

    /// <summary>
    ///     Total taken RTP time since the first packet - reconstructed
    ///     straight from RTP rather than the writer's sample list.
    /// </summary>
    public TimeSpan TakenDuration => _haveFirstRtp
        ? TimeSpan.FromSeconds(((_lastRtp - _firstRtp) + (double)_lastSpacing) / FragmentedMp4Writer.VideoTimescale)
        : Duration;

    private void PushSample(byte[] sample, bool isKeyFrame, uint rtpTimestamp)
    {
        // Durations come from RTP rather than assuming a fixed frame rate;
        // each sample is held until the next one gives its duration.
        if (!_haveFirstRtp)
        {
            _firstRtp = _lastRtp = rtpTimestamp;
            _haveFirstRtp = true;
        }
        else
        {
            // Wrap-safe RTP difference: the uint subtraction is cast to int, so a timestamp just
            // past the 32-bit wrap still counts as forward, e.g. 5 - 4294967291 = 10. A negative
            // result means a reordered or repeated timestamp, and _lastRtp stays where it is.
            var fwd = unchecked((int)(rtpTimestamp - _lastRtp));
            // 180,000 ticks is two seconds at the 90 kHz video clock. A larger jump still moves
            // _lastRtp but does not become the spacing added onto TakenDuration.
            if (fwd > 0 && fwd < 180_000) // < 2s - ignore keyframe resync noise
                _lastSpacing = (uint)fwd;
            if (fwd > 0)
                _lastRtp = rtpTimestamp;
        }

        if (_hasHeldSample && _heldSampleData != null)
        {
            // The held sample's duration is the gap to this one, in 90 kHz ticks. The uint
            // subtraction wraps correctly across the RTP rollover, and a backwards step shows up
            // as a huge value that the check below catches.
            var delta = rtpTimestamp - _heldSampleRtpTimestamp;
            // Ten seconds is 900,000 ticks. A zero gap (same timestamp) or anything beyond that is
            // replaced by the fallback frame duration, so one bad timestamp cannot stretch a
            // sample.
            if (delta == 0 || delta > 10 * FragmentedMp4Writer.VideoTimescale) // safety fallback
                delta = (uint)(_options.FallbackFrameDuration.TotalSeconds * FragmentedMp4Writer.VideoTimescale);

            _fragment.Add(new Mp4Sample(_heldSampleData, delta, _heldSampleIsKeyFrame));
            _fragmentTicks += delta;
        }

        // This sample is held until the next access unit gives its duration, so _fragment always
        // lags one sample behind.
        _heldSampleData = sample;
        _heldSampleIsKeyFrame = isKeyFrame;
        _heldSampleRtpTimestamp = rtpTimestamp;
        _hasHeldSample = true;

        var target = (uint)(_options.FragmentDuration.TotalSeconds * FragmentedMp4Writer.VideoTimescale);
        // Fragments are only cut just before a key frame, so each fragment starts with one. The
        // key frame just received is held, not added, so it opens the next fragment.
        if (isKeyFrame && _fragment.Count > 0 && _fragmentTicks >= target)
            FlushFragment();
    }

    private void FlushFragment()
    {
        if (_fragment.Count == 0 || _writer == null)
            return;
        try
        {
            // Audio goes out only alongside a video fragment, so it waits while no video fragment
            // is ready.
            _writer.WriteFragment(_fragment, _audioPending.Count > 0 ? _audioPending : null);
            _audioPending.Clear();
        }
        catch (Exception e)
        {
            LastError = e.Message;
            _logger.LogError(e, "Failed writing a fragment to {Path}", _options.FilePath);
        }
        finally
        {
            // The fragment is cleared even when the write fails, so one failure does not resend or
            // grow the same samples.
            _fragment.Clear();
            _fragmentTicks = 0;
        }
    }

    private bool TryOpen()
    {
        var info = _codec switch
        {
            RecordingCodec.H265 => VideoParameterSets.TryParseH265(_vps, _sps, _pps),
            RecordingCodec.Mpeg4 => VideoParameterSets.TryParseMpeg4(_mpeg4Config),
            _ => VideoParameterSets.TryParseH264(_sps, _pps)
        };
        if (info == null)
            return false;

        try
        {
            var directory = Path.GetDirectoryName(_options.FilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            _file = new FileStream(_options.FilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536, false);
            _writer = new FragmentedMp4Writer(_file, info, _audioConfig, true);
            StreamInfo = info;
            // The file start takes the key frame's arrival time, so that held audio is timed
            // against the same clock.
            _fileStartUtc = _currentArrivedUtc == default ? DateTime.UtcNow : _currentArrivedUtc;
            // Held audio is replayed only now, because AddAudio needs both _writer and
            // _fileStartUtc to be set.
            foreach (var (data, duration, arrived) in _audioBeforeOpen)
                AddAudio(data, duration, arrived);
            _audioBeforeOpen.Clear();
            _logger.LogInformation("Recording {Info}{Audio} to {Path}", info,
                _audioConfig != null ? " with audio " + _audioConfig : "", _options.FilePath);
            return true;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            _logger.LogError(e, "Could not open {Path} for recording", _options.FilePath);
            // A failed open disposes the half-made stream, and a later key frame retries the whole
            // open.
            _file?.Dispose();
            _file = null;
            return false;
        }
    }

    /// <summary>
    ///     Copies a parameter set out of the stream, keyed on the first NAL
    ///     byte (RFC 6184 for H.264: type = first byte &amp; 0x1F; RFC 7798
    ///     for H.265: type = (first byte &gt;&gt; 1) &amp; 0x3F) and on the
    ///     codec being recorded: H.265 keeps VPS/SPS/PPS, H.264 keeps
    ///     SPS/PPS. Other types are ignored.
    /// </summary>
    private void ClassifyParameterSet(byte[] nal)
    {
        var body = StripStartCode(nal);
        if (body.IsEmpty)
            return;
        var copy = body.ToArray(); // stored - outlives the caller's buffer
        switch (GetNalType(body))
        {
            case 32 when _codec == RecordingCodec.H265:
                _vps = copy;
                break;
            case 33 when _codec == RecordingCodec.H265:
                _sps = copy;
                break;
            case 34 when _codec == RecordingCodec.H265:
                _pps = copy;
                break;
            case 7 when _codec == RecordingCodec.H264:
                _sps = copy;
                break;
            case 8 when _codec == RecordingCodec.H264:
                _pps = copy;
                break;
        }
    }

    /// <summary>
    /// Assumes body is non-empty. Every caller checks IsEmpty first.
    /// </summary>
    private int GetNalType(ReadOnlySpan<byte> body) =>
        _codec == RecordingCodec.H265 ? (body[0] >> 1) & 0x3F : body[0] & 0x1F;

    private bool IsParameterSet(int nalType) =>
        _codec == RecordingCodec.H265 ? nalType is 32 or 33 or 34 : nalType is 7 or 8;

    /// <summary>
    ///     Strips an Annex-B start code, as an already-split NAL unit can
    ///     carry one (same 3- or 4-byte forms as AnnexB.Split).
    /// </summary>
    private static ReadOnlySpan<byte> StripStartCode(ReadOnlySpan<byte> nal)
    {
        if (nal.Length >= 4 && nal[0] == 0 && nal[1] == 0 && nal[2] == 0 && nal[3] == 1)
            return nal[4..];
        if (nal.Length >= 3 && nal[0] == 0 && nal[1] == 0 && nal[2] == 1)
            return nal[3..];
        return nal;
    }
}

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RTSP;

namespace RTSPTools
{
    /// <summary>
    /// Holds one RTSP connection and keeps it alive, reconnecting when the stream stops flowing.
    /// </summary>
    public class RtspSession : IDisposable
    {
        private readonly string _username;
        private readonly string _password;
        private readonly TimeSpan _staleThreshold;
        private readonly TimeSpan _reconnectDelay;
        private readonly ILoggerFactory _loggerFactory;
        private readonly object _sync = new();

        // The codec is learned from the camera, and the recorder has to know it before it can
        // choose track types.
        private RecordingCodec _codec = RecordingCodec.H265;

        // The recorder is the one consumer that must get every frame; display delay is each
        // subscriber's business.
        private readonly object _recorderLock = new();
        private VideoRecorder _recorder;
        private RecordingOptions _pendingRecording; // lets the recorder be re-created if the codec changes before anything is written

        private long _recordFromSequence; // skip anything buffered before recording began; wait for a key frame

        private readonly EncodedFrameBuffer _buffer = new(RecordingCodec.H265);

        // A snapshot array, replaced wholesale on subscribe/unsubscribe so the per-frame path is a
        // single read with no lock and no List enumeration exception.
        private RingSubscription[] _subscribers = Array.Empty<RingSubscription>();
        private readonly object _subscriberLock = new();
        private bool _disposed;

        private RTSPClient _client;
        private Timer _watchdog;
        private volatile bool _stopped = true;
        private uint _lastRtpTimestamp;
        private bool _haveLastRtpTimestamp;
        private long _lastFrameTicksUtc;
        private long _lastVideoTicksUtc;   // video only - audio arriving must not mask a stream that has stopped
        private int _generation;

        private readonly ManualStreamOptions _manual;
        private readonly object _manualLock = new();
        private AnnexBAccessUnitAssembler _assembler;   // manual feed only
        private SyntheticMediaClock _manualClock;
        private int _manualGeneration;
        private volatile bool _manualStalled;

        private TimeSpan _preRecordDuration = TimeSpan.Zero;
        private TimeSpan _displayBufferDelay = TimeSpan.Zero;
        private TimeSpan _encodedBufferRetention = TimeSpan.Zero;

        // Audio arrives independently of video and must not be thrown away while waiting for the
        // first key frame, or pre-record audio would be empty.
        private readonly Queue<(byte[] Data, uint Duration, DateTime Arrived)> _audioRing = new();

        private readonly object _streamInfoLock = new();
        private VideoStreamInfo _streamInfo;
        private int _streamInfoVersion = -1;

        public RtspSession(
            ManualStreamOptions manual,
            TimeSpan? staleThreshold = null,
            ILoggerFactory loggerFactory = null)
        {
            _manual = manual ?? throw new ArgumentNullException(nameof(manual));
            Url = "manual:" + manual.Name;
            _username = string.Empty;
            _password = string.Empty;
            _staleThreshold = staleThreshold ?? TimeSpan.FromSeconds(10);
            _reconnectDelay = TimeSpan.FromSeconds(2);
            _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            Logger = _loggerFactory.CreateLogger(GetType());
            _codec = manual.Codec;
            _buffer.Codec = manual.Codec;
            DeclaredFrameRate = manual.NominalFrameRate;
        }

        /// <summary>True when data is submitted by the caller rather than pulled from a camera.</summary>
        public bool IsManualFeed => _manual != null;

        public RtspSession(
            string url,
            string username,
            string password,
            TimeSpan? staleThreshold = null,
            ILoggerFactory loggerFactory = null,
            TimeSpan? reconnectDelay = null)
        {
            Url = url ?? throw new ArgumentNullException(nameof(url));
            _username = username ?? string.Empty;
            _password = password ?? string.Empty;
            _staleThreshold = staleThreshold ?? TimeSpan.FromSeconds(10);
            _reconnectDelay = reconnectDelay ?? TimeSpan.FromSeconds(2);
            _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            Logger = _loggerFactory.CreateLogger(GetType());
        }

        public event EventHandler<ConnectionEventArgs> Connected;
        public event EventHandler<ConnectionEventArgs> Disconnected;

        public string Url { get; }

        protected ILogger Logger { get; }

        protected EncodedFrameBuffer Buffer => _buffer;

        /// <summary>The codec of the current stream.</summary>
        public RecordingCodec Codec => _codec;

        public List<byte[]> ParameterSets => _buffer.ParameterSets;

        /// <summary>Increments whenever SPS/PPS or VPS changes, so decoders know to reconfigure.</summary>
        public int ParameterSetVersion => _buffer.ParameterSetVersion;

        /// <summary>When the last video access unit arrived, or null if none has.</summary>
        public DateTime? LastVideoUtc
        {
            get
            {
                // Zero means no video access unit has arrived yet, which is why the getter maps it
                // to null rather than to the year-one date.
                long ticks = Interlocked.Read(ref _lastVideoTicksUtc);
                return ticks <= 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// How far back a recording starts.
        /// </summary>
        public TimeSpan PreRecordDuration
        {
            get => _preRecordDuration;
            set
            {
                // Negative spans are clamped to zero so the retention arithmetic below never
                // shrinks the buffer under its floor.
                _preRecordDuration = value < TimeSpan.Zero ? TimeSpan.Zero : value;
                ApplyBufferRetention();
            }
        }

        /// <summary>
        /// How much the display runs behind real time, and so how much video the encoded buffer must
        /// hold on reconnect.
        /// </summary>
        public TimeSpan DisplayBufferDelay
        {
            get => _displayBufferDelay;
            set
            {
                _displayBufferDelay = value < TimeSpan.Zero ? TimeSpan.Zero : value;
                // The hook runs before the retention is recomputed, so a subclass sees the new
                // delay while the buffer still holds the old span.
                OnDisplayBufferDelayChanged(_displayBufferDelay);
                ApplyBufferRetention();
            }
        }

        /// <summary>
        /// Seconds of compressed video to keep, sized to what the workload asks for rather than
        /// having a figure baked in. Zero (the default) derives the span from the pre-record
        /// duration and the display delay - only what a recording or a delayed display can actually
        /// use.
        /// </summary>
        public TimeSpan EncodedBufferRetention
        {
            get => _encodedBufferRetention;
            set
            {
                _encodedBufferRetention = value < TimeSpan.Zero ? TimeSpan.Zero : value;
                ApplyBufferRetention();
            }
        }

        /// <summary>Space to keep regardless of the time-based trim - compressed frame size varies
        /// too much for the time limit to be a sufficient bound on its own. Zero turns it off.</summary>
        public long EncodedBufferMaxBytes
        {
            get => _buffer.MaxBytes;
            set => _buffer.MaxBytes = value;
        }

        /// <summary>Compressed video currently held, so a caller can see what is buffered without
        /// waiting for something to go wrong.</summary>
        public TimeSpan BufferedVideo => _buffer.BufferedDuration;
        public long EncodedBufferBytes => _buffer.Bytes;

        /// <summary>Diagnostics text for the encoded buffer; override in a subclass that must keep
        /// the buffer contents out of logs (a policy, not the buffer's concern).</summary>
        public virtual string EncodedBufferDiagnostics => _buffer.Diagnostics;

        /// <summary>Optional probe for the processing stages; see <see cref="PipelineTrace"/>.</summary>
        public PipelineTrace Trace { get; set; }

        /// <summary>Derives the encoded buffer's retention from its consumers when the caller has
        /// not set it explicitly; a caller that has is honoured as stated.</summary>
        protected void ApplyBufferRetention()
        {
            // An explicit retention wins outright, even when it is shorter than the pre-record
            // duration or the display delay asks for.
            if (_encodedBufferRetention > TimeSpan.Zero)
            {
                _buffer.Retention = _encodedBufferRetention;
                return;
            }
            // Only the larger of the two consumers matters, because both read the same buffer. For
            // example, a pre-record of 5s and a display delay of 1s give 5s, plus 2s of headroom,
            // for 7s.
            var span = _preRecordDuration > _displayBufferDelay ? _preRecordDuration : _displayBufferDelay;
            span += TimeSpan.FromSeconds(2); // headroom for the leading frame and GOP-boundary trimming
            // The floor is 3s, so with both spans at zero the buffer still holds 0 + 2 = 2s raised
            // to 3s.
            _buffer.Retention = span < TimeSpan.FromSeconds(3) ? TimeSpan.FromSeconds(3) : span;
        }

        /// <summary>
        /// Converts an RTP timestamp to UTC ticks on the camera's own clock, using the last video
        /// sender report. Zero when there is no sender report yet or the result is implausible.
        /// </summary>
        public long CameraTimeTicks(uint rtpTimestamp)
        {
            var sr = _client?.VideoSenderReport;
            var clockRate = VideoClockRate;
            if (sr == null || clockRate <= 0) return 0;
            // Casting the unsigned difference to int makes it signed, so a timestamp slightly
            // before the sender report's gives a small negative delta instead of about four
            // billion. For example, 1000 - 1090 becomes -90.
            long rtpDelta = (int)unchecked(rtpTimestamp - sr.RtpTimestamp);
            // Guard against the SR being nonsense, e.g. after the camera's own clock reset; an
            // absurd extrapolation here is the give-away.
            if (Math.Abs(rtpDelta) > clockRate * 3600L) return 0;
            // The delta in clock ticks is scaled to .NET ticks, which are 10,000,000 a second. For
            // example, 45,000 at 90 kHz adds 5,000,000 ticks, or half a second.
            return sr.ClockUtc.Ticks + rtpDelta * TimeSpan.TicksPerSecond / clockRate;
        }

        /// <summary>
        /// Frame rate measured from RTP timestamps over the live stream, or zero until enough frames
        /// have arrived to measure.
        /// </summary>
        public double MeasuredFrameRate { get; private set; }

        /// <summary>RTCP counters from the client; "not connected" until connected.</summary>
        public string RtcpDiagnostics
        {
            get
            {
                var c = _client;
                return c == null
                    ? "not connected"
                    : $"RTCP packets {c.RtcpPackets}, sender reports {c.RtcpSenderReports} (video {c.RtcpVideoSenderReports}); last: {c.RtcpLastSender}";
            }
        }

        public double DeclaredFrameRate { get; set; }

        /// <summary>The best figure to size a recording or a buffer with: measured when it exists,
        /// otherwise the declared rate, otherwise zero.</summary>
        public double EffectiveFrameRate => MeasuredFrameRate > 0 ? MeasuredFrameRate : DeclaredFrameRate;
        public int VideoClockRate { get; private set; }

        /// <summary>
        /// Width, height and frame rate read from the stream's own parameter sets, so a recording
        /// can describe itself without the file's creator restating values the camera already
        /// knows. Null until the parameter sets arrive.
        /// </summary>
        public VideoStreamInfo StreamInfo
        {
            get
            {
                // The version is read before the lock is taken. If the parameter sets change
                // between the two, the next read sees a newer version and parses again, so a stale
                // result is never kept for long.
                int version = _buffer.ParameterSetVersion;
                lock (_streamInfoLock)
                {
                    if (version == _streamInfoVersion) return _streamInfo;
                    _streamInfoVersion = version;
                    // MPEG-4 takes its description from the decoder config, while H.264 and H.265
                    // parse the SPS and PPS. Parameter sets that are missing or fail to parse give
                    // null, and that null is cached until the version changes.
                    _streamInfo = _codec == RecordingCodec.Mpeg4
                        ? VideoParameterSets.TryParseMpeg4(_buffer.Mpeg4Config)
                        : _buffer.TryGetParameterSets(out var vps, out var sps, out var pps)
                            ? _codec == RecordingCodec.H265
                                ? VideoParameterSets.TryParseH265(vps, sps, pps)
                                : VideoParameterSets.TryParseH264(sps, pps)
                            : null;
                    return _streamInfo;
                }
            }
        }

        // Which audio tracks the camera offers, set when SDP describes them. Presence alone is not
        // the contract - a camera can offer PCMU and PCMA, in which case either works.
        private IReadOnlyList<AudioTrackInfo> _offeredAudio;

        /// <summary>
        /// The audio tracks the camera offers, null until the camera has been described.
        /// </summary>
        public IReadOnlyList<AudioTrackInfo> OfferedAudio => Volatile.Read(ref _offeredAudio);

        /// <summary>
        /// Whether audio is wanted. Set before the stream (re)starts, because the audio payloads to
        /// request are set up when connecting - so this is a record of intent, not of configuration
        /// that is already live.
        /// </summary>
        public bool RecordAudio { get; set; }

        private volatile Mp4AudioConfig _audioConfig;

        /// <summary>What the recorder actually wrote as audio; null when none could be recorded even
        /// though some was selected (for instance SDP that never said whether AAC is stereo).</summary>
        public Mp4AudioConfig RecordedAudio => _audioConfig;

        /// <summary>
        /// Builds the track's configuration. Done when the stream is configured, not when audio
        /// data is received.
        /// </summary>
        private void ApplyAudioConfiguration(NewStreamEventArgs args)
        {
            Mp4AudioConfig config = null;
            // Only the first offered track with this codec name is consulted, for its rate and
            // channel count.
            var offered = OfferedAudio?.FirstOrDefault(t => t.Codec == args.StreamType);

            switch (args.StreamType)
            {
                case "PCMU":
                case "PCMA":
                    config = new Mp4AudioConfig(
                        args.StreamType == "PCMA" ? "alaw" : "ulaw",
                        offered?.SampleRate > 0 ? offered.SampleRate : 8000,
                        offered?.Channels > 0 ? offered.Channels : 1);
                    break;

                case "AAC":
                    // mpeg4-generic AAC arrives as raw access units, so the AudioSpecificConfig
                    // stream setup supplied has to be rebuilt into the two bytes an esds carries.
                    if (args.StreamConfigurationData is AacStreamConfigurationData aac &&
                        aac.FrequencyIndex < 15)
                    {
                        // Object type takes 5 bits, frequency index 4 bits and channel
                        // configuration 4 bits, followed by 3 zero bits. For example, AAC-LC (2)
                        // at 48 kHz (index 3) in stereo (2) gives 0x1190.
                        int asc = (aac.ObjectType << 11) | (aac.FrequencyIndex << 7) | (aac.ChannelConfiguration << 3);
                        config = new Mp4AudioConfig(
                            "mp4a",
                            aac.SamplingFrequency,
                            Math.Max(1, aac.ChannelConfiguration),
                            new[] { (byte)(asc >> 8), (byte)asc });
                    }
                    break;
            }

            _audioConfig = config;
            Logger.LogInformation("{Url}: audio {Codec} - {What}", Url, args.StreamType,
                config != null ? "recorded as " + config : "not recordable, video only");

            // Audio settings can only change before the recorder has written anything; once a
            // track exists it is left as it was built.
            lock (_recorderLock)
                if (_recorder is { IsWriting: false })
                    _recorder.ConfigureAudio(config);
        }

        private void OnAudioData(int myGeneration, SimpleDataEventArgs e)
        {
            // Callbacks from a client belonging to an earlier generation are dropped, so a
            // torn-down connection cannot feed the current buffers.
            if (myGeneration != Volatile.Read(ref _generation)) return;

            var config = _audioConfig;
            // With no usable audio configuration, incoming audio is neither ringed, recorded nor
            // offered to subscribers.
            if (config == null) return;
            var arrived = DateTime.UtcNow;

            lock (_recorderLock)
            {
                foreach (var frame in e.Data)
                {
                    if (frame.IsEmpty) continue;

                    // MPEG-4 AAC is 1024 samples per access unit; PCM is one sample per byte per
                    // channel. Asking the input data rather than assuming it is what keeps a track's
                    // duration equal to the audio that is actually in it.
                    uint duration = (uint)(config.SampleEntry == "mp4a"
                        ? 1024
                        : Math.Max(1, frame.Length / Math.Max(1, config.Channels)));

                    // The input memory belongs to the client and may be reused, so the bytes are
                    // copied once and that one copy is shared by the ring, the recorder and the
                    // subscribers.
                    var bytes = frame.ToArray();
                    _audioRing.Enqueue((bytes, duration, arrived));

                    try { _recorder?.SubmitAudio(bytes, duration, arrived); }
                    catch (Exception ex) { Logger.LogError(ex, "Recording audio failed for {Url}", Url); }

                    // Audio the same way video goes out: to the recorder above and to each
                    // subscriber below. Each frame is copied out above before it goes anywhere.
                    foreach (var sub in Volatile.Read(ref _subscribers))
                        sub.OfferAudio(bytes, duration, arrived);
                }

                // Keep only audio that could ever be part of a pre-roll: pre-record plus slack for
                // the video that must arrive before recording can actually start.
                var cutoff = arrived - _preRecordDuration - TimeSpan.FromSeconds(3);
                while (_audioRing.Count > 0 && _audioRing.Peek().Arrived < cutoff)
                    _audioRing.Dequeue();
            }
        }

        public bool IsRecording
        {
            get { lock (_recorderLock) return _recorder?.IsWriting == true; }
        }

        /// <summary>Where the current recording is being written, or null when not recording.</summary>
        public string RecordingPath
        {
            get { lock (_recorderLock) return _recorder?.FilePath; }
        }

        /// <summary>Media written to the current recording; zero when not recording.</summary>
        public TimeSpan RecordedDuration
        {
            get { lock (_recorderLock) return _recorder?.TakenDuration ?? TimeSpan.Zero; }
        }

        public long RecordedBytes
        {
            get { lock (_recorderLock) return _recorder?.BytesWritten ?? 0; }
        }

        public bool StartRecording(RecordingOptions options, out string message)
        {
            ArgumentNullException.ThrowIfNull(options);

            int flushed = 0;
            TimeSpan preRoll = TimeSpan.Zero;

            lock (_recorderLock)
            {
                // Only one recording can exist at a time; a second request is refused rather than
                // replacing the first.
                if (_recorder != null)
                {
                    message = "Already recording to " + _recorder.FilePath + ".";
                    return false;
                }

                try
                {
                    _recorder = new VideoRecorder(options, _codec, Logger);
                    _recorder.ConfigureAudio(_audioConfig);
                    // The options are kept so that the recorder can be rebuilt with the right
                    // codec if the stream description arrives later.
                    _pendingRecording = options;
                    // Zero lets every live frame through until FlushPreRoll raises the cutoff to
                    // the last buffered frame.
                    _recordFromSequence = 0;
                    flushed = FlushPreRoll(_recorder, out preRoll);
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    // A constructor or pre-roll failure leaves no recorder behind, so a later
                    // StartRecording is not refused as a duplicate; one already made is closed
                    // with its file.
                    _recorder?.Dispose();
                    _recorder = null;
                    return false;
                }
            }

            message = flushed > 0
                ? $"Recording armed: {options.FilePath} (pre-roll {preRoll.TotalSeconds:0.0}s, {flushed} frames)"
                : "Recording armed: " + options.FilePath;
            Logger.LogInformation("{Message}", message);
            return true;
        }

        /// <summary>
        /// Writes the compressed frames already held, from the most recent key frame onward, so the
        /// recording includes the seconds before the command rather than starting at it. Called with
        /// <see cref="_recorderLock"/> held. Frames at or before <see cref="_recordFromSequence"/>
        /// are skipped on live arrival, so a frame that was both in the buffer and just arrived is
        /// never written twice.
        /// </summary>
        private int FlushPreRoll(VideoRecorder recorder, out TimeSpan preRollSpan)
        {
            preRollSpan = TimeSpan.Zero;
            if (_preRecordDuration <= TimeSpan.Zero) return 0;

            // Parameter sets go in first, so the recorder can describe the track before the first
            // buffered frame arrives.
            recorder.SetOutOfBandParameterSets(_buffer.ParameterSets);

            var frames = _buffer.GetPreRoll(_preRecordDuration);
            if (frames.Count == 0) return 0;

            foreach (var frame in frames)
                recorder.Submit(frame.AnnexB, frame.RtpTimestamp, frame.ArrivedUtc);

            // Then the buffered audio, from about the start of the video pre-roll onward.
            foreach (var a in _audioRing)
            {
                // Audio from more than 1s before the first video frame is skipped; audio from that
                // one second before the key frame is kept.
                if (a.Arrived < frames[0].ArrivedUtc - TimeSpan.FromSeconds(1)) continue;
                recorder.SubmitAudio(a.Data, a.Duration, a.Arrived);
            }

            // Live frames up to this sequence are already in the file; ProcessAccessUnit only
            // submits sequences greater than this one.
            _recordFromSequence = frames[^1].Sequence;

            // Tell the caller how much media was written already.
            long clock = _buffer.ClockRate <= 0 ? 90000 : _buffer.ClockRate;
            // Unsigned subtraction keeps the span correct across a timestamp wrap. For example,
            // 4,294,957,296 to 10,000 is a span of 20,000, which at 90 kHz is about 0.22s.
            uint rtpSpan = frames[^1].RtpTimestamp - frames[0].RtpTimestamp;
            preRollSpan = TimeSpan.FromSeconds(rtpSpan / (double)clock);
            return frames.Count;
        }

        /// <summary>Raised when recording has switched to a new file at a key frame, with the
        /// boundary's position in the stream so a caller keeping its own index can split it there.</summary>
        public event EventHandler<RecordingRotatedEventArgs> RecordingRotated;

        /// <summary>
        /// Directs that recording stop at the current key frame and continue in
        /// <paramref name="next"/> - for rolling a long recording into files of a chosen length.
        /// Takes effect at the next <b>key frame</b> rather than the instant of the call, because a
        /// file must not begin on an inter frame. When nothing has been written yet, recording simply
        /// restarts into <paramref name="next"/>.
        /// </summary>
        public bool RotateRecording(RecordingOptions next, out string message)
        {
            ArgumentNullException.ThrowIfNull(next);

            lock (_recorderLock)
            {
                // A file that already holds samples can only be switched at a key frame, so
                // rotation is deferred to RotateIfDue.
                if (_recorder != null && _recorder.IsWriting)
                {
                    _rotateTo = next;
                    message = "Rotation armed: " + next.FilePath + " at the next key frame";
                    return true;
                }

                // Not writing yet - the file never received a sample, so starting the next target
                // directly avoids a pointless finalize-and-reopen.
                if (_recorder != null)
                {
                    _recorder.Dispose();
                    _recorder = null;
                }
                _pendingRecording = null;
                _rotateTo = null;
                return StartRecording(next, out message);
            }
        }

        // The file to continue in at the next key frame; null when no rotation is pending.
        private RecordingOptions _rotateTo;

        private void RotateIfDue(bool keyFrame, long sequence, uint rtpTimestamp)
        {
            // Called with the recorder lock held. It acts only on a key frame, so a new file never
            // begins on an inter frame.
            if (!keyFrame || _rotateTo == null || _recorder == null) return;

            var next = _rotateTo;
            // The pending target is cleared before the attempt is made, so a target that fails to
            // open is not retried on every key frame.
            _rotateTo = null;
            var old = _recorder;
            var oldPath = old.FilePath;
            var oldDuration = old.TakenDuration;

            try
            {
                _recorder = new VideoRecorder(next, _codec, Logger);
                _recorder.ConfigureAudio(_audioConfig);
                _recordFromSequence = 0;
                _recorder.SetOutOfBandParameterSets(_buffer.ParameterSets);
                _pendingRecording = next;
            }
            catch (Exception ex)
            {
                // Keep recording to the current file rather than losing what is being written; a
                // failed rotation is not a failed recording.
                Logger.LogError(ex, "Could not start {Path}; staying on {Old}", next.FilePath, oldPath);
                // On failure the new recorder, if made, is closed with its file, the old one is
                // restored and the rotation is dropped rather than being queued again.
                if (_recorder != old) _recorder.Dispose();
                _recorder = old;
                return;
            }

            // Finish the file being left off this thread: this runs on the frame path, and
            // finalizing a large file here would stall every subscriber's video at every rotation.
            new Thread(() =>
            {
                try { old.Stop(); }
                catch (Exception ex) { Logger.LogError(ex, "Finishing {Path} failed", oldPath); }
                try { old.Dispose(); }
                catch { }
            })
            { IsBackground = true, Name = "Recording close" }.Start();

            try
            {
                // The handler runs while the recorder lock is held and on the frame path, so a
                // slow handler delays every frame. Its exceptions are logged and swallowed.
                RecordingRotated?.Invoke(this, new RecordingRotatedEventArgs(
                    oldPath, next.FilePath, DateTime.UtcNow, sequence, rtpTimestamp)
                {
                    PreviousDuration = oldDuration,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "RecordingRotated handler failed");
            }
        }

        public bool StopRecording(out string message)
        {
            VideoRecorder recorder;
            lock (_recorderLock)
            {
                // The recorder is detached under the lock but stopped outside it, so finalizing
                // the file does not block the frame path.
                recorder = _recorder;
                _recorder = null;
                _pendingRecording = null;
                _rotateTo = null;
                _recordFromSequence = 0;
            }

            if (recorder == null)
            {
                message = "Not recording.";
                return false;
            }

            bool wrote = recorder.IsWriting;
            recorder.Stop();
            // A recording stopped before any key frame may never have created the file, which is
            // why the size falls back to zero.
            long bytes = File.Exists(recorder.FilePath) ? new FileInfo(recorder.FilePath).Length : 0;
            message = wrote
                ? $"Wrote {bytes / 1024.0 / 1024.0:0.0} MB to {recorder.FilePath}"
                : "Stopped before any key frame arrived; " + recorder.FilePath + " was not written.";
            recorder.Dispose();
            Logger.LogInformation("{Message}", message);
            return true;
        }

        public int SubscriberCount => Volatile.Read(ref _subscribers).Length;

        /// <summary>
        /// Registers an independent viewer reading from the shared compressed buffer. Returns null
        /// once the session has been disposed.
        /// </summary>
        public RingSubscription Subscribe(out string message)
        {
            // The subscription is built outside the lock and simply discarded if the session turns
            // out to be disposed.
            var subscription = new RingSubscription(this, _buffer);
            lock (_subscriberLock)
            {
                // The disposed check happens under the same lock Dispose takes, so no subscriber
                // can join the array after CloseAllSubscriptions has emptied it.
                if (_disposed)
                {
                    message = "This session has been disposed.";
                    return null;
                }
                // Copy-on-write: readers on the frame path keep iterating their own snapshot while
                // a new array is published.
                var updated = new RingSubscription[_subscribers.Length + 1];
                Array.Copy(_subscribers, updated, _subscribers.Length);
                updated[^1] = subscription;
                Volatile.Write(ref _subscribers, updated);
            }

            message = _stopped
                ? "Subscribed; the session is not started yet, so nothing will arrive until Start()."
                : "Subscribed to " + Url + ".";
            Logger.LogDebug("{Message} {Count} subscriber(s).", message, SubscriberCount);
            return subscription;
        }

        internal void RemoveSubscription(RingSubscription subscription)
        {
            lock (_subscriberLock)
            {
                // Removing a subscription that is not present, for example one that was already
                // closed, does nothing.
                int index = Array.IndexOf(_subscribers, subscription);
                if (index < 0) return;
                var updated = new RingSubscription[_subscribers.Length - 1];
                Array.Copy(_subscribers, 0, updated, 0, index);
                Array.Copy(_subscribers, index + 1, updated, index, _subscribers.Length - index - 1);
                Volatile.Write(ref _subscribers, updated);
            }
        }

        private void SignalSubscribers()
        {
            foreach (var subscriber in Volatile.Read(ref _subscribers))
                subscriber.SignalFrameAvailable();
        }

        /// <summary> Tell every subscriber to re-emit its parameter sets at its next key frame. Decoders do not expect parameter set changes in flight. </summary>
        private void NotifySubscribersOfRestart()
        {
            foreach (var subscriber in Volatile.Read(ref _subscribers))
                subscriber.MarkStreamRestarted();
        }

        private void CloseAllSubscriptions()
        {
            RingSubscription[] snapshot;
            lock (_subscriberLock)
            {
                // The array is swapped for an empty one under the lock, but the subscriptions are
                // closed outside it, so Close can call back into RemoveSubscription without
                // deadlocking.
                snapshot = _subscribers;
                Volatile.Write(ref _subscribers, Array.Empty<RingSubscription>());
            }
            for (int i = 0; i < snapshot.Length; i++)
                snapshot[i].Close();
        }

        public void Start()
        {
            lock (_sync)
            {
                // Calling Start twice does nothing until Stop has been called.
                if (!_stopped) return;
                _stopped = false;
                ApplyBufferRetention(); // covers the case where buffering was set before Start()
                OnSessionStarting();
                StartGeneration();
                // The watchdog checks once per stale threshold, so a stall is noticed between one
                // and two thresholds after the last frame. One left running by a fatal reason is
                // disposed first, so two never run at once.
                _watchdog?.Dispose();
                _watchdog = new Timer(_ => CheckForStaleConnection(), null, _staleThreshold, _staleThreshold);
            }
        }

        public void Stop()
        {
            bool reportStop = false;
            lock (_sync)
            {
                _stopped = true;
                _watchdog?.Dispose();
                _watchdog = null;
                // The generation is bumped before teardown, so a frame arriving during teardown is
                // rejected instead of being buffered after the clear.
                Interlocked.Increment(ref _generation); // invalidates any callbacks from the dead client
                OnSessionStopping();
                TeardownClient();
                CloseAllSubscriptions();
                reportStop = true;
            }

            if (reportStop)
                Disconnected?.Invoke(this, new ConnectionEventArgs(DisconnectReason.StoppedByCaller, "Stopped.", isRetryable: false));
        }

        /// <summary>
        /// Permanent. Unlike <see cref="Stop"/>, which is a pause a caller can undo with
        /// <see cref="Start"/>, this marks the session so a straggler subscriber thread cannot add
        /// itself back into the array after it has been emptied.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_subscriberLock)
                _disposed = true;
            Stop();
        }

        protected virtual void OnSessionStarting() { }
        protected virtual void OnSessionStopping() { }
        protected virtual void OnSessionTornDown() { }
        protected virtual void OnStreamConfigured(NewStreamEventArgs args, RecordingCodec codec) { }
        protected virtual void OnAccessUnit(SimpleDataEventArgs e, long sequence, bool isKeyFrame) { }
        protected virtual void OnDisplayBufferDelayChanged(TimeSpan delay) { }

        private void StartGeneration()
        {
            // Every new client captures its own generation; all of its callbacks compare against
            // it and do nothing once it is superseded.
            var myGeneration = Interlocked.Increment(ref _generation);
            // The idle clock is reset at connect time, so the watchdog allows a full threshold for
            // the handshake before it declares a stall.
            Interlocked.Exchange(ref _lastFrameTicksUtc, DateTime.UtcNow.Ticks);
            TeardownClient();

            if (_manual != null) { StartManualGeneration(myGeneration); return; }

            var client = new RTSPClient(_loggerFactory);
            _client = client;

            // All video payloads this session can handle, so whichever codec the camera is set to
            // can be set up.
            client.SetupVideoPayload("H265", (_, e) => OnVideoData(myGeneration, e));
            client.SetupVideoPayload("H264", (_, e) => OnVideoData(myGeneration, e));
            client.SetupVideoPayload("JPEG", (_, e) => OnVideoData(myGeneration, e));
            client.SetupVideoPayload("MP4V-ES", (_, e) => OnVideoData(myGeneration, e));

            bool wantAudio = RecordAudio;
            // Audio configuration from the previous connection is dropped until this connection
            // describes its audio again.
            _audioConfig = null;

            if (wantAudio)
            {
                // Request whatever a camera offers rather than a guess.
                foreach (string codec in new[] { "PCMA", "PCMU", "AAC" })
                    client.SetupAudioPayload(codec, (_, e) => OnAudioData(myGeneration, e));

                client.NewAudioStream += (_, args) =>
                {
                    if (myGeneration != Volatile.Read(ref _generation)) return;

                    ApplyAudioConfiguration(args);
                };
            }

            client.NewVideoStream += (_, args) =>
            {
                if (myGeneration != Volatile.Read(ref _generation)) return;
                ApplyStreamConfiguration(args);
            };

            client.AudioDescribed += (_, tracks) =>
            {
                if (myGeneration != Volatile.Read(ref _generation)) return;
                Volatile.Write(ref _offeredAudio, tracks);
            };

            client.SetupMessageCompleted += (_, _) =>
            {
                if (myGeneration != Volatile.Read(ref _generation)) return;
                // PLAY is sent only once SETUP has completed. A refusal is not retryable, so it
                // stops the session instead of looping.
                if (client.Play())
                {
                    Interlocked.Exchange(ref _lastFrameTicksUtc, DateTime.UtcNow.Ticks);
                    Connected?.Invoke(this, ConnectionEventArgs.Connected("Playing " + Url));
                }
                else
                {
                    Logger.LogWarning("PLAY was refused on {Url}", Url);
                    ScheduleReconnect(myGeneration, new ConnectionEventArgs(DisconnectReason.PlayRefused, "SETUP succeeded but the camera refused PLAY.", isRetryable: false));
                }
            };

            // Whether a connection error is retried depends on the flag the client set on the
            // error.
            client.ConnectionError += (_, error) => ScheduleReconnect(myGeneration, error);

            // Distinct from ConnectFailed: the camera is up and the command worked, but there is
            // nothing in what it advertised that this client can decode - retrying cannot help and
            // "Could not connect" would be the wrong answer.
            client.NoVideoPayload += (_, _) =>
            {
                Logger.LogWarning("{Url} advertised no video payload this client can decode", Url);
                ScheduleReconnect(myGeneration, new ConnectionEventArgs(
                    DisconnectReason.NoSupportedMedia,
                    "The camera advertised no video payload this client can decode.",
                    isRetryable: false));
            };

            try
            {
                client.Connect(
                    Url,
                    _username,
                    _password,
                    RTSPClient.RTP_TRANSPORT.TCP,
                    wantAudio ? RTSPClient.MEDIA_REQUEST.VIDEO_AND_AUDIO : RTSPClient.MEDIA_REQUEST.VIDEO_ONLY);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Connect failed for {Url}", Url);
                // A failed connect is reported as not retryable, so an unreachable URL or bad
                // credentials stop the session instead of reconnecting every few seconds.
                ScheduleReconnect(myGeneration, new ConnectionEventArgs(DisconnectReason.ConnectFailed, "Could not connect: " + ex.Message, isRetryable: false, ex));
            }
        }

        private void ApplyStreamConfiguration(NewStreamEventArgs args)
        {
            // JPEG has no codec here to be buffered or recorded as. Thrown on the client's thread,
            // which ends the connection with the camera refused as sending nothing decodable.
            if (args.StreamType == "JPEG")
                throw new RtspRefusedException(DisconnectReason.NoSupportedMedia, "The camera sends JPEG pictures, which cannot be recorded.", false);
            // Anything that is neither H264 nor MP4V-ES is treated as H.265 here.
            _codec = args.StreamType switch { "H264" => RecordingCodec.H264, "MP4V-ES" => RecordingCodec.Mpeg4, _ => RecordingCodec.H265 };
            _buffer.Codec = _codec;
            switch (args.StreamConfigurationData)
            {
                case H265StreamConfigurationData h265:
                    _buffer.SetOutOfBandParameterSets(h265.OutOfBandNal);
                    break;
                case H264StreamConfigurationData h264:
                    _buffer.SetOutOfBandParameterSets(h264.OutOfBandNal);
                    break;
            }

            lock (_recorderLock)
            {
                // If recording was requested before the camera described its stream, the recorder
                // was created with the codec known at the time. Recreate it while nothing has been
                // written yet, so the track is built with the right decoder config. Once writing has
                // begun this is left alone.
                if (_recorder != null && _pendingRecording != null && !_recorder.IsWriting)
                {
                    _recorder.Dispose();
                    _recorder = new VideoRecorder(_pendingRecording, _codec, Logger);
                    _recorder.ConfigureAudio(_audioConfig);
                    _recordFromSequence = 0;
                }
                switch (args.StreamConfigurationData)
                {
                    case H265StreamConfigurationData h265:
                        _recorder?.SetOutOfBandParameterSets(h265.OutOfBandNal);
                        break;
                    case H264StreamConfigurationData h264:
                        _recorder?.SetOutOfBandParameterSets(h264.OutOfBandNal);
                        break;
                }
            }

            OnStreamConfigured(args, _codec);
        }

        private void StartManualGeneration(int myGeneration)
        {
            var manual = _manual;
            bool mpeg4 = manual.Codec == RecordingCodec.Mpeg4;
            lock (_manualLock)
            {
                _manualGeneration = myGeneration;
                _assembler = mpeg4 ? null : new AnnexBAccessUnitAssembler(manual.Codec);
                _manualClock = new SyntheticMediaClock(manual.NominalFrameRate);
                _manualStalled = false;
            }

            // A null parameter set list becomes an empty one, and the stream then relies on
            // in-band sets.
            var sets = new List<byte[]>(manual.ParameterSets ?? Array.Empty<byte[]>());
            IStreamConfigurationData config = manual.Codec == RecordingCodec.H264
                ? new H264StreamConfigurationData { OutOfBandNal = sets }
                : new H265StreamConfigurationData { OutOfBandNal = sets };
            // The manual feed goes through the same configuration path a camera would, so the
            // buffer and recorder are set up the same way for both.
            ApplyStreamConfiguration(new NewStreamEventArgs(mpeg4 ? "MP4V-ES" : manual.Codec == RecordingCodec.H264 ? "H264" : "H265", config));

            Connected?.Invoke(this, ConnectionEventArgs.Connected("Ready for " + Url));
        }

        /// <summary>Submits a caller-transported Annex B elementary-stream chunk.</summary>
        public bool SubmitEncoded(ReadOnlySpan<byte> chunk, out string message)
        {
            if (_manual == null) { message = "SubmitEncoded is only for sessions created with ManualStreamOptions."; return false; }
            int generation;
            lock (_manualLock)
            {
                // A null assembler means either the session has not started or the feed is MPEG-4,
                // which has no Annex B to split.
                if (_stopped || _assembler == null) { message = "The session is not started."; return false; }
                generation = _manualGeneration;
                // The callback runs once for each complete access unit found in the chunk, which
                // may be none, one or several, with the manual lock still held.
                _assembler.Push(chunk, nals =>
                {
                    var timestamp = _manualClock.Next();
                    SubmitManualAccessUnit(generation, nals, timestamp);
                });
            }
            message = string.Empty;
            return true;
        }

        /// <summary>Submits one complete caller-assembled access unit.</summary>
        public bool SubmitAccessUnit(IReadOnlyList<ReadOnlyMemory<byte>> nals, uint? timestamp90kHz, out string message)
        {
            if (_manual == null) { message = "SubmitAccessUnit is only for sessions created with ManualStreamOptions."; return false; }
            if (nals == null || nals.Count == 0) { message = "No NAL units supplied."; return false; }
            lock (_manualLock)
            {
                if (_stopped || _manualClock == null) { message = "The session is not started."; return false; }
                // A timestamp from the caller is trusted as given at 90 kHz; otherwise the
                // synthetic clock supplies the next one.
                uint timestamp = timestamp90kHz ?? _manualClock.Next();
                // The list is reused when it already is one, so the caller must not change it
                // after submitting.
                SubmitManualAccessUnit(_manualGeneration, nals as List<ReadOnlyMemory<byte>> ?? new List<ReadOnlyMemory<byte>>(nals), timestamp);
            }
            message = string.Empty;
            return true;
        }

        /// <summary>Restarts a manual feed without closing its subscribers.</summary>
        public bool RestartManualStream(out string message)
        {
            if (_manual == null) { message = "RestartManualStream is only for sessions created with ManualStreamOptions."; return false; }
            lock (_sync)
            {
                if (_stopped) { message = "The session is not started."; return false; }
                // A restart bumps the generation and tears down the recorder and the buffer, but
                // it leaves the subscribers open.
                StartGeneration();
            }
            message = "Restarted " + Url + ".";
            return true;
        }

        /// <summary>Reports that the caller has lost its upstream video source. Does not
        /// affect subscribers or buffered frames.</summary>
        public void ReportSourceLost(string message, bool willRetry = false)
        {
            if (_manual == null || _stopped) return;
            Disconnected?.Invoke(this, new ConnectionEventArgs(DisconnectReason.SourceLost, message ?? string.Empty, willRetry));
        }

        /// <summary>Diagnostics for a manual feed; empty otherwise.</summary>
        public string ManualFeedDiagnostics
        {
            get
            {
                lock (_manualLock)
                return _manual == null || _manualClock == null || _assembler == null
                    ? string.Empty
                    : $"{_manualClock.Diagnostics}, access units {_assembler.AccessUnits}, resyncs {_assembler.Resyncs}";
            }
        }

        private void SubmitManualAccessUnit(int generation, List<ReadOnlyMemory<byte>> nals, uint timestamp)
        {
            if (generation != Volatile.Read(ref _generation)) return;
            // The first frame after a reported stall raises Connected again, which pairs it with
            // the earlier Stalled event.
            if (_manualStalled)
            {
                _manualStalled = false;
                Connected?.Invoke(this, ConnectionEventArgs.Connected("Video resumed on " + Url));
            }
            // Manual units always use a 90 kHz clock and payload type 96.
            ProcessAccessUnit(new SimpleDataEventArgs(nals, DateTime.UtcNow, timestamp, 90000, 96));
        }

        private void OnVideoData(int myGeneration, SimpleDataEventArgs e)
        {
            if (myGeneration != Volatile.Read(ref _generation)) return;
            ProcessAccessUnit(e);
        }

        /// <summary>Buffering, recording and fan-out for one complete video access unit from any source.</summary>
        private void ProcessAccessUnit(SimpleDataEventArgs e)
        {
            var arrivedTicks = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref _lastFrameTicksUtc, arrivedTicks);
            Interlocked.Exchange(ref _lastVideoTicksUtc, arrivedTicks);
            // A zero base clock leaves the last known rate in place.
            if (e.BaseClock > 0)
            {
                VideoClockRate = e.BaseClock;
                if (_buffer.ClockRate != e.BaseClock) _buffer.ClockRate = e.BaseClock;
            }

            // Buffered before anything else, so a subscriber can pick it up and recording can start
            // from a key frame already held.
            long sequence = _buffer.Append(e.Data, e.RtpTimestamp, out bool isKeyFrame);
            SignalSubscribers();

            if (Trace is { Enabled: true } probe)
            {
                int bytes = 0;
                foreach (var nal in e.Data) bytes += nal.Length;
                probe.Mark(TraceStage.Arrived, e.RtpTimestamp, bytes, isKeyFrame);
            }

            lock (_recorderLock)
            {
                try
                {
                    // Rotate before submitting, so the key frame that triggered the boundary
                    // becomes the first sample of the new file rather than the last of the old.
                    RotateIfDue(isKeyFrame, sequence, e.RtpTimestamp);

                    // Frames already flushed as pre-roll have sequences at or below the cutoff and
                    // are skipped here.
                    if (_recorder != null && sequence > _recordFromSequence)
                        _recorder.Submit(e.Data, e.RtpTimestamp);
                }
                catch (Exception ex)
                {
                    // A failed write must not stop the stream being displayed. The recorder is
                    // left in place so Stop() can still be called deliberately.
                    Logger.LogError(ex, "Recording failed for {Url}; continuing to stream", Url);
                }
            }

            // Real frame rate measured from RTP timestamps rather than wall-clock arrival delta.
            // Arrival delta includes network jitter, TCP buffering and backpressure; the RTP
            // timestamps are the source's own clock. Larger gaps than this mean the stream
            // stopped and restarted, so the estimate is left alone rather than corrupted.
            uint ts = e.RtpTimestamp;
            if (_haveLastRtpTimestamp)
            {
                uint delta = unchecked(ts - _lastRtpTimestamp);
                // A zero delta, meaning another slice of the same picture or a duplicate, and gaps
                // of 5s or more are ignored.
                if (delta > 0 && delta < 450_000) // under five seconds at 90 kHz
                {
                    // The rate is fixed at 90 kHz, so streams with other clocks give a scaled
                    // value.
                    double instant = 90_000.0 / delta;
                    MeasuredFrameRate = MeasuredFrameRate <= 0
                        ? instant
                        : (MeasuredFrameRate * 0.9) + (instant * 0.1);
                }
            }
            _lastRtpTimestamp = ts;
            _haveLastRtpTimestamp = true;

            OnAccessUnit(e, sequence, isKeyFrame);
        }

        private void ScheduleReconnect(int myGeneration, ConnectionEventArgs reason)
        {
            if (myGeneration != Volatile.Read(ref _generation)) return;

            // Stop has won, so neither an event nor a reconnect is produced.
            if (_stopped) return;

            if (!reason.IsRetryable)
            {
                Logger.LogError("{Url}: {Reason} - not retrying. {Message}", Url, reason.Reason, reason.Message);
                // A fatal reason leaves the session marked stopped while the watchdog timer keeps
                // running. The timer's check returns early because of the flag.
                _stopped = true;
                Disconnected?.Invoke(this, reason);
                return;
            }

            Disconnected?.Invoke(this, new ConnectionEventArgs(reason.Reason, reason.Message, isRetryable: true, reason.Exception));

            // A delay that outlives its session is simply discarded: _stopped and the generation
            // are checked under the same lock that Stop() takes.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(_reconnectDelay).ConfigureAwait(false);
                    lock (_sync)
                    {
                        if (_stopped) return;
                        // A newer generation means a reconnect has already happened, so this
                        // delayed one is dropped and no duplicate client is created.
                        if (myGeneration != Volatile.Read(ref _generation)) return;
                        StartGeneration();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Reconnect failed for {Url}", Url);
                }
            });
        }

        private void CheckForStaleConnection()
        {
            if (_stopped) return;

            var lastTicks = Interlocked.Read(ref _lastFrameTicksUtc);
            var idle = DateTime.UtcNow - new DateTime(lastTicks, DateTimeKind.Utc);
            if (idle < _staleThreshold) return;

            if (_manual != null)
            {
                // Manual feeds are never reconnected; they report the stall once and wait for the
                // caller to submit again.
                if (_manualStalled) return; // already reported; do not spam once per threshold interval
                _manualStalled = true;
                Logger.LogInformation("No video submitted to {Url} for {Seconds}s", Url, _staleThreshold.TotalSeconds);
                Disconnected?.Invoke(this, new ConnectionEventArgs(DisconnectReason.Stalled, $"No video for {_staleThreshold.TotalSeconds:0}s - nothing has been submitted.", isRetryable: false));
                return;
            }

            Logger.LogInformation("No video from {Url} for {Seconds}s, reconnecting", Url, _staleThreshold.TotalSeconds);
            ScheduleReconnect(Volatile.Read(ref _generation), new ConnectionEventArgs(DisconnectReason.Stalled, $"No video for {_staleThreshold.TotalSeconds:0}s - the connection is open but nothing is arriving.", isRetryable: true));
        }

        private void TeardownClient()
        {
            // Stopping the client closes its socket and may throw; teardown must still complete.
            try { _client?.Stop(); }
            catch (Exception ex) { Logger.LogDebug(ex, "Ignoring error during RTSP teardown"); }

            _client = null;
            // Frames from the old connection are cleared, so a key frame from the previous stream
            // is never joined to inter frames from the new one.
            _buffer.Clear();
            NotifySubscribersOfRestart();

            lock (_recorderLock)
            {
                // Reconnecting ends the recording; the file is finalized here rather than
                // continued across connections.
                _recorder?.Stop();
                _recorder?.Dispose();
                _recorder = null;
                _pendingRecording = null;
                _rotateTo = null;
            }

            OnSessionTornDown();
        }
    }
}

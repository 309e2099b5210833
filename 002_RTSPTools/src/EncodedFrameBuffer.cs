/*
 * Keeps a rolling window of encoded access units so a newly joined reader can start decoding from
 * a recent key frame. Append joins a unit's NAL units into one Annex B array, marks key frames
 * through NalClassifier (or Mpeg4Es for MPEG-4 Part 2), captures parameter sets or the MPEG-4
 * config header, then trims by retention time and byte budget at key-frame boundaries. Readers
 * walk the list through TryGetNext, TryGetNewestKeyFrame or GetPreRoll. One lock guards the frame
 * list, byte count and parameter-set slots, and ParameterSetVersion rises whenever a stored set
 * changes or all are cleared.
 */
namespace RTSPTools;

/// <summary>
/// 受信した 1 フレーム分のエンコード済み映像 (Annex B)。
/// </summary>
public sealed class EncodedFrame
{
    /// <summary>バッファ単位の単調増加シーケンス。</summary>
    public required long Sequence { get; init; }

    /// <summary>スタートコード付き NAL の連結 (Annex B 形式)。</summary>
    public required byte[] AnnexB { get; init; }

    /// <summary>RTP タイムスタンプ。</summary>
    public required uint RtpTimestamp { get; init; }

    /// <summary>ランダムアクセスポイントか。</summary>
    public required bool IsKeyFrame { get; init; }

    /// <summary>受信してバッファに入れた時刻。</summary>
    public required DateTime ArrivedUtc { get; init; }

    public int Length => AnnexB.Length;
}

/// <summary>
/// エンコード済みフレームを直近の区間だけ保持し、新規接続が最新のキーフレームを
/// 起点に再生できるようにするフレームバッファ。
/// </summary>
/// <remarks>
/// 保持時間は <see cref="Retention"/>、保持バイト数の目安は <see cref="MaxBytes"/>。
/// </remarks>
public sealed class EncodedFrameBuffer
{
    /// <summary>
    /// Guards the fields below; Trim and the parameter-set helpers expect it to be held already.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Ordered oldest to newest, so sequences increase from First to Last.
    /// </summary>
    private readonly LinkedList<EncodedFrame> _frames = [];
    private RecordingCodec _codec;
    /// <summary>
    /// Starts at 1 so that 0 can mean that nothing was appended, both in Append's result and in
    /// NewestSequence.
    /// </summary>
    private long _nextSequence = 1;
    /// <summary>
    /// Sum of the AnnexB lengths of the held frames, updated on every add and every removal.
    /// </summary>
    private long _bytes;

    // 最後に見たパラメータセット (スタートコードなしの NAL 本体)。
    private byte[] _vps;
    private byte[] _sps;
    private byte[] _pps;
    private int _parameterSetVersion;
    // MPEG-4 Part 2 のキーフレーム前にある設定ヘッダ。
    private byte[] _mpeg4Config;

    /// <summary>
    /// 保持期間。次のキーフレームがこの時間より古くなったら、それより前のフレームを捨てる。
    /// </summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 保持バイト数の上限。超えたら次のキーフレームより前のフレームを捨てる。
    /// 2 倍を超えたら、キーフレーム境界に関係なく最古のフレームから捨てる (最後の 1 個は残す)。
    /// </summary>
    public long MaxBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>RTP タイムスタンプの単位 (既定 90 kHz)。</summary>
    public long ClockRate { get; set; } = 90000;

    public EncodedFrameBuffer(RecordingCodec codec = RecordingCodec.H265)
    {
        _codec = codec;
    }

    /// <summary>
    /// 扱うコーデック。変わったら保持フレームとパラメータセットを捨てる。
    /// </summary>
    public RecordingCodec Codec
    {
        get
        {
            lock (_sync)
            {
                return _codec;
            }
        }
        set
        {
            lock (_sync)
            {
                // Setting the same codec keeps everything; a different one drops frames and
                // parameter sets, whose NAL types are read per codec.
                if (_codec == value)
                    return;

                _codec = value;
                _frames.Clear();
                _bytes = 0;
                _vps = _sps = _pps = null;
                _mpeg4Config = null;
                _parameterSetVersion++;
            }
        }
    }

    /// <summary>最後に付番したシーケンス (空なら 0)。</summary>
    public long NewestSequence
    {
        get
        {
            lock (_sync)
            {
                // Counts appended frames, not held ones, so trimming and Clear do not lower it.
                return _nextSequence - 1;
            }
        }
    }

    /// <summary>キーフレーム境界に関係なく上限超過で捨てた回数。</summary>
    public long UnalignedTrims { get; private set; }

    /// <summary>保持しているフレーム数。</summary>
    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _frames.Count;
            }
        }
    }

    public long Bytes
    {
        get
        {
            lock (_sync)
            {
                return _bytes;
            }
        }
    }

    /// <summary>保持している区間の長さ (古いフレームから新しいフレームまで)。</summary>
    public TimeSpan BufferedDuration
    {
        get
        {
            lock (_sync)
            {
                if (_frames.Count < 2)
                    return TimeSpan.Zero;

                var first = _frames.First!.Value.RtpTimestamp;
                var last = _frames.Last!.Value.RtpTimestamp;
                // The uint subtraction wraps, so a 32-bit timestamp rollover between oldest and
                // newest still gives the forward span; e.g. 180000 ticks at 90 kHz is 2.0 s.
                return TimeSpan.FromSeconds((double)(last - first) / ClockRate);
            }
        }
    }

    /// <summary>動作確認用のスナップショット文字列。</summary>
    public string Diagnostics
    {
        get
        {
            lock (_sync)
            {
                var megaByte = _bytes / (1024.0 * 1024.0);
                // BufferedDuration takes the same lock again, which Monitor allows on the owning
                // thread.
                return $"{_frames.Count} AUs, {BufferedDuration.TotalSeconds:0.0}s, {megaByte:0.0} MB";
            }
        }
    }

    /// <summary>パラメータセットが入れ替わる度に増える通し番号。</summary>
    public int ParameterSetVersion
    {
        get
        {
            lock (_sync) return _parameterSetVersion;
        }
    }

    /// <summary>
    /// バッファが抽出したパラメータセット (スタートコードなし)。SPS があれば true。
    /// </summary>
    public bool TryGetParameterSets(out byte[] vps, out byte[] sps, out byte[] pps)
    {
        lock (_sync)
        {
            vps = _vps;
            sps = _sps;
            pps = _pps;
            // Only the SPS decides the result; VPS and PPS may still be null when this returns
            // true.
            return _sps is not null;
        }
    }

    /// <summary>保持しているパラメータセット (VPS/SPS/PPS の順、無いものは含まない)。</summary>
    public List<byte[]> ParameterSets
    {
        get
        {
            lock (_sync)
            {
                var sets = new List<byte[]>(3);
                if (_vps is not null)
                    sets.Add(_vps);
                if (_sps is not null)
                    sets.Add(_sps);
                if (_pps is not null)
                    sets.Add(_pps);
                return sets;
            }
        }
    }

    /// <summary>MPEG-4 Part 2 のキーフレームから抽出した設定ヘッダ。</summary>
    public byte[] Mpeg4Config
    {
        get
        {
            lock (_sync)
            {
                return _mpeg4Config;
            }
        }
    }

    /// <summary>
    /// ストリーム外から渡されたパラメータセットを登録する。
    /// </summary>
    public void SetOutOfBandParameterSets(IEnumerable<byte[]> nals)
    {
        lock (_sync)
        {
            // Each entry may carry a start code or not; types that do not belong to the current
            // codec are ignored.
            foreach (var nal in nals)
                ClassifyParameterSet(nal);
        }
    }

    /// <summary>
    /// 1 アクセスユニット分の NAL 配列をフレームとして追加する。
    /// パラメータセットはここで抽出する。
    /// </summary>
    /// <returns>付番したシーケンス。空の場合は 0。</returns>
    public long Append(IReadOnlyList<ReadOnlyMemory<byte>> nalUnits, uint rtpTimestamp) =>
        Append(nalUnits, rtpTimestamp, out _);

    /// <summary>
    /// <see cref="Append(IReadOnlyList{ReadOnlyMemory{byte}}, uint)"/> に「このフレームをキーフレームと
    /// 判定したか」を out で返す版。
    /// </summary>
    public long Append(IReadOnlyList<ReadOnlyMemory<byte>> nalUnits, uint rtpTimestamp, out bool wasKeyFrame)
    {
        wasKeyFrame = false;
        // Returns before taking the lock, so empty input consumes no sequence number.
        if (nalUnits is null || nalUnits.Count == 0)
            return 0;

        // NAL をアクセスユニットの Annex B 表現に連結する。
        var total = 0;
        // Entries are joined byte for byte with no start codes inserted, so AnnexB is in Annex B
        // form only if each entry already carries its start code.
        foreach (var nal in nalUnits)
            total += nal.Length;

        if (total == 0)
            return 0;

        var buffer = new byte[total];
        var offset = 0;
        foreach (var nal in nalUnits)
        {
            var span = nal.Span;
            span.CopyTo(buffer.AsSpan(offset));
            offset += nal.Length;
        }

        var isKeyFrame = false;

        lock (_sync)
        {
            if (_codec == RecordingCodec.Mpeg4)
            {
                // Part 2 は NAL 構造がないので、フレーム全体からキーフレームと設定ヘッダを判定する。
                isKeyFrame = Mpeg4Es.IsKeyFrame(buffer);
                if (isKeyFrame)
                {
                    var config = Mpeg4Es.ConfigBefore(buffer);
                    if (config is not null)
                        Store(ref _mpeg4Config, config);
                }
            }
            else
            {
                foreach (var nal in nalUnits)
                {
                    // Start codes are stripped only for classification; the stored buffer keeps
                    // the bytes as given.
                    var body = StripStartCode(nal.Span);
                    if (body.IsEmpty)
                        continue;

                    var nalType = GetNalType(body);

                    // Parameter sets stay in the frame's bytes but are also copied into the slots
                    // and skipped for the key-frame test.
                    if (IsParameterSet(nalType))
                    {
                        ClassifyParameterSet(body.ToArray());
                        continue;
                    }

                    // For H.264 an IDR slice or an SEI with a recovery point marks the unit as a
                    // key frame; for H.265 any BLA, IDR or CRA NAL does.
                    if (NalClassifier.IsKeyFrame(_codec, nalType, body))
                        isKeyFrame = true;
                }
            }

            // The sequence is taken inside the lock, so numbers follow list order.
            var frame = new EncodedFrame
            {
                Sequence = _nextSequence++,
                AnnexB = buffer,
                RtpTimestamp = rtpTimestamp,
                IsKeyFrame = isKeyFrame,
                ArrivedUtc = DateTime.UtcNow
            };

            _frames.AddLast(frame);
            _bytes += buffer.Length;
            wasKeyFrame = isKeyFrame;

            // Runs after the add so the new frame counts toward the byte total; Trim always keeps
            // the newest frame.
            Trim();
            return frame.Sequence;
        }
    }

    /// <summary>
    /// 指定したシーケンスより新しいフレームを古い順に 1 個取り出す。なければ false。
    /// </summary>
    public bool TryGetNext(long afterSequence, out EncodedFrame frame)
    {
        lock (_sync)
        {
            // Linear scan from the oldest; if afterSequence was already trimmed, the oldest held
            // frame comes back, so a lagging reader skips ahead instead of failing. The returned
            // frame is the stored instance.
            for (var node = _frames.First; node is not null; node = node.Next)
            {
                if (node.Value.Sequence <= afterSequence)
                    continue;

                frame = node.Value;
                return true;
            }
        }

        frame = null;
        return false;
    }

    /// <summary>
    /// 最新のキーフレームを取り出す。なければ false。
    /// </summary>
    public bool TryGetNewestKeyFrame(out EncodedFrame frame)
    {
        lock (_sync)
        {
            // Scans backward, so the first key frame met is the latest.
            for (var node = _frames.Last; node is not null; node = node.Previous)
            {
                if (!node.Value.IsKeyFrame)
                    continue;

                frame = node.Value;
                return true;
            }
        }

        frame = null;
        return false;
    }

    /// <summary>
    /// 新規接続用に、プリロール窓を満たすキーフレーム以降のフレームを古い順に返す。
    /// キーフレームが見当たらない場合は空のリスト。
    /// </summary>
    public List<EncodedFrame> GetPreRoll(TimeSpan preRoll)
    {
        lock (_sync)
        {
            var frames = new List<EncodedFrame>();
            if (_frames.Count == 0)
                return frames;

            var newestTimestamp = _frames.Last!.Value.RtpTimestamp;
            // Window length in RTP ticks; e.g. 2 s at 90 kHz is 180000.
            var windowStart = (long)(preRoll.TotalSeconds * ClockRate);

            LinkedListNode<EncodedFrame> start = null;

            // 窓より古いキーフレームのうち最も新しいものを起点にする。無ければ窓内の最初のキーフレーム。
            for (var node = _frames.First; node is not null; node = node.Next)
            {
                if (!node.Value.IsKeyFrame)
                    continue;

                // E.g. key frames at 0, 270000 and 540000 with newest 600000 are 600000, 330000
                // and 60000 ticks back; with a 180000 window the first two lie outside, so start
                // moves to 270000, and the third lies inside and ends the loop, giving about 3.67
                // s of pre-roll.
                if (newestTimestamp - node.Value.RtpTimestamp < windowStart)
                {
                    // プリロール窓内の最初のキーフレーム。
                    if (start is null)
                        start = node;

                    break;
                }

                // An older key frame outside the window replaces the earlier candidate, so the
                // newest one still covering the whole window wins.
                start = node;
            }

            if (start is null)
                return frames;

            // Everything from the chosen key frame to the newest is returned, delta frames
            // included.
            for (var node = start; node is not null; node = node.Next)
                frames.Add(node.Value);

            return frames;
        }
    }

    /// <summary>全フレームとパラメータセットを捨てる。</summary>
    public void Clear()
    {
        lock (_sync)
        {
            // Sequence numbering continues after Clear, so readers' afterSequence values stay
            // comparable.
            _frames.Clear();
            _bytes = 0;
            _vps = _sps = _pps = null;
            _mpeg4Config = null;
            _parameterSetVersion++;
        }
    }


    /// <summary>
    /// ロック内から呼ぶこと。古いフレームを捨てて保持期間・上限内に縮める。
    /// 最後のフレームは捨てない。
    /// </summary>
    private void Trim()
    {
        if (_frames.Count == 0)
            return;

        // E.g. 10 s at 90 kHz is 900000 ticks.
        var retentionTimestamp = (long)(Retention.TotalSeconds * ClockRate);
        var newestTimestamp = _frames.Last!.Value.RtpTimestamp;

        // 上限の 2 倍を超えたら、キーフレーム境界に関係なく古いフレームを捨てる。
        if (_bytes > MaxBytes * 2)
        {
            // Only past twice MaxBytes: with 64 MiB it starts above 128 MiB and drops the oldest
            // frames, key or not, down to 64 MiB or to one frame, which can leave the list
            // starting on a delta frame.
            while (_frames.Count > 1 && _bytes > MaxBytes)
            {
                _bytes -= _frames.First!.Value.Length;
                _frames.RemoveFirst();
            }

            // Counted once per Trim call that took this path, not once per dropped frame.
            UnalignedTrims++;
        }


        // Each pass drops the frames before the first key frame after the head, so a list that
        // starts on a key frame keeps doing so.
        while (_frames.Count > 1)
        {
            // 先頭より後の最初のキーフレーム。そこより前は捨ててもデコードできる。
            var nextKeyFrame = FindNextKeyFrame(_frames.First!.Next);
            // With no later key frame nothing more is dropped, even when over the limits.
            if (nextKeyFrame is null)
                break;

            // Age is judged by the next key frame, so up to one key-frame interval beyond
            // Retention is kept: with 900000 ticks, key frames at 0 and 450000 and newest 950000
            // give 500000, so nothing is dropped while under MaxBytes.
            var beyondRetention = newestTimestamp - nextKeyFrame.Value.RtpTimestamp >= retentionTimestamp;
            var overMaxBytes = _bytes > MaxBytes;

            if (!beyondRetention && !overMaxBytes)
                break;

            while (_frames.First is not null && _frames.First != nextKeyFrame)
            {
                _bytes -= _frames.First.Value.Length;
                _frames.RemoveFirst();
            }
        }
    }

    private static LinkedListNode<EncodedFrame> FindNextKeyFrame(LinkedListNode<EncodedFrame> from)
    {
        for (var node = from; node is not null; node = node.Next)
        {
            if (node.Value.IsKeyFrame)
                return node;
        }

        return null;
    }

    private void ClassifyParameterSet(byte[] nal)
    {
        var body = StripStartCode(nal);
        if (body.IsEmpty)
            return;

        // The slot gets a fresh array, independent of the span's source.
        var copy = body.ToArray();

        // Types that belong to the other codec match no case and are ignored.
        switch (GetNalType(body))
        {
            case 32 when _codec == RecordingCodec.H265: Store(ref _vps, copy); break;
            case 33 when _codec == RecordingCodec.H265: Store(ref _sps, copy); break;
            case 34 when _codec == RecordingCodec.H265: Store(ref _pps, copy); break;
            case 7 when _codec == RecordingCodec.H264: Store(ref _sps, copy); break;
            case 8 when _codec == RecordingCodec.H264: Store(ref _pps, copy); break;
        }
    }

    private void Store(ref byte[] slot, byte[] value)
    {
        // Identical bytes leave the slot and the version untouched, so a set repeated with the
        // same bytes does not bump ParameterSetVersion.
        if (slot is not null && slot.AsSpan().SequenceEqual(value))
            return;

        slot = value;
        _parameterSetVersion++;
    }

    /// <summary>
    /// E.g. first byte 0x65 gives H.264 type 5 (IDR), and 0x40 gives H.265 type 32 (VPS); body must
    /// hold at least one byte.
    /// </summary>
    private int GetNalType(ReadOnlySpan<byte> body)
    {
        return _codec == RecordingCodec.H265
            ? (body[0] >> 1) & 0x3F
            : body[0] & 0x1F;
    }

    private bool IsParameterSet(int nalType)
    {
        return _codec == RecordingCodec.H265
            ? nalType is 32 or 33 or 34 // VPS, SPS, PPS
            : nalType is 7 or 8;        // SPS, PPS
    }

    /// <summary>先頭の 0x00000001 / 0x000001 を外した NAL 本体のビューを返す。</summary>
    internal static ReadOnlySpan<byte> StripStartCode(ReadOnlySpan<byte> nal)
    {
        // The 4-byte form is tested first; input with neither start code comes back whole.
        if (nal.Length >= 4 && nal[0] == 0x00 && nal[1] == 0x00 && nal[2] == 0x00 && nal[3] == 0x01)
            return nal[4..];

        if (nal.Length >= 3 && nal[0] == 0x00 && nal[1] == 0x00 && nal[2] == 0x01)
            return nal[3..];

        return nal; // スタートコードのない NAL の場合
    }
}

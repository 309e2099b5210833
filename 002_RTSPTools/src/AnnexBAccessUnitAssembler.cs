namespace RTSPTools;

/// <summary>
/// H.264/H.265 のバイトストリームを「アクセスユニット(1フレーム)」単位に組み立てる
/// ストリーミング用ユーティリティ。
/// <para>
/// 渡される Annex B バイト列は NAL 境界・フレーム境界を保持しないため、スタートコードで
/// NAL に分け、後続の NAL を見て前のアクセスユニットの終端を判定する。
/// 例: <c>[SEI][IDR1][IDR2]</c> では IDR2 を見た時点で、まだ手元に IDR1 がある。</para>
/// <para>
/// 開いている NAL が <see cref="MaxNalBytes"/> を超えたらバッファを捨てて再同期する
/// (<see cref="Resyncs"/>)。</para>
/// <para>
/// インスタンスは 1 ストリームに対して使う前提で、内部に再利用バッファを持つ。
/// スレッド安全では<b>ない</b>。
/// </para>
/// </summary>
public sealed class AnnexBAccessUnitAssembler
{
    private byte[] _buffer = new byte[256 * 1024];
    private int _length;               // 現在バッファに溜まっているバイト数
    private int _scanFrom;             // 次の Push でスタートコード探索を始めるオフセット
    private int _nalStart = -1;        // 未閉鎖の最終 NAL の先頭 (無ければ -1)
    private bool _pendingHasSlice;     // 保留中アクセスユニットに VCL NAL があるか

    // アクセスユニット単位にまとめる保留バッファ。送出コールバック完了後にリセットするので使い回す。
    private readonly List<byte[]> _pending = new(8);
    private readonly List<ReadOnlyMemory<byte>> _emit = new(8);

    /// <summary>
    /// 保持する最大の NAL バイト数 (スタートコードを含む)。開いている NAL がこれを超えたらバッファを捨てる。
    /// </summary>
    public int MaxNalBytes { get; set; } = 16 * 1024 * 1024;

    public AnnexBAccessUnitAssembler(RecordingCodec codec)
    {
        Codec = codec;
    }

    /// <summary>流れているストリームの VCL NAL 解析に使うコーデック。</summary>
    public RecordingCodec Codec { get; }

    /// <summary>切り出したアクセスユニットの累計数。</summary>
    public long AccessUnits { get; private set; }

    /// <summary><see cref="MaxNalBytes"/> 制限が効き、溜まっていたバッファを捨てた回数。</summary>
    public long Resyncs { get; private set; }

    /// <summary>
    /// バイト列を追加する。アクセスユニットが閉じる度に <paramref name="onAccessUnit"/> を呼ぶ。
    /// 渡すリストは次の送出で再利用されるので保持しないこと。
    /// </summary>
    /// <returns>この Push で送出したアクセスユニット数。</returns>
    public int Push(ReadOnlySpan<byte> chunk, Action<List<ReadOnlyMemory<byte>>> onAccessUnit)
    {
        ArgumentNullException.ThrowIfNull(onAccessUnit);
        if (chunk.IsEmpty)
            return 0;

        EnsureCapacity(_length + chunk.Length);
        chunk.CopyTo(_buffer.AsSpan(_length));
        _length += chunk.Length;

        var emitted = 0;

        while (true)
        {
            var start = FindStartCode(_buffer, _scanFrom, _length, out var codeLength);
            if (start < 0)
                break;

            // The NAL is closed only when a later start code is found; "start > _nalStart" skips
            // the start code that has just been stored as the open NAL.
            if (_nalStart >= 0 && start > _nalStart)
                emitted += AcceptNal(_nalStart, start, onAccessUnit);

            _nalStart = start;
            _scanFrom = start + codeLength;
        }

        // The open NAL cannot be accepted yet, but its first bytes may already show that the
        // pending unit has ended. Checking now sends the frame without waiting for the next chunk.
        if (_nalStart >= 0)
            emitted += EmitIfNewAccessUnitBegins(_nalStart, onAccessUnit);

        // チャンクをまたいだスタートコードの途中状態があり得るので、最後の 3 バイトは次回もスキャン対象に残す。
        _scanFrom = Math.Max(_scanFrom, _length - 3);

        if (_nalStart < 0)
        {
            // 境界を見つけられていない。末尾 3 バイトだけを残す。
            if (_length > 3)
            {
                Buffer.BlockCopy(_buffer, _length - 3, _buffer, 0, 3);
                _length = 3;
                _scanFrom = 0;
            }
        }
        else
        {
            // 開いている NAL が上限を超えたら、バッファを捨てて次のスタートコードから組み直す。
            if (_length - _nalStart > MaxNalBytes)
            {
                Resyncs++;
                DiscardAll();
                return emitted;
            }

            // This moves the open NAL to offset 0 so that the buffer grows only with the size of
            // the NAL, not the total length of the stream.
            Compact();
        }
        return emitted;
    }

    /// <summary>
    /// 入力の終端を通知し、未送信の保留分を送り出してバッファを空にする。
    /// </summary>
    /// <returns>送出したアクセスユニット数。</returns>
    public int Flush(Action<List<ReadOnlyMemory<byte>>> onAccessUnit)
    {
        ArgumentNullException.ThrowIfNull(onAccessUnit);

        var emitted = 0;
        // At end of input the last NAL has no following start code, so it runs up to _length.
        if (_nalStart >= 0 && _length > _nalStart)
            emitted += AcceptNal(_nalStart, _length, onAccessUnit);

        // Pending data without a slice is still held back here and is then kept until Reset.
        emitted += EmitPending(onAccessUnit);
        DiscardAll();
        return emitted;
    }

    /// <summary>溜まっている途中結果をすべて捨てる。接続切れ後にゼロから組み直したいときに。</summary>
    public void Reset()
    {
        DiscardAll();
        // DiscardAll does not touch the pending unit, so Reset must also clear it and its slice
        // flag.
        _pending.Clear();
        _pendingHasSlice = false;
    }

    /// <summary>
    /// 新しい NAL を受け取り、必要なら保留中アクセスユニットの境界を判定する。
    /// </summary>
    private int AcceptNal(int start, int end, Action<List<ReadOnlyMemory<byte>>> onAccessUnit)
    {
        // 次のスタートコードの前に付いた末尾のゼロは NAL に含めない。
        while (end > start && _buffer[end - 1] == 0x00)
            end--;

        // A 3-byte start code has 0x01 at offset 2; otherwise the 4-byte form 00 00 00 01 is
        // assumed, so the body starts at offset 3 or 4.
        var headerLength = _buffer[start + 2] == 0x01 ? 3 : 4;
        var bodyStart = start + headerLength;
        if (end <= bodyStart)
            return 0; // スタートコードだけで中身がない。

        // _buffer はこの直後に移動や上書きで再利用されるので、保留中アクセスユニットには
        // スタートコード込みで所有するコピーを持つ (Annex B 形式のまま組み立て・送出できるように)。
        var body = _buffer.AsSpan(bodyStart, end - bodyStart);

        var emitted = 0;
        var bodyIsVcl = IsSlice(body, out var firstInPicture);

        if (_pendingHasSlice)
        {
            // A slice closes the pending unit only when it is the first slice of a picture; a
            // non-VCL NAL closes it only if its type can open a new access unit.
            var startsNew = bodyIsVcl
                ? firstInPicture
                : StartsNewAccessUnit(body);
            if (startsNew)
                emitted += EmitPending(onAccessUnit);
        }

        // The copy keeps the start code, because _buffer is shifted by Compact or overwritten by
        // the next Push right after this call.
        _pending.Add(_buffer.AsSpan(start, end - start).ToArray());

        if (bodyIsVcl)
            _pendingHasSlice = true;

        return emitted;
    }

    /// <summary>
    /// まだ閉じていない最終 NAL で前の AU の終端を判定する。
    /// 続くバイトが足りず判定できないときは抜けるので、次の Push で再度呼ばれる。
    /// </summary>
    private int EmitIfNewAccessUnitBegins(int start, Action<List<ReadOnlyMemory<byte>>> onAccessUnit)
    {
        if (!_pendingHasSlice)
            return 0;

        // Even the 3-byte start code is not complete yet.
        if (start + 3 > _length)
            return 0;

        var headerLength = _buffer[start + 2] == 0x01 ? 3 : 4;
        var bodyStart = start + headerLength;
        // For H.265, reading first_slice_segment_in_pic_flag needs three body bytes: two header
        // bytes and then the flag.
        if (_length - bodyStart < 3)
            return 0; // 判定には最低 3 バイトいる。次の Push で再判定。

        var head = _buffer.AsSpan(bodyStart, 3);
        var startsNew = IsSlice(head, out var firstInPicture)
            ? firstInPicture
            : StartsNewAccessUnit(head);
        if (!startsNew)
            return 0;

        return EmitPending(onAccessUnit);
    }

    private int EmitPending(Action<List<ReadOnlyMemory<byte>>> onAccessUnit)
    {
        if (_pending.Count == 0)
            return 0;

        // VCL NAL が無いアクセスユニットはまだ送出しない。
        if (!_pendingHasSlice)
            return 0;

        // The caller gets _emit, and it is cleared on the next emit, so the list must not be kept
        // beyond the callback.
        _emit.Clear();
        foreach (var nal in _pending)
            _emit.Add(nal);

        _pending.Clear();
        _pendingHasSlice = false;

        AccessUnits++;
        onAccessUnit(_emit);
        return 1;
    }

    /// <summary>
    /// NAL が VCL (スライス) かを判定する。VCL なら <paramref name="firstInPicture"/> で
    /// ピクチャ先頭のスライスかを返す。
    /// </summary>
    private bool IsSlice(ReadOnlySpan<byte> body, out bool firstInPicture)
    {
        firstInPicture = false;

        if (Codec == RecordingCodec.H265)
        {
            // nal_unit_header は 2 バイト: type は body[0] の 1..6 ビット。
            // first_slice_segment_in_pic_flag はスライスヘッダ先頭 (body[2] の最上位ビット)。
            if (body.Length < 3)
                return false;

            var nalType = (body[0] >> 1) & 0x3F;
            // Types 0..31 are VCL in H.265; anything higher is a non-VCL NAL.
            if (nalType > 31)
                return false;

            firstInPicture = (body[2] & 0x80) != 0;
            return true;
        }

        // nal_unit_type は下位 5 ビット。1-5 だけが VCL。
        if (body.Length < 2)
            return false;

        var nalType264 = body[0] & 0x1F;
        // H.264 types 1 to 5 are VCL slices, with 5 being IDR.
        if (nalType264 is < 1 or > 5)
            return false;

        firstInPicture = (body[1] & 0x80) != 0;
        return true;
    }

    /// <summary>
    /// 非 VCL NAL が新しいアクセスユニットの開始を示すかを返す。
    /// </summary>
    private bool StartsNewAccessUnit(ReadOnlySpan<byte> body)
    {
        if (Codec == RecordingCodec.H265)
        {
            var nalType = (body[0] >> 1) & 0x3F;
            return nalType is
                >= 32 and <= 35 or   // VPS / SPS / PPS / AUD
                39 or                // prefix SEI
                >= 41 and <= 44 or   // 予約
                >= 48 and <= 55;     // 未定義
        }

        var nalType264 = body[0] & 0x1F;
        return nalType264 is
            >= 6 and <= 9 or   // SEI / SPS / PPS / AUD
            >= 14 and <= 18;   // prefix NAL / subset SPS / 予約
    }

    private static int FindStartCode(byte[] data, int from, int length, out int codeLength)
    {
        for (var i = Math.Max(0, from); i + 2 < length; i++)
        {
            if (data[i] != 0x00 || data[i + 1] != 0x00)
                continue;

            if (data[i + 2] == 0x01)
            {
                codeLength = 3;
                return i;
            }

            // If the third byte is 0x00, this is a 4-byte code only when a fourth byte exists and
            // equals 0x01.
            if (data[i + 2] == 0x00 && i + 3 < length && data[i + 3] == 0x01)
            {
                codeLength = 4;
                return i;
            }
        }

        codeLength = 0;
        return -1;
    }

    private void Compact()
    {
        if (_nalStart <= 0)
            return;

        var remaining = _length - _nalStart;
        Buffer.BlockCopy(_buffer, _nalStart, _buffer, 0, remaining);
        // _scanFrom is kept relative to the buffer, so it shifts down by the same amount.
        _scanFrom -= _nalStart;
        _length = remaining;
        _nalStart = 0;
    }

    private void DiscardAll()
    {
        _length = 0;
        _nalStart = -1;
        _scanFrom = 0;
    }

    private void EnsureCapacity(int needed)
    {
        if (needed <= _buffer.Length)
            return;

        var newSize = _buffer.Length;
        // The size doubles until it fits. Example: 256 KiB with 600 KiB needed gives 1 MiB.
        while (newSize < needed)
            newSize *= 2;

        Array.Resize(ref _buffer, newSize);
    }
}

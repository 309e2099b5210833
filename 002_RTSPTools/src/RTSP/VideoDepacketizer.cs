namespace RTSP;

/// <summary>
/// Turns video RTP payloads into whole access units: NAL units with Annex-B start codes for H.264
/// (RFC 6184) and H.265 (RFC 7798), one frame for MPEG-4 Part 2 (RFC 6416) and anything else.
/// An access unit ends at the marker bit or when the timestamp changes. A NAL unit that lost a
/// piece is dropped, never spliced.
/// </summary>
internal sealed class VideoDepacketizer
{
    private static readonly byte[] StartCode = { 0, 0, 0, 1 };

    private readonly string _encoding;
    private readonly byte[] _mpeg4Config;
    private readonly Action<List<ReadOnlyMemory<byte>>, uint> _accessUnit;
    private List<ReadOnlyMemory<byte>> _nals = new();
    private MemoryStream _fragment;   // a fragmented NAL unit (or a whole framed picture) being put together
    private bool _damaged;           // a packet of this access unit was lost (framed codecs drop the picture)
    private uint _timestamp;
    private bool _started;
    private int _nextSequence = -1;

    /// <param name="mpeg4Config">MPEG-4 only: the description's config, put ahead of an I-VOP
    /// that comes without its VOL.</param>
    public VideoDepacketizer(string encoding, byte[] mpeg4Config, Action<List<ReadOnlyMemory<byte>>, uint> accessUnit)
    {
        _encoding = encoding;
        _mpeg4Config = mpeg4Config;
        _accessUnit = accessUnit;
    }

    public void Push(ReadOnlySpan<byte> payload, ushort sequence, uint timestamp, bool marker)
    {
        if (_started && timestamp != _timestamp) Flush();
        if (_nextSequence >= 0 && sequence != _nextSequence)
        {
            // A lost packet: a fragmented NAL unit, or a framed picture, that was open cannot be
            // completed.
            _fragment = null;
            _damaged = true;
        }
        _nextSequence = (ushort)(sequence + 1);
        _timestamp = timestamp;
        _started = true;

        if (payload.Length > 0)
        {
            switch (_encoding)
            {
                case "H264": PushH264(payload); break;
                case "H265": PushH265(payload); break;
                default: (_fragment ??= new MemoryStream()).Write(payload); break;
            }
        }
        if (marker) Flush();
    }

    private void PushH264(ReadOnlySpan<byte> payload)
    {
        var type = payload[0] & 0x1F;
        if (type is >= 1 and <= 23) AddNal(payload);
        else if (type == 24) Aggregated(payload[1..]);       // STAP-A
        else if (type == 28 && payload.Length > 2)           // FU-A
            Fragment(payload[2..], (payload[1] & 0x80) != 0, (payload[1] & 0x40) != 0,
                stackalloc byte[] { (byte)((payload[0] & 0xE0) | (payload[1] & 0x1F)) });
    }

    private void PushH265(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 3) return;
        var type = (payload[0] >> 1) & 0x3F;
        if (type == 48) Aggregated(payload[2..]);            // AP (no DONL)
        else if (type == 49)                                 // FU
            Fragment(payload[3..], (payload[2] & 0x80) != 0, (payload[2] & 0x40) != 0,
                stackalloc byte[] { (byte)((payload[0] & 0x81) | ((payload[2] & 0x3F) << 1)), payload[1] });
        else AddNal(payload);
    }

    /// <summary>NAL units, each behind a 16-bit size.</summary>
    private void Aggregated(ReadOnlySpan<byte> data)
    {
        while (data.Length > 2)
        {
            var size = (data[0] << 8) | data[1];
            if (size == 0 || size > data.Length - 2) return;
            AddNal(data.Slice(2, size));
            data = data[(2 + size)..];
        }
    }

    private void Fragment(ReadOnlySpan<byte> data, bool start, bool end, ReadOnlySpan<byte> header)
    {
        if (start)
        {
            _fragment = new MemoryStream();
            _fragment.Write(StartCode);
            _fragment.Write(header);
        }
        // A middle or end piece whose start was lost has nothing to join.
        if (_fragment == null) return;
        _fragment.Write(data);
        if (end)
        {
            _nals.Add(_fragment.ToArray());
            _fragment = null;
        }
    }

    private void AddNal(ReadOnlySpan<byte> nal)
    {
        var bytes = new byte[4 + nal.Length];
        StartCode.CopyTo(bytes, 0);
        nal.CopyTo(bytes.AsSpan(4));
        _nals.Add(bytes);
    }

    private void Flush()
    {
        if (_encoding is not ("H264" or "H265") && _fragment != null && !_damaged)
        {
            var frame = _fragment.ToArray();
            if (_encoding == "MP4V-ES" && _mpeg4Config != null && RTSPTools.Mpeg4Es.IsKeyFrame(frame) && RTSPTools.Mpeg4Es.ConfigBefore(frame) == null)
                _nals.Add(_mpeg4Config);
            _nals.Add(frame);
        }
        _fragment = null;
        _damaged = false;
        _started = false;
        if (_nals.Count == 0) return;
        var unit = _nals;
        _nals = new List<ReadOnlyMemory<byte>>();
        _accessUnit(unit, _timestamp);
    }
}

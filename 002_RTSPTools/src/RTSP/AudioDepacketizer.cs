namespace RTSP;

/// <summary>
/// The audio frames of one RTP payload: G.711 as it is, AAC (RFC 3640, AAC-hbr) as raw access
/// units read by their AU headers, with no ADTS header.
/// </summary>
internal sealed class AudioDepacketizer
{
    private readonly bool _aac;
    private readonly int _sizeLength, _indexLength, _indexDeltaLength;

    public AudioDepacketizer(SdpMedia media)
    {
        _aac = media.Name == "AAC";
        int Parameter(string name, int fallback)
            => media.Format.TryGetValue(name, out var v) && int.TryParse(v, out var n) ? n : fallback;
        _sizeLength = Parameter("sizelength", 13);
        _indexLength = Parameter("indexlength", 3);
        _indexDeltaLength = Parameter("indexdeltalength", 3);
    }

    public List<ReadOnlyMemory<byte>> Frames(ReadOnlySpan<byte> payload)
    {
        var frames = new List<ReadOnlyMemory<byte>>();
        if (payload.IsEmpty) return frames;
        if (!_aac || _sizeLength == 0)
        {
            frames.Add(payload.ToArray());
            return frames;
        }
        if (payload.Length < 2) return frames;
        // AU-headers-length counts bits; each header is a size and an index (delta).
        var headerBits = (payload[0] << 8) | payload[1];
        var data = 2 + (headerBits + 7) / 8;
        if (data > payload.Length) return frames;
        var headers = payload[2..data];
        var bit = 0;
        int Read(ReadOnlySpan<byte> bytes, int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++, bit++)
                value = (value << 1) | ((bytes[bit >> 3] >> (7 - (bit & 7))) & 1);
            return value;
        }
        var first = true;
        while (bit + _sizeLength <= headerBits)
        {
            var size = Read(headers, _sizeLength);
            var skip = first ? _indexLength : _indexDeltaLength;
            if (bit + skip > headerBits) break;
            Read(headers, skip);
            first = false;
            if (size > payload.Length - data) break;
            frames.Add(payload.Slice(data, size).ToArray());
            data += size;
        }
        return frames;
    }
}

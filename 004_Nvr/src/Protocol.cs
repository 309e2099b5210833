using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;

namespace Nvr;

/// <summary>Version 1 of this protocol.</summary>
public static class Protocol
{
    /// <summary>
    /// Only declared here; nothing in these files sends or checks it.
    /// </summary>
    public const int Version = 1;

    /// <summary>Field names in camelCase; extra members in a message are ignored, so a newer
    /// client can talk to an older server.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The first byte of every frame header; values other than these pass through ReadFrame
    /// unchecked.
    /// </summary>
    public const byte KindJson = 1;
    public const byte KindVideo = 2;
    public const byte KindAudio = 3;

    /// <summary>Largest frame accepted before authentication. A login message is a few
    /// hundred bytes; nothing legitimate before a client has proved itself needs more.</summary>
    public const int MaxPreLoginFrame = 4 * 1024;

    /// <summary>Largest JSON frame once authenticated.</summary>
    public const int MaxJsonFrame = 1024 * 1024;

    /// <summary>Largest frame accepted in either direction once authenticated. Large enough for
    /// a key frame at high bitrates; <see cref="MaxPreLoginFrame"/> is the bound that matters
    /// before a peer has proved itself.</summary>
    public const int MaxReplyFrame = 16 * 1024 * 1024;

    /// <summary>
    /// Reads one frame, or <c>null</c> at a clean end of stream.
    /// <para>
    /// The caller picks the bound: <see cref="MaxPreLoginFrame"/> while unauthenticated,
    /// <see cref="MaxJsonFrame"/> / <see cref="MaxReplyFrame"/> afterwards. It is checked against
    /// the length the frame announces, before that much memory is allocated.
    /// </para>
    /// </summary>
    public static (byte Kind, byte[] Payload)? ReadFrame(Stream stream, int maxLength)
    {
        // Header is one kind byte followed by a big-endian int32 payload length, five bytes in
        // all.
        Span<byte> header = stackalloc byte[5];
        // A stream ending before any header byte, or partway through one, reads as a clean end.
        if (!ReadExactly(stream, header)) return null;

        var kind = header[0];
        var length = BinaryPrimitives.ReadInt32BigEndian(header[1..]);
        // Negative lengths are refused as well, since the int32 is read signed.
        if (length < 0 || length > maxLength)
            throw new InvalidDataException($"Frame of {length} bytes refused (limit {maxLength}).");

        // Allocated only after the bound check, so a hostile length costs nothing. A zero length
        // yields an empty payload.
        var payload = new byte[length];
        // A stream cut off mid-payload also returns null, indistinguishable from a clean close.
        return ReadExactly(stream, payload) ? (kind, payload) : null;
    }

    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Read may return fewer bytes than asked, so keep reading until the span is full.
            var n = stream.Read(buffer[total..]);
            if (n == 0) return false;
            total += n;
        }
        return true;
    }

    public static void WriteJson(Stream stream, object message)
    {
        // Serializing by the runtime type keeps record members that a declared object type would
        // lose.
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Json);
        WriteFrame(stream, KindJson, payload);
    }

    /// <summary>
    /// No length bound is applied on write; the reader's maxLength decides what is accepted.
    /// </summary>
    public static void WriteFrame(Stream stream, byte kind, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[5];
        header[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(header[1..], payload.Length);
        stream.Write(header);
        stream.Write(payload);
    }

    /// <summary>The <c>type</c> of a JSON message, or null.</summary>
    public static string? TypeOf(JsonDocument doc) =>
        doc.RootElement.ValueKind == JsonValueKind.Object
        && doc.RootElement.TryGetProperty("type", out var t)
        && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;
}

/// <summary>
/// A frame header on a video channel: flags, which frame, its RTP timestamp and when it arrived.
/// </summary>
public static class VideoFrameHeader
{
    /// <summary>
    /// Example: sequence at offset 1, timestamp at 9, ticks at 13, 13 + 8 = 21.
    /// </summary>
    public const int Size = 21;       // flags(1) + sequence(8) + rtpTimestamp(4) + arrivedUtcTicks(8)
    /// <summary>
    /// Flag bits, combined with OR; 8 means eight more bytes precede the payload.
    /// </summary>
    public const byte KeyFrame = 1;
    public const byte Discontinuity = 2;
    public const byte HasParameterSets = 4;
    public const byte HasCameraTime = 8;   // a camera time follows the header
    public const int CameraTimeSize = 8;   // one int64 of UTC ticks, between header and payload

    public static void Write(Span<byte> into, byte flags, long sequence, uint rtpTimestamp,
        long arrivedUtcTicks)
    {
        into[0] = flags;
        BinaryPrimitives.WriteInt64BigEndian(into[1..], sequence);
        BinaryPrimitives.WriteUInt32BigEndian(into[9..], rtpTimestamp);
        BinaryPrimitives.WriteInt64BigEndian(into[13..], arrivedUtcTicks);
    }
}

/// <summary>An audio frame header: flags, 90 kHz time, arrival time and sample count.</summary>
public static class AudioFrameHeader
{
    /// <summary>
    /// Offsets 1, 5 and 13; 13 + 4 = 17. Discontinuity shares bit 2 with video.
    /// </summary>
    public const int Size = 17;       // flags(1) + time90k(4) + arrivedUtcTicks(8) + samples(4)
    public const byte Discontinuity = 2;

    public static void Write(Span<byte> into, byte flags, uint time90k, long arrivedUtcTicks,
        uint samples)
    {
        into[0] = flags;
        BinaryPrimitives.WriteUInt32BigEndian(into[1..], time90k);
        BinaryPrimitives.WriteInt64BigEndian(into[5..], arrivedUtcTicks);
        BinaryPrimitives.WriteUInt32BigEndian(into[13..], samples);
    }
}

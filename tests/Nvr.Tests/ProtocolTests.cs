/*
 * Checks the wire rules of the viewer protocol with in-memory streams and byte arrays. Frames are
 * a kind byte followed by a big-endian 32-bit payload length and the payload; ReadFrame is tested
 * for round-tripping, for returning null at a clean or cut end, and for throwing on a length past
 * its bound. The rest checks byte offsets in the video and audio frame headers, the speaker
 * description text and the refusal of update manifests without a valid signature.
 */
using System.Buffers.Binary;
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>The frame and header rules every viewer connection rests on (004 Protocol).</summary>
public class ProtocolTests
{
    /// <summary>
    /// Builds a five-byte frame header announcing one length, followed by a different count of zero
    /// bytes, to model cut or oversized frames.
    /// </summary>
    private static MemoryStream Frame(byte kind, int announced, int actual)
    {
        var bytes = new byte[5 + actual];
        bytes[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), announced);
        return new MemoryStream(bytes);
    }

    [Fact]
    public void ReadFrame_ReturnsWhatWasWritten_AndNullAtCleanOrCutEnds()
    {
        var stream = new MemoryStream();
        Protocol.WriteJson(stream, new OkMessage());
        // An empty video frame checks that a zero-length payload is a frame and not an end of
        // stream.
        Protocol.WriteFrame(stream, Protocol.KindVideo, ReadOnlySpan<byte>.Empty);
        stream.Position = 0;

        var json = Protocol.ReadFrame(stream, Protocol.MaxPreLoginFrame)!.Value;
        Assert.Equal(Protocol.KindJson, json.Kind);
        Assert.Equal("{\"type\":\"ok\"}", System.Text.Encoding.UTF8.GetString(json.Payload));
        var empty = Protocol.ReadFrame(stream, Protocol.MaxPreLoginFrame)!.Value;
        Assert.Equal((Protocol.KindVideo, 0), (empty.Kind, empty.Payload.Length));
        // A third read at the clean end of the stream returns null.
        Assert.Null(Protocol.ReadFrame(stream, Protocol.MaxPreLoginFrame));

        // Three bytes cut the header short; ten announced with four present cut the payload short;
        // both return null rather than throwing.
        Assert.Null(Protocol.ReadFrame(new MemoryStream(new byte[] { 1, 0, 0 }), 100));
        Assert.Null(Protocol.ReadFrame(Frame(1, 10, 4), 100));
    }

    [Theory]
    [InlineData(Protocol.MaxPreLoginFrame + 1)]
    [InlineData(-1)]
    public void ReadFrame_RefusesALengthPastTheBound_BeforeReadingThePayload(int announced)
    {
        // No payload bytes follow, so a short read would give null; an exception therefore proves
        // the length was refused from the header alone.
        var stream = Frame(1, announced, 0);
        Assert.Throws<InvalidDataException>(() => Protocol.ReadFrame(stream, Protocol.MaxPreLoginFrame));
    }

    [Fact]
    public void FrameHeaders_PutEachFieldAtItsOffset()
    {
        var video = new byte[VideoFrameHeader.Size];
        // The two flags OR together to 5; the values are chosen so each field's bytes are distinct
        // at its offset.
        VideoFrameHeader.Write(video, VideoFrameHeader.KeyFrame | VideoFrameHeader.HasParameterSets, 0x0102030405060708, 0xAABBCCDD, 42);
        // Video layout: flags at 0, a 64-bit value at 1, a 32-bit value at 9 and a 64-bit value at
        // 13, all big-endian.
        Assert.Equal(5, video[0]);
        Assert.Equal(0x0102030405060708, BinaryPrimitives.ReadInt64BigEndian(video.AsSpan(1)));
        Assert.Equal(0xAABBCCDDu, BinaryPrimitives.ReadUInt32BigEndian(video.AsSpan(9)));
        Assert.Equal(42, BinaryPrimitives.ReadInt64BigEndian(video.AsSpan(13)));

        var audio = new byte[AudioFrameHeader.Size];
        AudioFrameHeader.Write(audio, AudioFrameHeader.Discontinuity, 90000, 7, 160);
        // Audio layout: flags at 0, a 32-bit value at 1, a 64-bit value at 5 and a 32-bit value at
        // 13.
        Assert.Equal(2, audio[0]);
        Assert.Equal(90000u, BinaryPrimitives.ReadUInt32BigEndian(audio.AsSpan(1)));
        Assert.Equal(7, BinaryPrimitives.ReadInt64BigEndian(audio.AsSpan(5)));
        Assert.Equal(160u, BinaryPrimitives.ReadUInt32BigEndian(audio.AsSpan(13)));
    }

    [Fact]
    public void Speaker_IsDescribed_WithOrWithoutItsBackChannelCodecs()
    {
        // "PCMA/8000" is described as G.711 A-law at 8 kHz, and the output count picks singular or
        // plural.
        Assert.Equal("1 audio output, talk-down over the ONVIF back channel (G.711 A-law at 8 kHz)",
            new SpeakerInfo(1, true, "PCMA/8000", true).Describe());
        // With no codec the parentheses are left empty.
        Assert.Equal("2 audio outputs, talk-down over the ONVIF back channel ()", new SpeakerInfo(2, true, null, false).Describe());
    }

    [Fact]
    public void UpdateManifest_IsRefusedUnlessItsSignatureChecksAgainstThePinnedKey()
    {
        var manifest = new UpdateManifest { Version = "9.9.9", File = "nvr.msi", Size = 1, Sha256 = "00", PublishedUtc = DateTime.UtcNow };
        // No signature, a well-formed but wrong 64-byte signature, text that is not base64, and a
        // changed product each leave the manifest refused.
        Assert.False(manifest.SignatureValid());
        manifest.Signature = Convert.ToBase64String(new byte[64]);
        Assert.False(manifest.SignatureValid());
        manifest.Signature = "not base64";
        Assert.False(manifest.SignatureValid());
        manifest.Product = "Other";
        Assert.False(manifest.SignatureValid());
    }
}

/*
 * Checks the RTSP side: the video and audio depacketizers, SDP parsing, the digest answer, and the
 * ring subscription that hands buffered frames and audio to viewers. Depacketize feeds hand-made
 * RTP payloads with sequence numbers, timestamps and markers through one VideoDepacketizer and
 * collects each delivered access unit as NAL units with Annex B start codes. Ring builds an H.264
 * frame buffer with a subscription on it, and Next asserts a frame is ready without waiting, so
 * the subscription tests interleave Append, Clear and reads to model a viewer falling behind or a
 * stream restarting.
 */
using RTSP;
using RTSPTools;
using RTSPTools.Onvif;
using Xunit;

namespace Nvr.Tests;

/// <summary>The rules the RTSP client and the viewers' subscriptions rest on.</summary>
public class RtspRulesTests
{
    /// <summary>
    /// The four-byte Annex B start code; Nal prefixes it so expected units compare equal to the
    /// depacketizer's output.
    /// </summary>
    private static readonly byte[] Sc = { 0, 0, 0, 1 };
    private static byte[] Nal(params byte[] bytes) => [.. Sc, .. bytes];

    private static List<byte[][]> Depacketize(string encoding, params (byte[] Payload, ushort Seq, uint Ts, bool Marker)[] packets)
    {
        var units = new List<byte[][]>();
        // Each delivered unit is copied to arrays at once, since the spans passed to the callback
        // are not kept.
        var depacketizer = new VideoDepacketizer(encoding, null, (nals, _) => units.Add(nals.Select(n => n.ToArray()).ToArray()));
        foreach (var p in packets) depacketizer.Push(p.Payload, p.Seq, p.Ts, p.Marker);
        return units;
    }

    [Fact]
    public void H264_FragmentsAndAggregatesBecomeWholeNalUnits_AndALostPieceIsNeverSpliced()
    {
        // Sequence 6 is missing, so the slice started at 5 has a gap.
        var units = Depacketize("H264",
            (new byte[] { 0x18, 0, 2, 0x67, 0x42, 0, 2, 0x68, 0xCE }, 1, 100, false),   // STAP-A: SPS, PPS
            (new byte[] { 0x7C, 0x85, 1, 2 }, 2, 100, false),                           // FU-A start of an IDR
            (new byte[] { 0x7C, 0x05, 3 }, 3, 100, false),
            (new byte[] { 0x7C, 0x45, 4 }, 4, 100, true),                               // end, marker
            (new byte[] { 0x7C, 0x81, 9 }, 5, 200, false),                              // start of a slice...
            (new byte[] { 0x7C, 0x41, 9 }, 7, 200, false),                              // ...whose middle was lost
            (new byte[] { 0x41, 0x9A }, 8, 200, false),                                 // single NAL
            (new byte[] { 0x41, 0x9B }, 9, 300, true));                                 // a new timestamp ends the unit

        // Three units: the IDR with its parameter sets, the single NAL left after the damaged
        // fragment was dropped, and the final NAL.
        Assert.Equal(3, units.Count);
        // The FU-A NAL header is rebuilt from the indicator's top three bits and the fragment
        // header's type: 0x7C & 0xE0 | 0x85 & 0x1F gives 0x65.
        Assert.Equal(new[] { Nal(0x67, 0x42), Nal(0x68, 0xCE), Nal(0x65, 1, 2, 3, 4) }, units[0]);
        Assert.Equal(new[] { Nal(0x41, 0x9A) }, units[1]);
        Assert.Equal(new[] { Nal(0x41, 0x9B) }, units[2]);
    }

    [Fact]
    public void H265_FragmentsAndAggregationPacketsBecomeWholeNalUnits()
    {
        var units = Depacketize("H265",
            (new byte[] { 0x60, 0x01, 0, 3, 0x40, 0x01, 0x0C, 0, 2, 0x42, 0x01 }, 1, 10, false), // AP: VPS, SPS
            (new byte[] { 0x62, 0x01, 0x80 | 19, 7 }, 2, 10, false),                               // FU start, IDR_W_RADL
            (new byte[] { 0x62, 0x01, 0x40 | 19, 8 }, 3, 10, true));
        // The H.265 header is rebuilt from the payload header with type 19 put back: 0x62 & 0x81 |
        // 19 << 1 gives 0x26, then 0x01.
        Assert.Equal(new[] { Nal(0x40, 0x01, 0x0C), Nal(0x42, 0x01), Nal(0x26, 0x01, 7, 8) }, Assert.Single(units));
    }

    [Fact]
    public void Mpeg4_FramesEndAtTheMarker_AnIVopGetsTheConfig_AndADamagedFrameIsDropped()
    {
        // The configuration passed to the depacketizer is put in front of the I-VOP unit only.
        var config = new byte[] { 0, 0, 1, 0x20, 0x08 };   // a VOL
        var units = new List<byte[][]>();
        var depacketizer = new VideoDepacketizer("MP4V-ES", config, (nals, _) => units.Add(nals.Select(n => n.ToArray()).ToArray()));
        depacketizer.Push(new byte[] { 0, 0, 1, 0xB6, 0x10 }, 1, 100, false);   // an I-VOP in two pieces
        depacketizer.Push(new byte[] { 0xAA }, 2, 100, true);
        depacketizer.Push(new byte[] { 0, 0, 1, 0xB6, 0x50 }, 3, 200, false);   // a P-VOP whose second piece is lost
        // Sequence 4 is missing, so the P-VOP at timestamp 200 is dropped whole at its marker.
        depacketizer.Push(new byte[] { 0xBB }, 5, 200, true);
        depacketizer.Push(new byte[] { 0, 0, 1, 0xB6, 0x50, 0xCC }, 6, 300, true);

        Assert.Equal(2, units.Count);
        Assert.Equal(new[] { config, new byte[] { 0, 0, 1, 0xB6, 0x10, 0xAA } }, units[0]);
        Assert.Equal(new[] { new byte[] { 0, 0, 1, 0xB6, 0x50, 0xCC } }, units[1]);
    }

    [Fact]
    public void Aac_AuHeadersSplitAPacketIntoRawAccessUnits()
    {
        var media = SdpMedia.Parse("m=audio 0 RTP/AVP 97\na=rtpmap:97 MPEG4-GENERIC/16000/1\n" +
            "a=fmtp:97 streamtype=5;mode=AAC-hbr;sizelength=13;indexlength=3;indexdeltalength=3;config=1408\n", out _)[0];
        // Two 16-bit headers: sizes 3 and 2, index 0 and delta 0.
        var frames = new AudioDepacketizer(media).Frames(new byte[] { 0, 32, 0, 3 << 3, 0, 2 << 3, 1, 2, 3, 4, 5 });
        Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } }, frames.Select(f => f.ToArray()));

        var config = Assert.IsType<AacStreamConfigurationData>(media.Configuration());
        // config=1408 holds object type 2 in its first five bits, frequency index 8, which is
        // 16000 Hz, and one channel.
        Assert.Equal((2, 8, 16000, 1), (config.ObjectType, config.FrequencyIndex, config.SamplingFrequency, config.ChannelConfiguration));
    }

    [Fact]
    public void Sdp_GivesEachSectionItsEncodingControlAndParameterSets()
    {
        var sections = SdpMedia.Parse("v=0\r\na=control:*\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n" +
            "a=fmtp:96 packetization-mode=1;sprop-parameter-sets=Z0IAHw==,aM4=\r\na=control:trackID=1\r\n" +
            "m=audio 0 RTP/AVP 8\r\na=control:trackID=2\r\n", out var control);
        // The session-level control before the first m= line comes back through the out parameter.
        Assert.Equal("*", control);
        Assert.Equal(("H264", 90000, "trackID=1"), (sections[0].Name, sections[0].ClockRate, sections[0].Control));
        var sets = Assert.IsType<H264StreamConfigurationData>(sections[0].Configuration()).OutOfBandNal;
        // The base64 entries in sprop-parameter-sets become raw NAL units without start codes.
        Assert.Equal(new[] { new byte[] { 0x67, 0x42, 0, 0x1F }, new byte[] { 0x68, 0xCE } }, sets);
        // Payload type 8 has no rtpmap line, yet PCMA at 8000 Hz with one channel is still
        // reported.
        Assert.Equal(("PCMA", 8000, 1), (sections[1].Name, sections[1].ClockRate, sections[1].Channels));
    }

    [Fact]
    public void DigestAnswer_CoversUserRealmNonceMethodAndUri()
    {
        // The expected digest response is fixed for these inputs, so any change in how user,
        // realm, nonce, method or URI enter the hash fails.
        var answer = RtspDescribe.Authorization("Digest realm=\"cam\", nonce=\"abc\"", "admin", "secret", "DESCRIBE", "rtsp://127.0.0.1/x");
        Assert.Contains("response=\"dc48223962dfaa11a88de2b410da4814\"", answer);
        // A Basic challenge gets a Basic answer, which ignores method and URI.
        Assert.StartsWith("Basic YWRtaW46c2VjcmV0", RtspDescribe.Authorization("Basic realm=\"cam\"", "admin", "secret", "PLAY", "x"));
    }

    private static readonly byte[] Sps = Nal(0x67, 0x42, 0, 0x1F), Pps = Nal(0x68, 0xCE), Idr = Nal(0x65, 0x88), Slice = Nal(0x41, 0x9A);

    private static (EncodedFrameBuffer, RingSubscription) Ring()
    {
        var buffer = new EncodedFrameBuffer(RecordingCodec.H264);
        // The session is only constructed for the subscription; this test reads frames through the
        // buffer alone.
        return (buffer, new RingSubscription(new RtspSession("rtsp://127.0.0.1:1/none", "", ""), buffer));
    }

    private static SubscribedFrame Next(RingSubscription ring)
    {
        SubscribedFrame frame = default;
        Assert.True(ring.TryWaitNext(TimeSpan.Zero, ref frame));
        return frame;
    }

    [Fact]
    public void Subscription_StartsAtAKeyFrame_AndMarksSkipsAndRestarts()
    {
        var (buffer, ring) = Ring();
        buffer.Append([Slice], 1);
        SubscribedFrame none = default;
        Assert.False(ring.TryWaitNext(TimeSpan.Zero, ref none));   // nothing to start from yet

        buffer.Append([Sps, Pps, Idr], 2);
        buffer.Append([Slice], 3);
        // The subscription skips the leading slice and starts at the IDR, which carries the two
        // parameter sets and no discontinuity.
        var first = Next(ring);
        Assert.True(first.Frame.IsKeyFrame && !first.Discontinuity);
        Assert.Equal(2, first.ParameterSets!.Count);
        // The slice after it carries no parameter sets.
        Assert.Null(Next(ring).ParameterSets);

        // Frames trimmed before this reader got to them: it goes on at the next key frame.
        buffer.Append([Slice], 4);
        buffer.Clear();
        buffer.Append([Slice], 5);
        // The slice after the trim is not delivered; the reader waits for a key frame.
        Assert.False(ring.TryWaitNext(TimeSpan.Zero, ref none));
        buffer.Append([Idr], 6);
        var skipped = Next(ring);
        Assert.True(skipped.Discontinuity && skipped.Frame.IsKeyFrame);

        // A restart: the parameter sets go again with the first key frame.
        ring.MarkStreamRestarted();
        buffer.Clear();
        buffer.Append([Sps, Pps, Idr], 7);
        var restarted = Next(ring);
        Assert.True(restarted.Discontinuity);
        Assert.Equal(2, restarted.ParameterSets!.Count);
    }

    [Fact]
    public void Subscription_QueuesAudioOnlyWhileWanted_AndMarksWhatFollowsALoss()
    {
        var (_, ring) = Ring();
        SubscribedAudio audio = default;
        // Audio offered before WantsAudio is set is not queued.
        ring.OfferAudio([1], 160, DateTime.UtcNow);
        Assert.False(ring.TryTakeAudio(ref audio));

        ring.WantsAudio = true;
        for (var i = 0; i < 250; i++) ring.OfferAudio([(byte)i], 160, DateTime.UtcNow);
        var taken = new List<SubscribedAudio>();
        while (ring.TryTakeAudio(ref audio)) taken.Add(audio);
        // The queue keeps 200 of the 250 frames, dropping the 50 oldest, so the first taken holds
        // byte 50.
        Assert.Equal(200, taken.Count);
        Assert.Equal(50, taken[0].Data[0]);              // the oldest were dropped
        Assert.True(taken[^1].Fresh);                     // and what came after the drop says so

        ring.OfferAudio([1], 160, DateTime.UtcNow);
        // Turning WantsAudio off leaves nothing to take, even the frame queued just before.
        ring.WantsAudio = false;
        Assert.False(ring.TryTakeAudio(ref audio));
    }
}

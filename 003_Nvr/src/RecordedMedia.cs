namespace Nvr;

/// <summary>
/// One recorded video frame (Annex-B) with its timing and keyframe flag.
/// </summary>
public readonly record struct RecordedFrame(
    ulong Time90k,
    bool IsKeyFrame,
    byte[] AnnexB);

/// <summary>
/// One sample to mux: either one video frame (Annex-B) or one raw audio payload. The record
/// itself is codec-agnostic; it only carries the timing/keyframe/payload data.
/// </summary>
/// <param name="Time90k">Presentation time of the sample.</param>
public readonly record struct RecordedMedia(
    ulong Time90k,
    bool IsAudio,
    bool IsKeyFrame,
    byte[] Data,
    uint AudioSamples);

/// <summary>
/// One audio track's description: codec, sample rate, channel count, codec configuration
/// bytes and track id.
/// </summary>
public sealed record RecordedAudioTrack(
    string Codec,
    int SampleRate,
    int Channels,
    byte[] Config,
    uint TrackId);

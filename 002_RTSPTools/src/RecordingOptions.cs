namespace RTSPTools;

/// <summary>Delivery parameters for a recording, resolved before the first request.</summary>
public sealed class RecordingOptions
{
    /// <summary>
    /// Path of the recording file.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Wall-clock span of one movie fragment. Each fragment is cut on a keyframe, so
    /// this is approximately the worst-case loss of footage to a dropped connection.
    /// </summary>
    public TimeSpan FragmentDuration { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Frame duration used only when the SDP carries no timing information. For
    /// video the per-frame duration is taken from the RTP timestamps instead, so the
    /// recording plays back at the source's actual capture rate.
    /// </summary>
    public TimeSpan FallbackFrameDuration { get; init; } = TimeSpan.FromMilliseconds(40);
}

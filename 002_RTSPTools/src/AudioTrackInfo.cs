namespace RTSPTools;

/// <summary>One audio track a camera describes. Codec uses the names audio payloads are set up
/// with ("PCMA", "PCMU", "AAC"); others are given as the camera names them.</summary>
public sealed record AudioTrackInfo(string Codec, int SampleRate, int Channels);

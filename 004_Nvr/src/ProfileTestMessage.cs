namespace Nvr;

/// <summary>The reply to testProfile: whether the stream played, and what it was.</summary>
public sealed record ProfileTestMessage(
    string Type, bool Ok, string Text, int Width, int Height, string Codec, double Seconds);

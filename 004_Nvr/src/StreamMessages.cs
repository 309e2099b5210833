namespace Nvr;

/// <summary>A stream profile exposed by a camera.</summary>
public sealed record ProfileInfo(string Name, string Encoding, int Width,
    int Height, int FrameRate, bool Main, bool Connected, bool Live = false);

/// <summary>Request-channel message announcing a media stream.</summary>
public sealed record StreamStartMessage(string Type, string Camera, string Profile,
    string Codec, int Width, int Height, int ClockRate, int FrameRate = 0,
    long LiveFromUtcTicks = 0, string? AudioCodec = null, int AudioSampleRate = 0,
    int AudioChannels = 0, string? AudioConfig = null);

/// <summary>Request-channel message announcing the end of media.</summary>
public sealed record StreamEndMessage(string Type, string Camera, string Profile,
    string Reason);

/// <summary>Request-channel error message.</summary>
public sealed record ErrorMessage(string Type, string Request, string Message);

/// <summary>Message carrying only a type, such as the status reply.</summary>
public sealed record SimpleMessage(string Type);

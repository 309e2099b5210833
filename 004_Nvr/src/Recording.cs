using System.Runtime.CompilerServices;

namespace Nvr;

/// <summary>A request to replay recorded material. Open-ended: <c>ToUtc</c> is null for "from
/// this point onwards".</summary>
public sealed record PlaybackRequest(
    string Type, string Camera, string Profile,
    DateTime FromUtc, DateTime? ToUtc = null, double Speed = 1, bool Audio = false);

/// <summary>
/// The recordings present for a camera, as reported by the server.
/// <c>Recordings</c> are the spans of continuous recording; <c>Clips</c> are the recorded
/// events. Empty when the camera has never recorded. <c>Clips</c> may be null, which is why it
/// comes last.
/// </summary>
public sealed record RecordingListMessage(
    string Type, string Camera, string Profile,
    IReadOnlyList<RecordingInfo> Recordings,
    IReadOnlyList<RecordedClip>? Clips = null);

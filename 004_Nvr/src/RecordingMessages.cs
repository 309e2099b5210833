/*
 * Immutable records carry recording requests and replies: a recording list query with optional
 * profile and time filters, a query for recording presence across a list of boundary times, the
 * per-segment flags it returns, and stored or displayed time spans.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nvr;

// ---------- 录像 ----------
public sealed record ListRecordingsRequest(
    string Type,              // "ListRecordings"
    string? Camera,
    string? Profile = null,
    DateTime? FromUtc = null,
    DateTime? ToUtc = null);

/// 客户端 → NVR：一次性要某天各边界内每段的「是否有录像」，用来涂区间。
public sealed record ListRecordingDaysRequest(
    string Type,              // "ListRecordingDays"
    string Camera,
    IReadOnlyList<DateTime> Boundaries);

/// NVR → 客户端：按请求里 Boundaries 逐段的「是否有录像」。
public sealed record RecordingDaysMessage(string Type, IReadOnlyList<bool> Recorded);

/// <summary>
/// A stored recording span, given by its start and end times and a byte count.
/// </summary>
public sealed record RecordingInfo(DateTime StartUtc, DateTime EndUtc, long Bytes);

/// 客户端从 NVR 取到的存档视频的一段时间——供画布的「时间线」轨道标记（含事件告警）。
public sealed record RecordedClip(DateTime StartUtc, DateTime EndUtc, string? Kind);

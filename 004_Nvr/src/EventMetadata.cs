/*
 * Immutable records describe a camera event, whose end time may be null while it is open, and a
 * message carrying a list of events.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nvr;

/// Camera 事件（运动/报警触发）记录 + 引用的存档秒，供 NVR 时间线画事件段。
public sealed record EventInfo(
    long Id,
    string Camera,
    string Kind,
    string Source,
    string Detail,
    DateTime StartUtc,
    DateTime? EndUtc,
    bool Recorded);     // 覆盖区间内是否有已归档视频

public sealed record EventListMessage(string Type, IReadOnlyList<EventInfo> Events);

namespace Nvr;

/// <summary>The reply to getAlarmTopics: the events the camera can raise, and what it has been seen to send.</summary>
public sealed record AlarmTopicsMessage(string Type, string Camera, List<AlarmTopicInfo> Topics, List<SeenEventInfo> Seen);

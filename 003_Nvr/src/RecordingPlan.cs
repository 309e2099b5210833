namespace Nvr;

/// <summary>How a camera is to be recorded right now: the mode, the schedule it comes from and the time kept around an event.</summary>
public readonly record struct RecordingPlan(char Mode, string ScheduleName, TimeSpan PreEvent, TimeSpan PostEvent,
    DateTime EventActiveUntilUtc);

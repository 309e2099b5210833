/*
 * Defines the fixed strings and timing numbers used as names, kinds, modes and states in protocol
 * messages, with one static class for each vocabulary.
 */
namespace Nvr;

public static class Product
{
    public const string Name = "Ledger Video";
    /// <summary>
    /// Built from Name at compile time, so it follows any change to Name.
    /// </summary>
    public const string NvrName = Name + " NVR";
}

public static class ClipKinds
{
    /// <summary>
    /// "motion" is also the value in EventKinds, RecordingModes and CameraStates, so a value alone
    /// does not show which vocabulary it belongs to.
    /// </summary>
    public const string Motion = "motion";
    public const string Scheduled = "scheduled";
}

public static class EventKinds
{
    public const string Motion = "motion";
    public const string Alarm = "alarm";
}

public static class RecordingModes
{
    public const string Continuous = "continuous";
    public const string Motion = "motion";
}

public static class StorageFullActions
{
    public const string DeleteOldest = "deleteOldest";
    public const string StopRecording = "stopRecording";
}

public static class MotionGridKinds
{
    public const string Cells = "cells";
    public const string Regions = "regions";
}

public static class MotionSources
{
    public const string None = "none";
    public const string Camera = "camera";
    public const string Server = "server";
}

public static class CameraStates
{
    public const string Offline = "offline";
    public const string Motion = "motion";
    public const string Scheduled = "scheduled";
    public const string Idle = "idle";
    public const string Disabled = "disabled";
}

public static class UpdateStates
{
    public const string Idle = "idle";
    public const string Downloading = "downloading";
    public const string Installing = "installing";
    public const string Failed = "failed";
}

public static class PtzTiming
{
    /// <summary>
    /// All three are milliseconds, with RepeatMs below WatchdogMs and WatchdogMs below HoldMs.
    /// </summary>
    public const int RepeatMs = 250;
    public const int WatchdogMs = 900;
    public const int HoldMs = 5000;
}

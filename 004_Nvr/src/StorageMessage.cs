/*
 * Positional record reporting storage state: free and total bytes, drives, a problem string and a
 * when-full action that defaults to StorageFullActions.DeleteOldest; retention days stay nullable.
 */
namespace Nvr;

public sealed record StorageMessage(
    string Type,
    string RecordingsPath,
    long FreeBytes,
    long TotalBytes,
    string NetworkUser,
    bool NvrIsWindows,
    List<StorageDrive> Drives,
    string Problem,
    List<StorageVolumeInfo>? Volumes = null,
    string WhenFull = StorageFullActions.DeleteOldest,
    bool Full = false,
    long ReserveBytes = 0,
    int? DeleteScheduledAfterDays = null,
    int? DeleteAllAfterDays = null);

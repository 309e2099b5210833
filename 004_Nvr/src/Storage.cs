namespace Nvr;

/// <summary>Ask where recordings are being saved.</summary>
public sealed record GetStorageRequest(string Type = "getStorage");

/// <summary>Move recordings to a new folder.</summary>
/// <param name="Path">The new recordings folder.</param>
/// <param name="NetworkUser">The account to sign in to a network share with, when one is needed.</param>
/// <param name="NetworkPassword">The password for that account.</param>
/// <param name="TestOnly">Just check that the new folder can be written to; 'true' moves nothing.</param>
public sealed record SetStorageRequest(string Type, string Path, string NetworkUser,
                                       string NetworkPassword, bool TestOnly);

/// <summary>One volume we could save recordings to.</summary>
public sealed class StorageDrive
{
    /// <summary>
    /// Every string property starts as an empty string rather than null, so a drive built without
    /// setting a field still reads as blank text.
    /// </summary>
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Format { get; set; } = "";
    public string SuggestedPath { get; set; } = "";
    public string Remote { get; set; } = "";
    /// <summary>
    /// Sizes are in bytes as 64-bit longs, so volumes larger than 2 GB fit without overflowing an
    /// int.
    /// </summary>
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public bool Ready { get; set; }
    public bool HoldsRecordings { get; set; }
}

/*
 * Describes an update's status; Size, Notes and Problem may be omitted, defaulting to 0 or null.
 */
namespace Nvr;

public sealed record UpdateStatusMessage(
    string Type,
    string Current,
    string Latest,
    bool Available,
    string State,
    double Progress,
    string Message,
    long Size = 0,
    string? Notes = null,
    string? Problem = null);

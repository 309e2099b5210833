/*
 * Defines two immutable value records, one for camera events and one for recorded segments, each
 * with UTC start times.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// Only events may lack an end time, since EndUtc is nullable here but required in
/// JournalRecording.
/// </summary>
public sealed record JournalEvent(
    long Id, string Camera, string Kind, string Source, string Detail,
    DateTime StartUtc, DateTime? EndUtc);

public sealed record JournalRecording(
    string Camera, string Profile, string Path, DateTime StartUtc, DateTime EndUtc, long Bytes);

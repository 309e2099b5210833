/*
 * Carries a request's type, with an optional camera, UTC time window, and a limit that defaults to
 * 500.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nvr;

public sealed record ListEventsRequest(string Type, string? Camera = null,
                                       DateTime? FromUtc = null, DateTime? ToUtc = null, int Limit = 500);

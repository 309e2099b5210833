/*
 * Declares the login and stream request messages as immutable records.
 */
namespace Nvr;

/// <summary>
/// Only Type, User and Password are required; the other members default to null or false.
/// </summary>
public sealed record LoginRequest(
    string Type, string User, string Password,
    string? Token = null, bool WantToken = false, string? ListStamp = null);

public sealed record StreamRequest(
    string Type, string Camera, string Profile, bool CameraTime = false, bool Audio = false);

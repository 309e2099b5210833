namespace Nvr;

/// <summary>Change a login password.</summary>
/// <param name="User">The user whose password is changing.</param>
/// <param name="Password">The new password.</param>
/// <param name="CurrentPassword">The current password.</param>
public sealed record SetPasswordRequest(string Type, string User, string Password, string CurrentPassword);

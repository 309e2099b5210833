namespace Nvr;

/// <summary>The same rule on the server and in the client, so both agree on who is admin.</summary>
public static class NvrUsers
{
    /// <summary>The administrator is the account named "admin", in any case.</summary>
    public static bool IsAdmin(string? userName)
        => string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase);
}
